using System.Collections.Generic;
using ZalreBex.Models;

namespace ZalreBex.Services
{
    /// <summary>
    /// This is a struct, so copies still share one Tools list.
    /// </summary>
    public struct ViewerConfiguration
    {
        public ProjectType ProjectType;
        public List<InstantAnalysisModule> Tools;
    }
}
