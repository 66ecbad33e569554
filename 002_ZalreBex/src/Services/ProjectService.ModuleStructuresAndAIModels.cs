/*
 * Keeps a project's structure list in step with the module template chosen as its type, and
 * rewrites stored annotation files when structure ids change. It also moves AI models and module
 * types in and out of zip archives, and reports training status. On save, the template's job and
 * property settings are copied onto the model. The structures are then either replaced by the
 * template's or merged with it, and the AI cockpit JSON is pruned to the surviving structure ids.
 * Every archive operation works through a randomly named folder and file under the system temp
 * path, which are deleted once the bytes are read or the contents are moved.
 */
using ClosedXML.Excel;
using ZalreBex.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json.Serialization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace ZalreBex.Services
{
    public partial class ProjectService : IProjectService
    {
        /// <summary>
        /// Rewrites every annotation JSON file so that it holds exactly one MultiPolygon annotation
        /// per new structure, in new-list order. Each old annotation's structure id comes from its
        /// GeoJSON, or else from its Id used as an index into the old list. The id is looked up in
        /// idMap, and its polygons are added to that target structure. For example, annotation Id 2
        /// with no id in its GeoJSON, oldStructures[2].Id = 7 and idMap[7] = 3 sends its polygons
        /// to structure 3.
        /// </summary>
        private void RemapProjectAnnotations(
            Guid projectId,
            List<ZalreBex.Models.ProjectModel.Structure> oldStructures,
            List<ZalreBex.Models.ProjectModel.Structure> newStructures,
            Dictionary<int, int?> idMap)
        {
            var annotationsDir = Path.Combine(PROJECTS_PATH, projectId.ToString(), "Annotations");
            if (!Directory.Exists(annotationsDir))
            {
                // A project without an Annotations folder has nothing to remap.
                return;
            }

            // Null lists count as empty; with an empty new list every readable file is rewritten
            // as an empty array.
            var oldStructureList = oldStructures ?? new List<ZalreBex.Models.ProjectModel.Structure>();
            var structureList = newStructures ?? new List<ZalreBex.Models.ProjectModel.Structure>();

            foreach (var annotationFile in Directory.EnumerateFiles(annotationsDir, "*.json"))
            {
                List<ZalreBex.Models.ProjectModel.File.Annotation> annotations;
                try
                {
                    var raw = File.ReadAllText(annotationFile);
                    annotations = JsonConvert.DeserializeObject<List<ZalreBex.Models.ProjectModel.File.Annotation>>(raw)
                        ?? new List<ZalreBex.Models.ProjectModel.File.Annotation>();
                }
                catch
                {
                    // A file that cannot be read or parsed is left untouched rather than
                    // overwritten.
                    continue;
                }

                // Rebuilt for every file so polygons never leak between files; duplicate ids in
                // the new list make ToDictionary throw.
                var structureCoords = structureList.ToDictionary(s => s.Id, _ => new JArray());
                var structureIntensity = structureList.ToDictionary(s => s.Id, _ => 1f);

                foreach (var annotation in annotations)
                {
                    var legacyId = ResolveAnnotationStructureId(annotation?.GeoJSON);
                    // When the GeoJSON carries no id, the annotation's position is used, matching
                    // the Id = index convention these files are written with below.
                    if (legacyId == 0 && annotation != null && annotation.Id >= 0 && annotation.Id < oldStructureList.Count)
                    {
                        legacyId = oldStructureList[annotation.Id].Id;
                    }

                    // Old ids missing from idMap, or mapped to null, are structures that no longer
                    // exist, so their polygons are dropped.
                    if (!idMap.TryGetValue(legacyId, out var mappedId)) continue;
                    if (!mappedId.HasValue || !structureCoords.ContainsKey(mappedId.Value)) continue;

                    var coords = annotation.GeoJSON?["coordinates"] as JArray;
                    if (coords == null || coords.Count == 0) continue;

                    foreach (var polygon in coords)
                    {
                        // Deep clones keep the merged arrays independent of the tokens in the
                        // deserialized source annotations.
                        structureCoords[mappedId.Value].Add(polygon.DeepClone());
                    }

                    // When several old annotations merge into one structure, the last positive
                    // intensity wins; otherwise the default of 1 stays.
                    if (annotation.Intensity > 0)
                    {
                        structureIntensity[mappedId.Value] = annotation.Intensity;
                    }
                }

                var updatedAnnotations = new List<ZalreBex.Models.ProjectModel.File.Annotation>();
                // Structures with no polygons still get an entry with empty coordinates, so entry
                // i always belongs to structure i.
                for (int i = 0; i < structureList.Count; i++)
                {
                    var structure = structureList[i];
                    var coords = structureCoords[structure.Id];
                    var geo = new JObject
                    {
                        ["structID"] = structure.Id,
                        ["type"] = "MultiPolygon",
                        ["coordinates"] = coords,
                        ["withHoles"] = true,
                        ["idframeArray"] = new JObject()
                    };

                    // The structureId array is only built when there is at least one polygon to
                    // describe.
                    if (coords.Count > 0)
                    {
                        geo["structureId"] = BuildStructureIdArray(coords, structure.Id);
                    }

                    updatedAnnotations.Add(new ZalreBex.Models.ProjectModel.File.Annotation
                    {
                        Id = i,
                        GeoJSON = geo,
                        GeoJSONArray = null,
                        Intensity = structureIntensity[structure.Id]
                    });
                }

                // Overwrites the file in place with indented JSON.
                File.WriteAllText(annotationFile, JsonConvert.SerializeObject(updatedAnnotations, Formatting.Indented));
            }
        }

        /// <summary>
        /// Loads &lt;AppPath&gt;/projects/&lt;typeName&gt;.json as a template and sets its Name to
        /// typeName. It returns null for a blank name, for a name whose path resolves outside that
        /// folder (such as "../x"), for a missing file and for unparseable JSON.
        /// </summary>
        private ZalreBex.Models.ProjectType LoadProjectTypeTemplate(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName)) return null;
            var typesDir = Path.Combine(_appSettings.AppPath ?? "", "projects");
            var typePath = Path.Combine(typesDir, typeName + ".json");
            if (!IsPathWithinDirectory(typesDir, typePath)) return null;
            if (!File.Exists(typePath)) return null;

            try
            {
                var raw = File.ReadAllText(typePath);
                var template = JsonConvert.DeserializeObject<ZalreBex.Models.ProjectType>(raw);
                if (template != null)
                {
                    template.Name = typeName;
                }

                return template;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies job, property and tool settings from the template onto the model, then aligns
        /// structures. With SkipModuleStructureSync the project's structures stay as they are. If
        /// there are no stored annotations, or only a base ROI, the template's structures replace
        /// them. Otherwise they are merged by id. Each path ends by pruning the AI config to the
        /// structure ids that remain.
        /// </summary>
        private void ApplyModuleTemplateOnSave(ZalreBex.Models.ProjectModel model, Guid projectId)
        {
            var template = LoadProjectTypeTemplate(model.Type);
            if (template == null) return;

            model.Job = template.Job;
            model.ProjectProperties = template.ProjectProperties;
            model.ToolsInProject = template.ToolsInProject;
            model.ResultProperties = template.ResultProperties;
            model.ProjectStringProperties = template.ProjectStringProperties;

            if (model.SkipModuleStructureSync)
            {
                // Only the AI config is touched here; the project's own structure list is kept as
                // is.
                var keptIds = new HashSet<int>((model.Structures ?? new List<ZalreBex.Models.ProjectModel.Structure>()).Select(s => s.Id));
                model.FormDataAICockpit = FilterAiConfigForStructures(model.FormDataAICockpit, keptIds);
                return;
            }

            var moduleStructures = ConvertTemplateStructures(template.Structures);
            model.Structures = model.Structures ?? new List<ZalreBex.Models.ProjectModel.Structure>();

            var hasStoredAnnotations = HasAnyProjectAnnotations(projectId, model, true);
            var projectHasBaseRoiOnly = HasBaseRoiOnly(model.Structures);

            // If no stored annotation files exist (or the project is still at its default ROI),
            // we can safely prefer the selected module template as the new structure set.
            if (!hasStoredAnnotations || projectHasBaseRoiOnly)
            {
                // Tools are the only per-structure data carried over on replacement, keyed by id;
                // if ids repeat, the first structure with tools wins.
                var existingToolsByStructure = model.Structures
                    .Where(s => s.Tools != null && s.Tools.Count > 0)
                    .GroupBy(s => s.Id)
                    .ToDictionary(g => g.Key, g => g.First().Tools);

                // Labels, colors, parents and every other field now come from the template.
                model.Structures = moduleStructures;

                foreach (var structure in model.Structures)
                {
                    if (existingToolsByStructure.TryGetValue(structure.Id, out var tools))
                    {
                        // Cloned so the new structure does not share its tool list with the
                        // discarded one.
                        structure.Tools = CloneTools(tools);
                    }
                }
            }
            else
            {
                // Existing annotations reference current structure ids, so the list is merged
                // instead of replaced.
                SyncStructuresFromModule(model, moduleStructures);
            }

            var validStructureIds = new HashSet<int>(model.Structures.Select(s => s.Id));
            model.FormDataAICockpit = FilterAiConfigForStructures(model.FormDataAICockpit, validStructureIds);
        }

        /// <summary>
        /// Updates project structures that share an id with a template structure, and never removes
        /// any. It appends the template's trailing structures only when
        /// CanSafelyAppendModuleStructures allows it. For example, project [1,2] and template
        /// [1,2,3,4] with matching leading entries gains clones of 3 and 4, while template [1,3,2]
        /// adds nothing. Field copying runs first, so ParentId and ClassificationSubtype already
        /// agree for shared ids when the prefix is compared.
        /// </summary>
        private static void SyncStructuresFromModule(
            ZalreBex.Models.ProjectModel model,
            List<ZalreBex.Models.ProjectModel.Structure> moduleStructures)
        {
            var currentStructures = model.Structures ?? new List<ZalreBex.Models.ProjectModel.Structure>();
            // Duplicate ids in the project list make ToDictionary throw.
            var currentById = currentStructures.ToDictionary(s => s.Id, s => s);

            foreach (var moduleStructure in moduleStructures)
            {
                if (currentById.TryGetValue(moduleStructure.Id, out var existingStructure))
                {
                    ApplyModuleStructureFields(moduleStructure, existingStructure);
                }
            }

            if (CanSafelyAppendModuleStructures(moduleStructures, currentStructures))
            {
                var existingIds = new HashSet<int>(currentStructures.Select(s => s.Id));

                // Only the template's tail beyond the project's current length is considered.
                for (var i = currentStructures.Count; i < moduleStructures.Count; i++)
                {
                    var moduleStructure = moduleStructures[i];
                    // Also skips an id that occurs twice within the tail itself.
                    if (existingIds.Contains(moduleStructure.Id))
                    {
                        continue;
                    }

                    // Cloned so later edits to the project do not reach the template's list.
                    currentStructures.Add(CloneStructure(moduleStructure));
                    existingIds.Add(moduleStructure.Id);
                }
            }

            // Parents may have changed through the field copy or the append, so HasChild is
            // rebuilt for the whole list.
            model.Structures = RecalculateHasChildFlags(currentStructures);
        }

        /// <summary>
        /// Overwrites the display, hierarchy and priority fields; Id, Tools, IsSubtype,
        /// SubtypeLevel and HasChild are left as they were. ToolParams is copied into a new list,
        /// so the target never shares the source's list, and a null source becomes an empty list.
        /// </summary>
        private static void ApplyModuleStructureFields(
            ZalreBex.Models.ProjectModel.Structure source,
            ZalreBex.Models.ProjectModel.Structure target)
        {
            target.Label = source.Label;
            target.Color = source.Color;
            target.ParentId = source.ParentId;
            target.ClassificationSubtype = source.ClassificationSubtype;
            target.Priority = source.Priority;
            target.PriorityHandling = source.PriorityHandling;
            target.CriticalClass = source.CriticalClass;
            target.CriticalPercentage = source.CriticalPercentage;
            target.DefaultSelected = source.DefaultSelected;
            target.ToolParams = source.ToolParams != null
                ? new List<string>(source.ToolParams)
                : new List<string>();
        }

        /// <summary>
        /// Allows an append only when the template is longer than the project, every project
        /// structure is similar to the template entry at the same position, and no tail id is
        /// already in the project. Example: 3 project structures, 5 template structures, the first
        /// 3 similar and tail ids {8, 9} absent from the project gives true.
        /// </summary>
        private static bool CanSafelyAppendModuleStructures(
            List<ZalreBex.Models.ProjectModel.Structure> moduleStructures,
            List<ZalreBex.Models.ProjectModel.Structure> projectStructures)
        {
            moduleStructures = moduleStructures ?? new List<ZalreBex.Models.ProjectModel.Structure>();
            projectStructures = projectStructures ?? new List<ZalreBex.Models.ProjectModel.Structure>();

            if (moduleStructures.Count <= projectStructures.Count)
            {
                return false;
            }

            var similarPrefixCount = GetSimilarPrefixCount(moduleStructures, projectStructures);
            if (similarPrefixCount < projectStructures.Count)
            {
                return false;
            }

            var projectIds = new HashSet<int>(projectStructures.Select(s => s.Id));
            for (var i = projectStructures.Count; i < moduleStructures.Count; i++)
            {
                if (projectIds.Contains(moduleStructures[i].Id))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the structures from the project's project.json; a missing, unreadable or empty
        /// file yields an empty list.
        /// </summary>
        private List<ZalreBex.Models.ProjectModel.Structure> LoadProjectStructures(Guid projectId)
        {
            var projectPath = Path.Combine(PROJECTS_PATH, projectId.ToString(), "project.json");
            if (!File.Exists(projectPath))
            {
                return new List<ZalreBex.Models.ProjectModel.Structure>();
            }

            try
            {
                var projectJson = File.ReadAllText(projectPath);
                var project = JsonConvert.DeserializeObject<ZalreBex.Models.ProjectModel>(projectJson);
                return project?.Structures ?? new List<ZalreBex.Models.ProjectModel.Structure>();
            }
            catch
            {
                return new List<ZalreBex.Models.ProjectModel.Structure>();
            }
        }

        /// <summary>
        /// A null structure gives Id 0 and null fields; ParentId is passed through without treating
        /// 0 as no parent.
        /// </summary>
        private static ModuleStructureSummary ToModuleStructureSummary(
            ZalreBex.Models.ProjectModel.Structure structure,
            bool isNew = false)
        {
            return new ModuleStructureSummary
            {
                Id = structure?.Id ?? 0,
                ParentId = structure?.ParentId,
                Label = structure?.Label,
                Color = structure?.Color,
                ClassificationSubtype = structure?.ClassificationSubtype ?? false,
                IsNew = isNew
            };
        }

        /// <summary>
        /// For template structures a ParentId of 0 means no parent and becomes null.
        /// </summary>
        private static ModuleStructureSummary ToModuleStructureSummary(
            ZalreBex.Models.ProjectType.Structure structure)
        {
            return new ModuleStructureSummary
            {
                Id = structure?.Id ?? 0,
                ParentId = structure != null && structure.ParentId != 0 ? structure.ParentId : null,
                Label = structure?.Label,
                Color = structure?.Color,
                ClassificationSubtype = structure?.ClassificationSubtype ?? false
            };
        }

        /// <summary>
        /// Maps both null and 0 to null; 5 stays 5.
        /// </summary>
        private static int? NormalizeParentId(int? parentId)
        {
            return parentId == null || parentId == 0 ? null : parentId;
        }

        /// <summary>
        /// True for a null or empty list and false for two or more structures. A single structure
        /// counts as base ROI when its label, with underscores turned to spaces, trimmed and
        /// lowercased, contains "base roi" ("Base_ROI" qualifies), or when it has no parent.
        /// </summary>
        private static bool HasBaseRoiOnly(List<ZalreBex.Models.ProjectModel.Structure> structures)
        {
            if (structures == null || structures.Count == 0)
            {
                return true;
            }

            if (structures.Count > 1)
            {
                return false;
            }

            var onlyStructure = structures[0];
            var label = onlyStructure?.Label ?? string.Empty;
            var normalizedLabel = label.Replace("_", " ").Trim().ToLowerInvariant();
            if (normalizedLabel.Contains("base roi"))
            {
                return true;
            }

            return onlyStructure == null || !onlyStructure.ParentId.HasValue;
        }

        /// <summary>
        /// Counts matching positions from the start and stops at the first mismatch; [A,B,C]
        /// against [A,X,C] gives 1.
        /// </summary>
        private static int GetSimilarPrefixCount(
            List<ZalreBex.Models.ProjectModel.Structure> sourceStructures,
            List<ZalreBex.Models.ProjectModel.Structure> targetStructures)
        {
            var sharedCount = Math.Min(sourceStructures?.Count ?? 0, targetStructures?.Count ?? 0);
            var matches = 0;

            for (var i = 0; i < sharedCount; i++)
            {
                if (!AreStructuresSimilar(sourceStructures[i], targetStructures[i]))
                {
                    break;
                }

                matches++;
            }

            return matches;
        }

        /// <summary>
        /// Compares only the fields that define a structure's place in the hierarchy, ignoring
        /// label, color and tools.
        /// </summary>
        private static bool AreStructuresSimilar(
            ZalreBex.Models.ProjectModel.Structure source,
            ZalreBex.Models.ProjectModel.Structure target)
        {
            // A null on either side counts as dissimilar and ends the shared prefix.
            if (source == null || target == null)
            {
                return false;
            }

            // Labels are prone to changing blob, structures must not

            return source.Id == target.Id
                && source.ParentId == target.ParentId
                && source.IsSubtype == target.IsSubtype
                && source.SubtypeLevel == target.SubtypeLevel
                && source.ClassificationSubtype == target.ClassificationSubtype;
        }

        /// <summary>
        /// A structure's HasChild becomes true exactly when some structure names it as parent; all
        /// others are reset to false, which clears stale flags.
        /// </summary>
        private static List<ZalreBex.Models.ProjectModel.Structure> RecalculateHasChildFlags(
            List<ZalreBex.Models.ProjectModel.Structure> structures)
        {
            structures = structures ?? new List<ZalreBex.Models.ProjectModel.Structure>();
            var parentIds = new HashSet<int>(structures.Where(s => s.ParentId.HasValue).Select(s => s.ParentId.Value));

            foreach (var structure in structures)
            {
                if (structure == null)
                {
                    continue;
                }

                structure.HasChild = parentIds.Contains(structure.Id);
            }

            return structures;
        }

        /// <summary>
        /// Deep copy by JSON round trip; only members that Json.NET serializes survive.
        /// </summary>
        private static ZalreBex.Models.ProjectModel.Structure CloneStructure(
            ZalreBex.Models.ProjectModel.Structure structure)
        {
            if (structure == null)
            {
                return null;
            }

            var serialized = JsonConvert.SerializeObject(structure);
            return JsonConvert.DeserializeObject<ZalreBex.Models.ProjectModel.Structure>(serialized);
        }

        /// <summary>
        /// Same round-trip copy for tools; unlike CloneStructures, a null input stays null.
        /// </summary>
        private static List<ZalreBex.Models.Tool> CloneTools(List<ZalreBex.Models.Tool> tools)
        {
            if (tools == null)
            {
                return null;
            }

            var serialized = JsonConvert.SerializeObject(tools);
            return JsonConvert.DeserializeObject<List<ZalreBex.Models.Tool>>(serialized);
        }

        /// <summary>
        /// A null list gives an empty list, and null entries are dropped.
        /// </summary>
        private static List<ZalreBex.Models.ProjectModel.Structure> CloneStructures(
            List<ZalreBex.Models.ProjectModel.Structure> structures)
        {
            if (structures == null)
            {
                return new List<ZalreBex.Models.ProjectModel.Structure>();
            }

            return structures.Select(CloneStructure).Where(s => s != null).ToList();
        }

        /// <summary>
        /// Treats the cockpit config as a JSON object whose numeric keys are structure ids, and
        /// drops those not in the set. Non-numeric keys are always kept. Example: {"3":…, "9":…,
        /// "mode":…} with {3} gives {"3":…, "mode":…}. A null set drops every numeric key. Blank,
        /// non-object or unparseable input is returned unchanged; otherwise the output is compact
        /// JSON.
        /// </summary>
        private static string FilterAiConfigForStructures(string formDataAICockpit, HashSet<int> validStructureIds)
        {
            if (string.IsNullOrWhiteSpace(formDataAICockpit))
            {
                return formDataAICockpit;
            }

            try
            {
                var root = JToken.Parse(formDataAICockpit);
                var rootObject = root as JObject;
                if (rootObject == null)
                {
                    return formDataAICockpit;
                }

                var filtered = new JObject();
                foreach (var prop in rootObject.Properties())
                {
                    if (int.TryParse(prop.Name, out var structureId))
                    {
                        if (validStructureIds != null && validStructureIds.Contains(structureId))
                        {
                            filtered[prop.Name] = prop.Value;
                        }
                    }
                    else
                    {
                        filtered[prop.Name] = prop.Value;
                    }
                }

                return filtered.ToString(Formatting.None);
            }
            catch
            {
                return formDataAICockpit;
            }
        }

        /// <summary>
        /// Equality by ordinal comparison of serialized JSON, so order matters and null equals an
        /// empty list.
        /// </summary>
        private static bool ToolsEquivalent(List<ZalreBex.Models.Tool> first, List<ZalreBex.Models.Tool> second)
        {
            var firstJson = JsonConvert.SerializeObject(first ?? new List<ZalreBex.Models.Tool>());
            var secondJson = JsonConvert.SerializeObject(second ?? new List<ZalreBex.Models.Tool>());
            return string.Equals(firstJson, secondJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same JSON comparison for structure lists; any difference in order or in any serialized
        /// field makes them unequal.
        /// </summary>
        private static bool StructuresEquivalent(List<ZalreBex.Models.ProjectModel.Structure> first, List<ZalreBex.Models.ProjectModel.Structure> second)
        {
            var firstJson = JsonConvert.SerializeObject(first ?? new List<ZalreBex.Models.ProjectModel.Structure>());
            var secondJson = JsonConvert.SerializeObject(second ?? new List<ZalreBex.Models.ProjectModel.Structure>());
            return string.Equals(firstJson, secondJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies verified_models/&lt;name&gt; into a temp folder under its own name and zips that
        /// temp folder. The archive therefore has one top-level folder named after the model, which
        /// is the layout import treats as a directory bundle. Missing or invalid names throw before
        /// any copy.
        /// </summary>
        public byte[] ExportAIModel(AIModel aiModel)
        {
            UpdatePaths();

            if (aiModel == null)
            {
                throw new ArgumentNullException(nameof(aiModel));
            }

            if (string.IsNullOrWhiteSpace(aiModel.Name))
            {
                throw new ArgumentException("AI model name is required.", nameof(aiModel));
            }

            var verifiedModelsPath = Path.Combine(CUSTOM_MODELS_PATH, "verified_models");
            var modelFolderPath = Path.Combine(verifiedModelsPath, aiModel.Name);
            // A name that resolves outside verified_models, such as "..\x", is rejected.
            if (!IsPathWithinDirectory(verifiedModelsPath, modelFolderPath))
            {
                throw new ArgumentException("AI model name is invalid.", nameof(aiModel));
            }

            if (!Directory.Exists(modelFolderPath))
            {
                throw new DirectoryNotFoundException("Model folder not found: " + modelFolderPath);
            }

            var temporaryFolder = GetTemporaryDirectory();
            var exportFolderPath = Path.Combine(temporaryFolder, aiModel.Name);
            try
            {
                Utils.DirectoryCopy(modelFolderPath, exportFolderPath, true);
            }
            catch (Exception ex)
            {
                // Copy errors are logged and rethrown; the temp folder is not removed on this
                // path.
                Logger.Error(ex, "Error copying model folder for export: " + modelFolderPath);
                throw;
            }

            var zipFilePath = GetTemporaryFileName();
            // The parent temp folder is zipped rather than the model folder, so every entry is
            // prefixed by the model name.
            ZipFile.CreateFromDirectory(temporaryFolder, zipFilePath);
            // The bytes are read into memory before the files are deleted, and a failure to delete
            // does not stop the export.
            var zipBytes = File.ReadAllBytes(zipFilePath);

            try
            {
                File.Delete(zipFilePath);
                Directory.Delete(temporaryFolder, true);
            }
            catch { }

            return zipBytes;
        }

        /// <summary>
        /// Only the top level of the extracted folder is examined. Any file whose name contains
        /// "---" marks a legacy bundle, even when folders exist too; otherwise any folder marks a
        /// directory bundle, and anything else is unknown.
        /// </summary>
        private AIModelArchiveType DetectAIModelArchiveType(string extractFolder)
        {
            var files = Directory.GetFiles(extractFolder);
            var hasLegacyModelFiles = files.Any(path =>
                IsLegacyAIModelBundleFile(Path.GetFileName(path)));

            if (hasLegacyModelFiles)
            {
                return AIModelArchiveType.LegacyFileBundle;
            }

            var hasDirectories = Directory.GetDirectories(extractFolder).Length > 0;
            if (hasDirectories)
            {
                return AIModelArchiveType.ModelDirectoryBundle;
            }

            return AIModelArchiveType.Unknown;
        }

        /// <summary>
        /// "net---weights.pth" splits into two parts and counts; "model.pt" does not.
        /// </summary>
        private static bool IsLegacyAIModelBundleFile(string fileName)
        {
            var parts = fileName.Split(new[] { "---" }, StringSplitOptions.None);
            return parts.Length >= 2;
        }

        /// <summary>
        /// Copies each top-level folder into verified_models under the same name, and ignores loose
        /// files. Existing folders are skipped rather than overwritten. Returns true if at least
        /// one folder was copied.
        /// </summary>
        private bool ImportDirectoryBasedAIModels(string extractFolder)
        {
            var verifiedRoot = Path.Combine(CUSTOM_MODELS_PATH, "verified_models");
            Directory.CreateDirectory(verifiedRoot);

            var importedAny = false;
            var modelDirectories = Directory.GetDirectories(extractFolder);
            foreach (var sourcePath in modelDirectories)
            {
                var folderName = Path.GetFileName(sourcePath);
                var destinationPath = Path.Combine(verifiedRoot, folderName);

                if (Directory.Exists(destinationPath))
                {
                    Logger.Debug("Model folder already exists, skipping import: " + destinationPath);
                    continue;
                }

                Utils.DirectoryCopy(sourcePath, destinationPath, true);
                importedAny = true;
            }

            return importedAny;
        }

        /// <summary>
        /// Only the first two files listed are used: the first as the model and the second as a
        /// possible config. A name such as "net---od---weights.pth" ends up at
        /// verified_models/net/od/weights.pth, and "net---weights.pth" at
        /// verified_models/net/weights.pth. Returns true only when the model file did not exist
        /// before.
        /// </summary>
        private bool ImportLegacyAIModels(string extractFolder)
        {
            var files = Directory.GetFiles(extractFolder);
            if (files.Length == 0)
            {
                Logger.Warn("ImportAIModels: No files found in extracted legacy archive.");
                return false;
            }

            var fileName = Path.GetFileName(files[0]);
            string configFileName = "";
            if (files.Length > 1)
            {
                configFileName = Path.GetFileName(files[1]);
            }

            var splittedFileName = fileName.Split(new[] { "---" }, StringSplitOptions.None);
            if (splittedFileName.Length < 2)
            {
                Logger.Warn("ImportAIModels: Legacy filename pattern not recognized: " + fileName);
                return false;
            }

            var newFolderName = splittedFileName[0];
            var sanitizedFolderDestination = Path.Combine(CUSTOM_MODELS_PATH, "verified_models", newFolderName);
            Directory.CreateDirectory(sanitizedFolderDestination);

            // A middle part other than instance_seg, od or class is ignored, and the file goes
            // straight into the top folder.
            if (splittedFileName.Length > 2)
            {
                var subFolderName = splittedFileName[1];
                if (subFolderName == "instance_seg"
                    || subFolderName == "od"
                    || subFolderName == "class")
                {
                    sanitizedFolderDestination = Path.Combine(sanitizedFolderDestination, subFolderName);
                    Directory.CreateDirectory(sanitizedFolderDestination);
                }
            }

            var destName = splittedFileName[splittedFileName.Length - 1];
            var destinationModelPath = Path.Combine(sanitizedFolderDestination, destName);
            var destinationConfigPath = Path.Combine(sanitizedFolderDestination, "config.py");
            // An existing model file is never overwritten; the import then reports false even if a
            // config is moved.
            var importedModel = !File.Exists(destinationModelPath);

            if (!File.Exists(destinationModelPath))
            {
                File.Move(Path.Combine(extractFolder, fileName), destinationModelPath);
            }

            // The second file is moved as config.py only if its name ends with config.py and the
            // destination has none.
            if (!String.IsNullOrEmpty(configFileName) && !File.Exists(destinationConfigPath)
                && configFileName.EndsWith("config.py"))
            {
                File.Move(Path.Combine(extractFolder, configFileName), destinationConfigPath);
            }

            return importedModel;
        }

        /// <summary>
        /// Writes the bytes to a temp file, extracts them to a temp folder and dispatches on the
        /// detected layout. The finally block deletes both temp items whatever the outcome,
        /// including when extraction throws, and ignores delete errors. Legacy files have already
        /// been moved out by then, and directory bundles are copied first.
        /// </summary>
        public bool ImportAIModels(byte[] zipBytes)
        {
            UpdatePaths();

            var tempFolder = GetTemporaryDirectory();
            var tempFilePath = GetTemporaryFileName();
            File.WriteAllBytes(tempFilePath, zipBytes);

            try
            {
                ZipFile.ExtractToDirectory(tempFilePath, tempFolder);
                var archiveType = DetectAIModelArchiveType(tempFolder);
                if (archiveType == AIModelArchiveType.ModelDirectoryBundle)
                {
                    return ImportDirectoryBasedAIModels(tempFolder);
                }

                if (archiveType == AIModelArchiveType.LegacyFileBundle)
                {
                    return ImportLegacyAIModels(tempFolder);
                }

                Logger.Warn("ImportAIModels: Archive format not recognized.");
                return false;
            }
            finally
            {
                try { File.Delete(tempFilePath); } catch { }
                try { Directory.Delete(tempFolder, true); } catch { }
            }
        }

        /// <summary>
        /// Copies each named module's .json and .png pair into a temp folder and returns it zipped.
        /// A name is silently skipped when either path resolves outside the projects folder or when
        /// either file is missing, so the archive may be empty.
        /// </summary>
        public byte[] ExportProjectModuleTypes(string[] names)
        {
            UpdatePaths();

            var tempFolder = GetTemporaryDirectory();
            var tempFilePath = GetTemporaryFileName();
            var projectModulesDir = APP_DIR + "projects/";
            foreach (var name in names)
            {
                var projectModulePath = projectModulesDir + name + ".json";
                var projectModuleImage = projectModulesDir + name + ".png";

                if (!IsPathWithinDirectory(projectModulesDir, projectModulePath)
                    || !IsPathWithinDirectory(projectModulesDir, projectModuleImage))
                {
                    continue;
                }

                if (File.Exists(projectModulePath) && File.Exists(projectModuleImage))
                {
                    File.Copy(projectModulePath, tempFolder + "/" + name + ".json");
                    File.Copy(projectModuleImage, tempFolder + "/" + name + ".png");
                }
            }

            ZipFile.CreateFromDirectory(tempFolder, tempFilePath);
            var zipBytes = File.ReadAllBytes(tempFilePath);

            File.Delete(tempFilePath);
            Directory.Delete(tempFolder, true);

            return zipBytes;
        }

        /// <summary>
        /// Resolves both paths to absolute form, and gives the base exactly one trailing separator
        /// so that "/app/projects" does not match "/app/projects2/x". The comparison is ordinal and
        /// case-sensitive, and the base directory itself does not count as inside.
        /// </summary>
        private static bool IsPathWithinDirectory(string baseDirectory, string candidatePath)
        {
            var baseFull = Path.GetFullPath(baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var candidateFull = Path.GetFullPath(candidatePath);
            return candidateFull.StartsWith(baseFull, StringComparison.Ordinal);
        }

        // temporary folder is the one that the zip will be exported
        private string GetTemporaryDirectory()
        {
            // Random name under the system temp path; the folder is created at once so files can
            // be copied into it.
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }
        // get a temp file name to place the zip in to be read by controller
        private string GetTemporaryFileName()
        {
            // Only a name is produced; the file is created later by whoever writes to it.
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        /// <summary>
        /// With no usable status on disk, returns an inactive placeholder whose lastSeen objects
        /// have empty Item1 to Item3. Otherwise the status JObject may first be marked
        /// discontinued, then gets live dataset activity overlaid, and is returned.
        /// </summary>
        public async Task<object> GetTrainingStatus(Guid projectId)
        {
            var projectPath = Path.Combine(PROJECTS_PATH, projectId.ToString());
            if (!TryGetPreferredTrainingStatus(projectPath, out var preferredStatus, out var pythonType)
                || preferredStatus == null)
            {
                return new
                {
                    active = false,
                    error = (bool?)null,
                    message = "",
                    lastSeenClA = new { Item1 = "", Item2 = "", Item3 = new { } },
                    lastSeenOD = new { Item1 = "", Item2 = "", Item3 = new { } }
                };
            }

            // Runs before the overlay, so the overlay sees any discontinued flag just set.
            await MaybeMarkDiscontinuedTraining(projectId, preferredStatus, pythonType);

            OverlayLiveDatasetActivity(preferredStatus, projectPath);

            return preferredStatus;
        }

        /// <summary>
        /// An unfinished run that the analysis server no longer reports as live, and whose
        /// heartbeat is stale, is marked discontinued on disk.
        /// </summary>
        private async Task MaybeMarkDiscontinuedTraining(Guid projectId, JObject status, string statusPath)
        {
            // Finished or already discontinued runs are left alone.
            if ((bool?)status["trainingFinished"] == true || (bool?)status["discontinued"] == true)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var startedAt = TryParseStatusDateUtc(status["startedAt"]);
            // Without a heartbeat timestamp, the last write time of the file at the given path
            // stands in for it.
            var heartbeatAt = TryParseStatusDateUtc(status["heartbeatAt"]) ?? File.GetLastWriteTimeUtc(statusPath);
            // A run still within the start grace period, or with a fresh heartbeat, is not judged
            // yet.
            if ((startedAt.HasValue && now - startedAt.Value < TrainingStartGrace) || now - heartbeatAt < TrainingHeartbeatStaleAfter)
            {
                return;
            }

            var (reachable, live) = await GetCachedLiveTrainer(projectId);
            // An unreachable server never leads to marking, and neither does a live run for this
            // project (ids compared case-insensitively).
            if (!reachable || ((bool?)live?["active"] == true
                && string.Equals(live["projectId"]?.ToString(), projectId.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Both flags are set and written back, so later reads skip this check through the
            // first guard.
            status["discontinued"] = true;
            status["phase"] = "discontinued";
            PersistTrainingStatus(statusPath, status);
        }

        /// <summary>
        /// Gets the preferred training status of a project.
        /// </summary>
        internal static JObject ReadPreferredTrainingStatus(string projectPath)
        {
            // The success flag is discarded, so callers get whatever the out parameter holds,
            // which may be null.
            TryGetPreferredTrainingStatus(projectPath, out var status, out _);
            return status;
        }

    }
}
