/*
 * Describes a project: its identity, metadata and property flags, the structures linked through
 * ParentId, and the files with their annotations, comments and landmarks, plus the current
 * selection state. The nested Structure and File types only hold data; the sole behavior is
 * ShouldSerializeSkipModuleStructureSync, which Json.NET looks up by naming convention when it
 * writes the object. Annotations keep their GeoJSON as a JObject, so any JSON shape is accepted
 * without a fixed schema.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZalreBex.Models
{
    public class ProjectModel
    {
        public ProjectModel()
        {
        }


        /// <summary>
        /// Parallels ProjectType.Structure but differs in types: ParentId is nullable here, and
        /// Tools holds Tool entries rather than InstantAnalysisModule definitions.
        /// </summary>
        public class Structure
        {
            /// <summary>
            /// Seven fixed integer counters, Class_0 through Class_6; a class index above 6 has no
            /// slot.
            /// </summary>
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
            /// <summary>
            /// Because the type is nullable, a structure with no parent can hold null, which stays
            /// distinct from a parent whose Id is 0.
            /// </summary>
            public int? ParentId { get; set; }

            public bool ClassificationSubtype { get; set; }
            public string Label { get; set; }
            public string Color { get; set; }

            public List<Tool> Tools { get; set; }
            public String SelectedToolName { get; set; }

            public Boolean Dynamic { get; set; }

            public Boolean HasChild { get; set; }

            public bool IsSubtype { get; set; }

            public int SubtypeLevel { get; set; }

            public int CriticalClass { get; set; }
            public int CriticalPercentage { get; set; }
            public int Priority { get; set; }
            public string PriorityHandling { get; set; }

            public ClassFrequency ClassFrequencies { get; set; }
            
            public int AvgClassFrequency { get; set; }

            public List<string> ToolParams { get; set; }
            // whether this structure should be preselected when opening the module for the first time
            public bool DefaultSelected { get; set; }
            public List<JobFunction> JobFunctions { get; set; }
        }

        public class File
        {
            /// <summary>
            /// GeoJSON is a Newtonsoft JObject, so the geometry is kept as a JSON tree and read
            /// through its indexers; GeoJSONArray is typed object and holds whatever value the
            /// deserializer produces.
            /// </summary>
            public class Annotation
            {
                public Int32 Id { get; set; }
                public JObject GeoJSON { get; set; }
                public float Intensity { get; set; }
                public object GeoJSONArray { get; set; }
            }
            public class CommentRoi
            {
                public Int32 Id { get; set; }
                public List<object> Regions { get; set; }
                public string Color { get; set; }
                public string Type { get; set; }
                public string CommentValue { get; set; }
            }

            public Guid Id { get; set; }
            public string FileName { get; set; }
            public String SourcePath { get; set; }
            public Int32 Scene { get; set; }
            public Boolean ExcludeScene { get; set; }
            public Boolean FullyAnnotated { get; set; }
            public Boolean Annotated { get; set; }
            public Boolean Saved { get; set; }
            public Int32 ClassId { get; set; }
            public Histogram Histogram { get; set; }
            public List<Annotation> Annotations { get; set; }
            public List<CommentRoi> CommentRois { get; set; }
            /// <summary>
            /// Reuses the CommentRoi shape, so landmarks carry the same Id, Regions, Color, Type
            /// and CommentValue fields as comments.
            /// </summary>
            public List<CommentRoi> LandmarkRois { get; set; }
        }

        public Guid Id { get; set; }
        public String Name { get; set; }
        public String User { get; set; }
        public Int32 ReadableId { get; set; }
        public Dictionary<String, String> MetaData { get; set; }
        public Dictionary<String, Boolean> ProjectProperties { get; set; }
        public Dictionary<String, String> ProjectStringProperties { get; set; }
        public Dictionary<String, Boolean> ToolsInProject { get; set; }
        /// <summary>
        /// The three transform maps are keyed by string; nothing in this class makes a key present
        /// in one appear in the others.
        /// </summary>
        public Dictionary<string, double[]> TMatrices { get; set; }
        public Dictionary<string, double> TFactors { get; set; }
        public Dictionary<string, double[]> TOffsets { get; set; }
        public List<ResultProperty> ResultProperties { get; set; }

        public String Type { get; set; }
        public List<string> Tools { get; set; }
        public string Job { get; set; }
        public List<Structure> Structures { get; set; }
        public String FormDataAICockpit { get; set; }
        public String SimpleParams { get; set; }
        public List<File> Files { get; set; }
        public List<ALCoordinate> SelectedObjects { get; set; }
        public Int32 SelLayer { get; set; }
        /// <summary>
        /// The selected structure is kept both as a string and as an integer id; nothing here keeps
        /// the two in step.
        /// </summary>
        public String SelStructure { get; set; }
        public Int32 SelStructureId { get; set; }

        // Filter properties
        public bool ExportSubstructures { get; set; }

        public bool OnlyAnnotations { get; set; }

        // this isn't really saved to database, but used because of propagation
        public bool SkipModuleStructureSync { get; set; } = false;

        /// <summary>
        /// Json.NET calls a public ShouldSerialize method named after a property before writing it;
        /// returning false leaves SkipModuleStructureSync out of the JSON, so after a write and
        /// read back it holds the default false.
        /// </summary>
        public Boolean ShouldSerializeSkipModuleStructureSync()
        {
            return false; // don't serialise this field
        }

        public Int32 SelZLevel { get; set; }
        public Int32 NumberSubstructuresWithRois { get; set; }


    }
}
