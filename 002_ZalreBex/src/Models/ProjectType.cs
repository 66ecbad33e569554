/*
 * Describes a project module definition, ProjectType, and ResultProperty, a named parameter map
 * also used by ProjectModel and ProjectCreationModel. A ProjectType lists its structures, each
 * with the InstantAnalysisModule tools offered for it and per-tool parameter presets, along with
 * default property and tool flags. ProjectTypesLoadResult collects these modules.
 */
using System;
using System.Collections.Generic;

namespace ZalreBex.Models
{
    public class ResultProperty
    {
        public ResultProperty()
        {
        }

        public string Name { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }

    public class ProjectType
    {
        public string Name { get; set; }
        public bool IsUserModule { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Models, Structures and MetaData are public fields set to empty lists, so a deserialized
        /// type whose JSON lacks them keeps empty lists instead of null.
        /// </summary>
        public List<string> Models = new List<string>();
        public List<Structure> Structures = new List<Structure>();

        public List<string> MetaData = new List<string>();
        public int Order { get; set; }
        public string Image { get; set; }
        public string Annotations {get; set;}
        /// <summary>
        /// A single Structure held apart from the Structures list.
        /// </summary>
        public Structure DynamicStructure { get; set; }
        public List<ResultProperty> ResultProperties { get; set; } = new List<ResultProperty>();
        public Dictionary<string, bool> ProjectProperties { get; set; }
        public Dictionary<string, string> ProjectStringProperties { get; set; }
        public Dictionary<string, bool> ToolsInProject { get; set; }
        public string Job {get; set;}

        /// <summary>
        /// Parallels ProjectModel.Structure, but ParentId is a plain int, so a missing parent
        /// deserializes as 0, and Tools carries full InstantAnalysisModule definitions, with
        /// ToolNames and ToolParams as separate string lists that start empty.
        /// </summary>
        public class Structure
        {
            public class ClassFrequency
            {
                public int Class_0 { get; set; }
                public int Class_1 { get; set; }
                public int Class_2 { get; set; }
                public int Class_3 { get; set; }
                public int Class_4 { get; set; }
                public int Class_5 { get; set; }
                public int Class_6 { get; set; }
                
            }
            public class JobFunction
            {
                public string FunctionName { get; set; }
                public bool ProjectBased { get; set; }
                public Dictionary<String, int>Config { get; set; }
                public List<String>Message { get; set; }
            }
            public int Id { get; set; }
            public string Label { get; set; }
            public string Color { get; set; }
            public int ParentId { get; set; }

            public List<string> ToolNames = new List<string>();
            public List<InstantAnalysisModule> Tools = new List<InstantAnalysisModule>();
            public List<string> ToolParams = new List<string>();

            public bool ClassificationSubtype { get; set; }

            public int CriticalClass { get; set; }
            public int CriticalPercentage { get; set; }
            public int Priority { get; set; }
            public string PriorityHandling { get; set; }

            /// <summary>
            /// Two-level map: an outer string key, then an inner string key, leading to an
            /// IAMParameterPreset with an id, a default value and a Hidden flag.
            /// </summary>
            public Dictionary<string, Dictionary<string, IAMParameterPreset>> ToolPresets {get; set;}

            public bool Inversed { get; set; }

            public ClassFrequency ClassFrequencies { get; set; }
            
            public int AvgClassFrequency { get; set; }

            // whether this structure should be preselected when opening the module for the first time
            public bool DefaultSelected { get; set; }
            public List<JobFunction> JobFunctions { get; set; }
        }

        /// <summary>
        /// Default is typed string here, while UIComponent.Default is typed object.
        /// </summary>
        public class IAMParameterPreset {
            public string Id {get; set;}
            public string Default {get; set;}
            public bool Hidden {get; set;}
        }
    }
}
