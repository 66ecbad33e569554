/*
 * Defines Tool, a named map of loosely typed parameters used by ProjectModel.Structure, and
 * ProjectCreationModel, the input for creating a project.
 */
using System.Collections.Generic;

namespace ZalreBex.Models
{
    public class Tool
    {
        public Tool()
        {
        }

        public string Name { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }

    /// <summary>
    /// Unlike ProjectModel, ProjectProperties and ToolsInProject here map to string values rather
    /// than Boolean, and only ResultProperties starts non-null.
    /// </summary>
    public class ProjectCreationModel
    {
        public ProjectCreationModel()
        {
        }
        
        public string Name { get; set; }
        public string ProjectType { get; set; }
        public Dictionary<string, string>MetaData { get; set; }
        public Dictionary<string, string> ProjectProperties { get; set; }
        public Dictionary<string, string> ProjectStringProperties { get; set; }
        public Dictionary<string, string> ToolsInProject { get; set; }
        public List<string> Files { get; set; }
        public List<ResultProperty> ResultProperties { get; set; } = new List<ResultProperty>();
    }
}
