using System;
using System.Collections.Generic;
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;

namespace ZalreBex.Services
{
    /// <summary>
    /// Builds viewer configurations and project type listings from JSON files under the configured
    /// application path.
    /// </summary>
    public class ModulesService : IModulesService
    {
        private readonly AppSettings _appSettings;
        readonly string APP_DIR;

        public ModulesService(IOptions<AppSettings> configuration)
        {   
            _appSettings = configuration.Value;
            // APP_DIR is joined to "projects/" and "modules/" by plain concatenation, so AppPath
            // has to end with a separator.
            APP_DIR = _appSettings.AppPath;
        }

        /// <summary>
        /// Retrieves the Config.json from the project and the modules. It composes the relevant information in msta and returns it.
        /// <param name="name">Name of the main project json. In general the Project types like fluorescence_annotation are directly passed to the client.</param>
        /// </summary>
        public ViewerConfiguration GetViewerConfig(string name = "fluorescence_annotation")
        {   
            // The file name is resolved under the projects folder, and a name that resolves
            // outside it, such as one holding "../", throws FileNotFoundException instead of being
            // read.
            string projectString = File.ReadAllText(ResolveProjectFile(APP_DIR + "projects/", name + ".json"));
            ProjectType project = JsonConvert.DeserializeObject<ProjectType>(projectString);

            List<InstantAnalysisModule> tools = new List<InstantAnalysisModule>();

            // A missing "AICockpit" key counts as false, so the two extra tools are added only
            // when the project sets it to true.
            bool toolAICockpitInProject = project.ToolsInProject.ContainsKey("AICockpit") && project.ToolsInProject["AICockpit"];

            foreach (ProjectType.Structure structure in project.Structures)
            {
                // The Contains checks stop the injected tool names from being added a second time
                // when the project already lists them.
                if (toolAICockpitInProject)
                {
                    // support annotation tools contained in toolnames, like iam_ai_inference
                    if  (!structure.ToolNames.Contains("iam_ai_inference")) {
                        structure.ToolNames.Add("iam_ai_inference");
                    }

                    // support popup structure selection filters
                    if  (!structure.ToolNames.Contains("iam_structure_filters")) {
                        structure.ToolNames.Add("iam_structure_filters");
                    }
                }

                // Each structure gets its own module objects in its Tools list. The shared tools
                // list keeps only the first module for each Name, so a module used by two
                // structures is read twice but listed once.
                foreach (string instantAnalysisName in structure.ToolNames)
                {
                    string moduleString = File.ReadAllText(APP_DIR + "modules/" + instantAnalysisName + "/config.json");
                    InstantAnalysisModule module = JsonConvert.DeserializeObject<InstantAnalysisModule>(moduleString);
                    module.Icon = File.ReadAllText(APP_DIR + "modules/" + instantAnalysisName + "/icon.svg");
                    structure.Tools.Add(module);

                    // Duplicates are matched on the deserialized Name, not on the folder name
                    // given in ToolNames.
                    bool foundDouble = false;
                    foreach (InstantAnalysisModule inTools in tools)
                    {
                        if(inTools.Name == module.Name)
                        {
                            foundDouble = true;
                            break;
                        }
                    }
                    if (!foundDouble)
                    {
                        tools.Add(module);
                    }
                }
            }

            // DynamicStructure is optional. When it is null, only the regular structures
            // contribute tools.
            if (project.DynamicStructure != null)
            {
                if (toolAICockpitInProject)
                {
                    // support annotation tools contained in toolnames, like iam_ai_inference
                    if  (!project.DynamicStructure.ToolNames.Contains("iam_ai_inference")) {
                        project.DynamicStructure.ToolNames.Add("iam_ai_inference");
                    }

                    // support popup structure selection filters
                    if  (!project.DynamicStructure.ToolNames.Contains("iam_structure_filters")) {
                        project.DynamicStructure.ToolNames.Add("iam_structure_filters");
                    }
                }

                // Dynamic structure tools join the same deduplicated list after all regular
                // structures have been processed.
                foreach (string instantAnalysisName in project.DynamicStructure.ToolNames)
                {
                    string moduleString = File.ReadAllText("modules/" + instantAnalysisName + "/config.json");
                    InstantAnalysisModule module = JsonConvert.DeserializeObject<InstantAnalysisModule>(moduleString);
                    module.Icon = File.ReadAllText("modules/" + instantAnalysisName + "/icon.svg");
                    project.DynamicStructure.Tools.Add(module);

                    bool foundDouble = false;
                    foreach (InstantAnalysisModule inTools in tools)
                    {
                        if(inTools.Name == module.Name)
                        {
                            foundDouble = true;
                            break;
                        }
                    }
                    if (!foundDouble)
                    {
                        tools.Add(module);
                    }
                }
            }

            ViewerConfiguration viewerConfiguration = new ViewerConfiguration() {
                ProjectType = project, 
                Tools = tools 
            };

            return viewerConfiguration;
        }

        /// <summary>
        /// Every .json file in the projects folder is tried. A file that fails becomes an entry in
        /// LoadErrors instead of stopping the whole listing.
        /// </summary>
        public ProjectTypesLoadResult GetProjectTypes()
        {
            var result = new ProjectTypesLoadResult();
            // The extension check is case sensitive, so a file ending in ".JSON" is not listed.
            var projectTypes = Directory.GetFiles(APP_DIR + "projects/").Where(s => Path.GetExtension(s) == ".json");
            foreach (var projectType in projectTypes)
            {
                var moduleName = Path.GetFileNameWithoutExtension(projectType);
                try
                {
                    var projectJson = File.ReadAllText(projectType);
                    ProjectType project = JsonConvert.DeserializeObject<ProjectType>(projectJson);
                    if (project == null)
                        throw new JsonSerializationException("Project module JSON is empty.");
                    // The name always comes from the file name and replaces any name set in the
                    // JSON.
                    project.Name = moduleName;
                    string projectImagePath = Path.ChangeExtension(projectType, ".png");
                    // Each project needs a .png with the same base name next to its .json. A
                    // missing image throws, and the project is reported as a load error.
                    project.Image = Convert.ToBase64String(File.ReadAllBytes(projectImagePath));
                    result.Modules.Add(project);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Could not load project module {0}", moduleName);
                    result.LoadErrors.Add(new ProjectModuleLoadError {
                        Name = moduleName,
                        Error = DescribeModuleLoadError(ex)
                    });
                }
            }
            // Load errors are sorted by name, ignoring case. Loaded modules keep the order that
            // Directory.GetFiles returned.
            result.LoadErrors = result.LoadErrors
                .OrderBy(error => error.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return result;
        }

        private static string ResolveProjectFile(string baseDir, string fileName)
        {
            // The root ends in exactly one separator, so a sibling folder sharing the prefix, such
            // as "projects2", fails the StartsWith check.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(root, fileName));
            if (!fullPath.StartsWith(root, StringComparison.Ordinal))
                throw new FileNotFoundException("Project type not found.", fileName);
            return fullPath;
        }

        /// <summary>
        /// The JSON reader's line and position are preferred. Otherwise the inner message is
        /// appended only when the outer message does not already contain it.
        /// </summary>
        private static string DescribeModuleLoadError(Exception ex)
        {
            var jsonError = ex as JsonReaderException ?? ex.InnerException as JsonReaderException;
            if (jsonError != null)
                return $"{jsonError.Message} (line {jsonError.LineNumber}, position {jsonError.LinePosition})";
            if (ex.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message)
                && ex.Message.IndexOf(ex.InnerException.Message, StringComparison.Ordinal) < 0)
                return ex.Message + " " + ex.InnerException.Message;
            return ex.Message;
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }

}
