/*
 * Loads project-type definitions and their tool modules from JSON files under the application
 * directory. GetViewerConfig resolves one project type by name, adds the two AI tools to every
 * structure when the AICockpit flag is set, and reads each tool's config.json and icon.svg. Each
 * tool is attached to its structure and also gathered into one list with duplicate names removed.
 * GetProjectTypes scans the projects folder and loads every definition together with its PNG
 * image. Files that fail to load are collected as per-module errors. The rest of the file declares
 * request and result shapes for project config import, module changes, structure mapping and
 * results export.
 */
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalreBex.Services
{
    public class ModulesService : IModulesService
    {
        private readonly AppSettings _appSettings;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Joined to subpaths by plain string concatenation, so it must end with a directory
        /// separator for "projects/" and "modules/" to land inside it.
        /// </summary>
        private readonly string APP_DIR;
        
        public ModulesService(IOptions<AppSettings> configuration)
        {
            _appSettings = configuration.Value;
            APP_DIR = _appSettings.AppPath;
        }

        /// <summary>
        /// Exceptions from path checks, missing files or bad JSON are not caught here and reach the
        /// caller.
        /// </summary>
        public ViewerConfiguration GetViewerConfig(string name = "fluorescence_annotation")
        {

            var jsonString = File.ReadAllText(GetProjectFilePath(name));
            var projectType = JsonConvert.DeserializeObject<ProjectType>(jsonString);
            var instantAnalysisModules = new List<InstantAnalysisModule>();

            // A missing AICockpit key counts as false instead of throwing on the indexer.
            var isAiCockpit = projectType.ToolsInProject.ContainsKey("AICockpit") && projectType.ToolsInProject["AICockpit"];

            foreach (var structure in projectType.Structures)
            {
                // Each AI tool name is appended only when absent, so a project file that already
                // lists it does not get it twice.
                if (isAiCockpit && !structure.ToolNames.Contains("iam_ai_inference"))
                {
                    structure.ToolNames.Add("iam_ai_inference");
                }
                if (isAiCockpit && !structure.ToolNames.Contains("iam_structure_filters"))
                {
                    structure.ToolNames.Add("iam_structure_filters");
                }

                foreach (var toolName in structure.ToolNames)
                {
                    var moduleConfig = File.ReadAllText(APP_DIR + "modules/" + toolName + "/config.json");
                    var instantAnalysisModule = JsonConvert.DeserializeObject<InstantAnalysisModule>(moduleConfig);
                    instantAnalysisModule.Icon = File.ReadAllText(APP_DIR + "modules/" + toolName + "/icon.svg");
                    // Every structure gets its own freshly deserialized module object, even when
                    // another structure uses the same tool.
                    structure.Tools.Add(instantAnalysisModule);

                    // A linear scan by Name keeps only the first module per name in the shared
                    // list; for example, two structures both using tool X give one X in Tools,
                    // while each structure's own Tools list still holds its own copy.
                    var isNew = true;
                    foreach (var existingModule in instantAnalysisModules)
                    {
                        if (existingModule.Name != instantAnalysisModule.Name) continue;
                        isNew = false;
                        break;
                    }

                    if (isNew)
                    {
                        instantAnalysisModules.Add(instantAnalysisModule);
                    }
                }
            }

            // The dynamic structure, when present, is processed the same way and feeds the same
            // deduplicated list.
            if (projectType.DynamicStructure != null)
            {
                if (isAiCockpit && !projectType.DynamicStructure.ToolNames.Contains("iam_ai_inference"))
                {
                    projectType.DynamicStructure.ToolNames.Add("iam_ai_inference");
                }
                if (isAiCockpit && !projectType.DynamicStructure.ToolNames.Contains("iam_structure_filters"))
                {
                    projectType.DynamicStructure.ToolNames.Add("iam_structure_filters");
                }

                foreach (var toolName in projectType.DynamicStructure.ToolNames)
                {
                    var moduleConfig = File.ReadAllText(APP_DIR + "modules/" + toolName + "/config.json");
                    var instantAnalysisModule = JsonConvert.DeserializeObject<InstantAnalysisModule>(moduleConfig);
                    instantAnalysisModule.Icon = File.ReadAllText(APP_DIR + "modules/" + toolName + "/icon.svg");
                    projectType.DynamicStructure.Tools.Add(instantAnalysisModule);

                    var isNew = true;
                    foreach (var existingModule in instantAnalysisModules)
                    {
                        if (existingModule.Name != instantAnalysisModule.Name) continue;
                        isNew = false;
                        break;
                    }

                    if (isNew)
                    {
                        instantAnalysisModules.Add(instantAnalysisModule);
                    }
                }
            }

            // Tools is the union of all structures' tools in first-seen order.
            return new ViewerConfiguration { ProjectType = projectType, Tools = instantAnalysisModules };
        }

        /// <summary>
        /// Every .json file in projects/ yields either one module or one load error, so one broken
        /// file does not stop the scan.
        /// </summary>
        public ProjectTypesLoadResult GetProjectTypes()
        {
            var result = new ProjectTypesLoadResult();
            // The extension test is exact and case-sensitive, so a file ending in .JSON is
            // skipped.
            var files = Directory.GetFiles(APP_DIR + "projects/").Where(s => Path.GetExtension(s) == ".json");
            foreach (var file in files)
            {
                var moduleName = Path.GetFileNameWithoutExtension(file);
                try
                {
                    var jsonString = File.ReadAllText(file);
                    var moduleType = JsonConvert.DeserializeObject<ProjectType>(jsonString);
                    // A null result, such as a file holding only the JSON literal null, is turned
                    // into an exception so it lands in the same error list as malformed JSON.
                    if (moduleType == null)
                    {
                        throw new JsonSerializationException("Project module JSON is empty.");
                    }

                    // The file name becomes the module name and overrides any name in the JSON.
                    moduleType.Name = moduleName;

                    // The image must sit beside the JSON with the same base name, for example
                    // projects/foo.json needs projects/foo.png; a missing image turns the whole
                    // module into a load error.
                    var imagePath = Path.ChangeExtension(file, ".png");
                    moduleType.Image = Convert.ToBase64String(File.ReadAllBytes(imagePath));
                    result.Modules.Add(moduleType);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Could not load project module {0}", moduleName);
                    result.LoadErrors.Add(new ProjectModuleLoadError
                    {
                        Name = moduleName,
                        Error = DescribeModuleLoadError(ex)
                    });
                }
            }
            // Errors are sorted case-insensitively by name, while Modules keep directory
            // enumeration order.
            result.LoadErrors = result.LoadErrors.OrderBy(error => error.Name, StringComparer.OrdinalIgnoreCase).ToList();

            return result;
        }

        /// <summary>
        /// Resolves a project-type name to an absolute path and rejects names that escape the
        /// projects folder; for example, "../x" resolves outside it and throws ArgumentException.
        /// </summary>
        private string GetProjectFilePath(string name)
        {
            var projectsDir = Path.GetFullPath(APP_DIR + "projects/");
            // The trailing separator makes the prefix test exact, so a sibling folder such as
            // projects2 cannot pass as being inside projects.
            if (!projectsDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                projectsDir += Path.DirectorySeparatorChar;
            }

            var filePath = Path.GetFullPath(projectsDir + name + ".json");
            if (!filePath.StartsWith(projectsDir, StringComparison.Ordinal))
            {
                throw new ArgumentException("Invalid project type name.", nameof(name));
            }

            return filePath;
        }

        /// <summary>
        /// Turns a load exception into one line of text for the error list.
        /// </summary>
        private static string DescribeModuleLoadError(Exception ex)
        {
            // A JSON syntax error, either direct or wrapped one level deep, is reported with its
            // line and position.
            var readerException = ex as JsonReaderException ?? ex.InnerException as JsonReaderException;
            if (readerException != null)
            {
                return $"{readerException.Message} (line {readerException.LineNumber}, position {readerException.LinePosition})";
            }

            // The inner message is appended only when the outer message does not already contain
            // it, so the same text does not appear twice.
            if (ex.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message) &&
                ex.Message.IndexOf(ex.InnerException.Message, StringComparison.Ordinal) < 0)
            {
                return $"{ex.Message} {ex.InnerException.Message}";
            }

            return ex.Message;
        }
    }






    /// <summary>
    /// Per-project outcome of a configuration import, with flags for what changed and the ids of
    /// updated and added structures.
    /// </summary>
    public class ProjectConfigImportProjectResult
    {
        public Guid ProjectId { get; set; }
        public int? ProjectReadableId { get; set; }
        public string ProjectName { get; set; }
        public bool Success { get; set; }
        public bool UpdatedAiModelSelections { get; set; }
        public bool ReplacedStructureTree { get; set; }
        public bool UpdatedExistingStructures { get; set; }
        public string Error { get; set; }
        public List<int> UpdatedStructureIds { get; set; } = new List<int>();
        public List<int> AddedStructureIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// Flattened view of one structure in a module, used to compare the current and target
    /// structure sets.
    /// </summary>
    public class ModuleStructureSummary
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string Label { get; set; }
        public string Color { get; set; }
        public bool ClassificationSubtype { get; set; }
        public bool IsNew { get; set; }
    }

    /// <summary>
    /// Result of checking whether a project can move from its current module type to a target type,
    /// listing both structure sets.
    /// </summary>
    public class ValidateModuleChangeResult
    {
        public bool Success { get; set; }
        public bool Compatible { get; set; }
        public string Error { get; set; }
        public string Reason { get; set; }
        public string CurrentType { get; set; }
        public string TargetType { get; set; }
        public string CurrentLabel { get; set; }
        public string TargetLabel { get; set; }
        public List<ModuleStructureSummary> CurrentStructures { get; set; } = new List<ModuleStructureSummary>();
        public List<ModuleStructureSummary> TargetStructures { get; set; } = new List<ModuleStructureSummary>();
    }

    public class ChangeProjectModuleRequest
    {
        public Guid ProjectId { get; set; }
        public string TargetType { get; set; }
        public bool CreateNew { get; set; }
        public List<StructureIdMapping> StructureMappings { get; set; } = new List<StructureIdMapping>();
    }

    /// <summary>
    /// TargetStructureId is nullable, so a source structure can be mapped to no target.
    /// </summary>
    public class StructureIdMapping
    {
        public int SourceStructureId { get; set; }
        public int? TargetStructureId { get; set; }
    }

    public class ChangeProjectModuleResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public Guid ProjectId { get; set; }
        public string Type { get; set; }
        public bool CreatedNew { get; set; }
        public int CreatedStructureCount { get; set; }
    }

    public class ApplyStructureMappingRequest
    {
        public Guid ProjectId { get; set; }
        public bool UseModuleTemplate { get; set; }
        /// <summary>
        /// Unlike StructureMappings, this list has no initializer and starts as null.
        /// </summary>
        public List<ProjectModel.Structure> TargetStructures { get; set; }
        public List<StructureIdMapping> StructureMappings { get; set; } = new List<StructureIdMapping>();
    }

    public class ApplyStructureMappingResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int StructureCount { get; set; }
    }

    public class ProjectConfigImportResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public List<ProjectConfigImportProjectResult> Projects { get; set; } = new List<ProjectConfigImportProjectResult>();
    }

    /// <summary>
    /// A results export as zipped bytes together with the file name to offer.
    /// </summary>
    public class ProjectResultsExport
    {
        public byte[] ZipBytes { get; set; }
        public string FileName { get; set; }
    }
}
