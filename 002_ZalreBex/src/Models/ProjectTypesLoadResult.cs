/*
 * Pairs the loaded modules with load errors, each given as a name and error text; both lists start
 * empty.
 */
using System.Collections.Generic;

namespace ZalreBex.Models
{
    public class ProjectModuleLoadError
    {
        public string Name { get; set; }
        public string Error { get; set; }
    }

    public class ProjectTypesLoadResult
    {
        public List<ProjectType> Modules { get; set; } = new List<ProjectType>();
        public List<ProjectModuleLoadError> LoadErrors { get; set; } = new List<ProjectModuleLoadError>();
    }
}
