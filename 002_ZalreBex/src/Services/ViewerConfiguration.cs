/*
 * A value type that pairs a project type with its list of analysis tools.
 */
using ZalreBex.Models;
using System.Collections.Generic;

namespace ZalreBex.Services
{
    public struct ViewerConfiguration
    {
        public ProjectType ProjectType;
		public List<InstantAnalysisModule> Tools;
    }
}
