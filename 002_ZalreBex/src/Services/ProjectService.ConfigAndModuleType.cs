/*
 * Exports a project's structure configuration as its raw project.json, imports such a
 * configuration into one or more projects, and changes a project's module type by merging its
 * structures onto a template. Import parses the config once and then, for each distinct target
 * project, either replaces the whole structure tree or merges field changes and new tail entries
 * into it. It then filters the AI cockpit settings to the surviving class ids, writes the file
 * back and saves a new change date. A module change first commits the new type to the database and
 * then rebuilds project.json from the template with BuildMergedStructuresForModuleChange. That
 * merge yields an id map that drives the annotation remap. All paths read the shared
 * _databaseContext and PROJECTS_PATH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = ZalreBex.Models.ProjectModel.File;

namespace ZalreBex.Services
{
    public partial class ProjectService : IProjectService
    {
        /// <summary>
        /// Returns the stored project.json bytes unchanged. It throws a plain Exception when the
        /// project does not belong to the user or when the file is missing.
        /// </summary>
        public byte[] ExportProjectConfig(Guid projectId, User user)
        {
            EnsureModuleWritableForProject(projectId, user);
            // UpdatePaths runs before PROJECTS_PATH is read below.
            UpdatePaths();

            // Both the id and the owner must match, so a project owned by someone else is reported
            // the same way as a missing one.
            var exists = _databaseContext.Projects.Any(c => c.Id == projectId && c.Owner.Id == user.Id);
            if (!exists)
            {
                throw new Exception("Project not found.");
            }

            string projectFilePath = Path.Combine(PROJECTS_PATH, projectId.ToString(), "project.json");
            if (!System.IO.File.Exists(projectFilePath))
            {
                throw new Exception("project.json not found for selected project.");
            }

            return System.IO.File.ReadAllBytes(projectFilePath);
        }

        /// <summary>
        /// Validation failures return Success false with an empty Projects list. Once targets are
        /// processed, each one gets its own entry, and the overall result succeeds when at least
        /// one project was written.
        /// </summary>
        public ProjectConfigImportResult ImportProjectConfig(byte[] configBytes, Guid[] projectIds, User user)
        {
            UpdatePaths();
            var result = new ProjectConfigImportResult();

            // This check runs for every supplied id, duplicates included, before any input
            // validation and outside any try block, so anything it throws reaches the caller
            // instead of becoming a result error.
            if (projectIds != null)
            {
                foreach (var pid in projectIds)
                {
                    EnsureModuleWritableForProject(pid, user);
                }
            }

            if (configBytes == null || configBytes.Length == 0)
            {
                result.Success = false;
                result.Error = "Config file is empty.";
                return result;
            }

            if (projectIds == null || projectIds.Length == 0)
            {
                result.Success = false;
                result.Error = "No target projects selected.";
                return result;
            }

            ProjectModel importedProjectModel;
            try
            {
                // The bytes are decoded as UTF-8, and the parser's message is appended to the
                // returned error.
                string json = System.Text.Encoding.UTF8.GetString(configBytes);
                importedProjectModel = JsonConvert.DeserializeObject<ProjectModel>(json);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = "Invalid .hsacfg file. " + ex.Message;
                return result;
            }

            // Json.NET can return null without throwing, for example for the JSON literal null, so
            // this is checked separately.
            if (importedProjectModel == null)
            {
                result.Success = false;
                result.Error = "Invalid .hsacfg file.";
                return result;
            }

            var importedStructures = importedProjectModel.Structures ?? new List<ProjectModel.Structure>();
            if (importedStructures.Count == 0)
            {
                result.Success = false;
                result.Error = "Config does not contain structures.";
                return result;
            }

            // Distinct ensures a project listed twice is written and reported only once.
            foreach (Guid projectId in projectIds.Distinct())
            {
                // Each entry starts as failed. Every early exit adds it and moves on, and
                // exceptions are caught below, so one bad project never stops the others.
                var projectResult = new ProjectConfigImportProjectResult { ProjectId = projectId, Success = false };

                try
                {
                    var project = _databaseContext.Projects
                        .FirstOrDefault(c => c.Id == projectId && c.Owner.Id == user.Id);
                    if (project == null)
                    {
                        projectResult.Error = "Project not found.";
                        result.Projects.Add(projectResult);
                        continue;
                    }

                    projectResult.ProjectReadableId = project.ReadableId;
                    projectResult.ProjectName = project.Name;

                    string targetProjectPath = Path.Combine(PROJECTS_PATH, projectId.ToString(), "project.json");
                    if (!System.IO.File.Exists(targetProjectPath))
                    {
                        projectResult.Error = "Project must be saved first (project.json is missing).";
                        result.Projects.Add(projectResult);
                        continue;
                    }

                    var targetProjectModel = JsonConvert.DeserializeObject<ProjectModel>(System.IO.File.ReadAllText(targetProjectPath));
                    if (targetProjectModel == null)
                    {
                        projectResult.Error = "Target project.json is invalid.";
                        result.Projects.Add(projectResult);
                        continue;
                    }

                    targetProjectModel.Structures = targetProjectModel.Structures ?? new List<ProjectModel.Structure>();
                    // The snapshot taken before any change is compared with the final list by
                    // StructuresEquivalent further down.
                    var beforeStructures = CloneStructures(targetProjectModel.Structures);
                    // These two checks choose the mode: a project with no annotations, or with
                    // only the base ROI, gets the full replacement, and any other project is
                    // merged.
                    bool targetHasAnnotations = HasAnyProjectAnnotations(projectId, targetProjectModel);
                    bool targetHasOnlyBaseRoi = HasBaseRoiOnly(targetProjectModel.Structures);

                    var updatedIds = new HashSet<int>();
                    var addedIds = new HashSet<int>();

                    // First import of config into project without own config:
                    // simply replace the complete structure tree.
                    if (!targetHasAnnotations || targetHasOnlyBaseRoi)
                    {
                        // The old ids sort imported ids into updated and added. For example, old
                        // ids {1,2} and imported ids {1,3} give updated {1} and added {3}, while
                        // id 2 drops out without being reported.
                        var previousIds = new HashSet<int>(targetProjectModel.Structures.Select(s => s.Id));
                        targetProjectModel.Structures = CloneStructures(importedStructures);
                        // HasChild flags are recomputed for the new tree rather than taken from
                        // the file.
                        targetProjectModel.Structures = RecalculateHasChildFlags(targetProjectModel.Structures);
                        projectResult.ReplacedStructureTree = true;

                        foreach (int importedId in importedStructures.Select(s => s.Id))
                        {
                            if (previousIds.Contains(importedId))
                            {
                                updatedIds.Add(importedId);
                            }
                            else
                            {
                                addedIds.Add(importedId);
                            }
                        }
                    }
                    else
                    {
                        // ToDictionary throws if the target holds a duplicate id; the catch below
                        // records that as this project's error.
                        var targetById = targetProjectModel.Structures.ToDictionary(s => s.Id, s => s);
                        foreach (var importedStructure in importedStructures)
                        {
                            // Imported ids unknown to the target are skipped here; they can still
                            // be appended by the tail step below.
                            if (!targetById.TryGetValue(importedStructure.Id, out var targetStructure))
                            {
                                continue;
                            }

                            bool updated = false;
                            if (!string.Equals(targetStructure.Label, importedStructure.Label, StringComparison.Ordinal))
                            {
                                targetStructure.Label = importedStructure.Label;
                                updated = true;
                            }
                            // Color is compared ignoring case, so "#FF0000" against "#ff0000" is
                            // not an update, whereas labels and tool names must match exactly.
                            if (!string.Equals(targetStructure.Color, importedStructure.Color, StringComparison.OrdinalIgnoreCase))
                            {
                                targetStructure.Color = importedStructure.Color;
                                updated = true;
                            }
                            if (!string.Equals(targetStructure.SelectedToolName, importedStructure.SelectedToolName, StringComparison.Ordinal))
                            {
                                targetStructure.SelectedToolName = importedStructure.SelectedToolName;
                                updated = true;
                            }
                            // When ToolsEquivalent says the lists differ, the whole tool list is
                            // replaced, not merged tool by tool.
                            if (!ToolsEquivalent(targetStructure.Tools, importedStructure.Tools))
                            {
                                targetStructure.Tools = CloneTools(importedStructure.Tools);
                                updated = true;
                            }

                            if (updated)
                            {
                                updatedIds.Add(importedStructure.Id);
                            }
                        }

                        // Preserve existing identifiers and only append similar new tail entries.
                        int similarPrefix = GetSimilarPrefixCount(importedStructures, targetProjectModel.Structures);
                        // Imported entries before the index from GetSimilarPrefixCount are never
                        // appended, even with new ids. After it, only ids absent from the target
                        // are added, and each one is recorded in existingIds so a duplicate
                        // imported id is added once. For example, with a prefix of 3 and imported
                        // ids at positions 3 and 4 being 7 and 2, where 2 already exists, only 7
                        // is appended.
                        var existingIds = new HashSet<int>(targetProjectModel.Structures.Select(s => s.Id));
                        for (int i = similarPrefix; i < importedStructures.Count; i++)
                        {
                            var structure = importedStructures[i];
                            if (!existingIds.Contains(structure.Id))
                            {
                                targetProjectModel.Structures.Add(CloneStructure(structure));
                                existingIds.Add(structure.Id);
                                addedIds.Add(structure.Id);
                            }
                        }
                        // Appended entries can be children of existing ones, so the flags are
                        // recomputed over the combined list.
                        targetProjectModel.Structures = RecalculateHasChildFlags(targetProjectModel.Structures);

                        // This flag reflects only label, color, tool name and tool changes made in
                        // the loop above.
                        projectResult.UpdatedExistingStructures = updatedIds.Count > 0;
                    }

// Keep AI model selections in sync with structure class ids after import.
                    var allowedClassIds = new HashSet<int>(targetProjectModel.Structures.Select(s => s.Id));
                    // The AI settings come from the imported config, not the target, and are kept
                    // only for class ids in the final tree. The target's own settings are
                    // overwritten whenever the filtered text differs.
                    string filteredAiConfig = FilterAiConfigForStructures(importedProjectModel.FormDataAICockpit, allowedClassIds);
                    if (!string.Equals(targetProjectModel.FormDataAICockpit, filteredAiConfig, StringComparison.Ordinal))
                    {
                        targetProjectModel.FormDataAICockpit = filteredAiConfig;
                        projectResult.UpdatedAiModelSelections = true;
                    }
// The ids are sorted ascending so the reported lists are stable.
projectResult.UpdatedStructureIds = updatedIds.OrderBy(x => x).ToList();
                    projectResult.AddedStructureIds = addedIds.OrderBy(x => x).ToList();
                    // When no change was flagged, the snapshot is compared with the final list so
                    // that any other difference is still reported as an update.
                    if (!projectResult.ReplacedStructureTree &&
                        !projectResult.UpdatedExistingStructures &&
                        projectResult.AddedStructureIds.Count == 0)
                    {
                        var afterStructures = targetProjectModel.Structures;
                        projectResult.UpdatedExistingStructures = !StructuresEquivalent(beforeStructures, afterStructures);
                    }

                    // The file is rewritten with indented formatting even when no structure
                    // changed.
                    System.IO.File.WriteAllText(
                        targetProjectPath,
                        JsonConvert.SerializeObject(targetProjectModel, Formatting.Indented)
                    );

                    // SaveChanges runs once per project, so projects already handled stay saved if
                    // a later one fails.
                    project.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(_databaseContext, project.Id, user.Id);
                    _databaseContext.SaveChanges();

                    projectResult.Success = true;
                }
                catch (Exception ex)
                {
                    projectResult.Error = ex.Message;
                }

                result.Projects.Add(projectResult);
            }

            // Partial success leaves Error unset; failed projects are visible only in their own
            // entries.
            int successCount = result.Projects.Count(c => c.Success);
            result.Success = successCount > 0;

            if (!result.Success)
            {
                var failures = result.Projects
                    .Where(p => !p.Success && !string.IsNullOrWhiteSpace(p.Error))
                    .Select(p =>
                    {
                        // A failure line reads like "ID 12 | Alpha: Project not found." Projects
                        // that were never found have neither a readable id nor a name, so the line
                        // shows only the GUID and the error.
                        string projectPrefix = p.ProjectReadableId.HasValue ? $"ID {p.ProjectReadableId.Value} | " : string.Empty;
                        string projectName = string.IsNullOrWhiteSpace(p.ProjectName) ? p.ProjectId.ToString() : p.ProjectName;
                        return $"{projectPrefix}{projectName}: {p.Error}";
                    })
                    .ToList();

                // Failure lines are joined with newlines. The generic text is used only when no
                // failed entry carries an error message.
                result.Error = failures.Count > 0
                    ? string.Join("\n", failures)
                    : "No project config could be imported.";
            }

            return result;
        }

        private bool HasAnyProjectAnnotations(Guid projectId, ProjectModel projectModel, bool checkDisk = true)
        {
            if (projectModel?.Files != null)
            {
                if (projectModel.Files.Any(f => f.Annotated || f.FullyAnnotated || (f.Annotations != null && f.Annotations.Count > 0)))
                {
                    return true;
                }
            }

            if (!checkDisk)
            {
                return false;
            }

            string annotationsPath = Path.Combine(PROJECTS_PATH, projectId.ToString(), "Annotations");
            if (!Directory.Exists(annotationsPath))
            {
                return false;
            }

            foreach (var annotationFile in Directory.EnumerateFiles(annotationsPath, "*.json"))
            {
                try
                {
                    string content = System.IO.File.ReadAllText(annotationFile);
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        continue;
                    }

                    // Whitespace and a literal empty array are skipped without parsing. Only a
                    // top-level JSON array with at least one element counts; objects and other
                    // tokens do not.
                    if (content.Trim().Equals("[]", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Any non-empty annotation list means the project has user annotations.
                    var token = JToken.Parse(content);
                    if (token is JArray arr && arr.Count > 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Ignore malformed annotation files and continue checking others.
                }
            }

            return false;
        }

        /// <summary>
        /// Throws if the project is not owned by the user or the template is missing. The new type
        /// is committed to the database before project.json is touched, and when that file does not
        /// exist the method notifies listeners and returns 0. Otherwise it returns how many merged
        /// structures have ids outside the template.
        /// </summary>
        private int ApplyModuleTypeToProject(Guid projectId, string targetType, List<StructureIdMapping> structureMappings, User user)
        {
            var project = _databaseContext.Projects.First(c => c.Id == projectId && c.Owner.Id == user.Id);
            var template = LoadProjectTypeTemplate(targetType)
                ?? throw new Exception($"Module '{targetType}' was not found.");

            project.Type = targetType;
            project.ChangeDateTime = DateTime.Now;
            ProjectListSyncTracker.Touch(project.Id);
            _databaseContext.SaveChanges();

            string projectPath = Path.Combine(PROJECTS_PATH, projectId.ToString(), "project.json");
            if (!System.IO.File.Exists(projectPath))
            {
                // Keep active projects in sync even if this project was not saved yet.
                NotifyProjectListWithFiles(user.Id, project.Id);
                return 0;
            }

            var projectModel = JsonConvert.DeserializeObject<ProjectModel>(System.IO.File.ReadAllText(projectPath));
            if (projectModel == null)
            {
                throw new Exception("Target project.json is invalid.");
            }

            var sourceStructures = projectModel.Structures ?? new List<ProjectModel.Structure>();
            // The merged list starts from the template, and the out map links each source id to
            // its new id, or to null when a mapping chose none.
            var skippedStructures = BuildMergedStructuresForModuleChange(
                sourceStructures,
                ConvertTemplateStructures(template.Structures),
                structureMappings,
                out var structureIdMap);
            // For example, template ids {1,2,3} and merged ids {1,2,3,9} give a count of 1.
            var templateIds = new HashSet<int>(ConvertTemplateStructures(template.Structures).Select(s => s.Id));
            int removedStructureCount = skippedStructures.Count(s => !templateIds.Contains(s.Id));

            // These module-level settings are replaced from the template, while the name is taken
            // from the database row.
            projectModel.Type = targetType;
            projectModel.Job = template.Job;
            projectModel.ProjectProperties = template.ProjectProperties;
            projectModel.ToolsInProject = template.ToolsInProject;
            projectModel.ResultProperties = template.ResultProperties;
            projectModel.ProjectStringProperties = template.ProjectStringProperties;
            projectModel.Name = project.Name;
            projectModel.Structures = skippedStructures;
            var allowedClassIds = new HashSet<int>(skippedStructures.Select(s => s.Id));
            // AI selections are kept only for class ids in the merged list.
            projectModel.FormDataAICockpit = FilterAiConfigForStructures(projectModel.FormDataAICockpit, allowedClassIds);

            System.IO.File.WriteAllText(projectPath, JsonConvert.SerializeObject(projectModel, Formatting.Indented));
            // Annotations are remapped only after the new project.json has been written, using the
            // original list, the merged list and the id map.
            RemapProjectAnnotations(projectId, sourceStructures, skippedStructures, structureIdMap);
            NotifyProjectListWithFiles(user.Id, project.Id);
            return removedStructureCount;
        }

        /// <summary>
        /// Loads the project with its files, without an owner filter, and sends the update only if
        /// a row is found.
        /// </summary>
        private void NotifyProjectListWithFiles(Guid ownerId, Guid projectId)
        {
            var project = _databaseContext.Projects
                .Include(c => c.ProjectFiles)
                .ThenInclude(pf => pf.File)
                .FirstOrDefault(c => c.Id == projectId);

            if (project != null)
            {
                ProjectListNotifier.NotifyUpdated(ownerId, project);
            }
        }

        /// <summary>
        /// Works on a clone of the template. Existing template entries receive tools from same-id
        /// sources first. Each source is then mapped in order of precedence: an explicit mapping,
        /// the same id in the template, a similar label under the same parent, or else a new
        /// dynamic entry under its own id.
        /// </summary>
        private static List<ProjectModel.Structure> BuildMergedStructuresForModuleChange(
            List<ProjectModel.Structure> sourceStructures,
            List<ProjectModel.Structure> templateStructures,
            List<StructureIdMapping> structureMappings,
            out Dictionary<int, int?> idMap)
        {
            var source = sourceStructures ?? new List<ProjectModel.Structure>();
            var template = CloneStructures(templateStructures);
            var templateById = template.ToDictionary(s => s.Id, s => s);
            idMap = new Dictionary<int, int?>();

            var manualMap = new Dictionary<int, int?>();
            // If a source id appears in several mappings, the last one wins.
            foreach (var mapping in structureMappings ?? new List<StructureIdMapping>())
            {
                manualMap[mapping.SourceStructureId] = mapping.TargetStructureId;
            }

            // Only sources whose id exists in the template contribute tools, and only to template
            // entries with empty tools or no selected tool.
            foreach (var sourceStructure in source)
            {
                if (sourceStructure == null || !templateById.TryGetValue(sourceStructure.Id, out var targetStructure))
                {
                    continue;
                }

                CopyEssentialToolsOntoTemplateStructure(sourceStructure, targetStructure);
            }

            // Apply explicit user mapping first so chosen annotation carriers stay on the intended target ids.
            foreach (var sourceStructure in source)
            {
                if (sourceStructure == null)
                {
                    continue;
                }

                if (manualMap.TryGetValue(sourceStructure.Id, out int? manualDestinationId))
                {
                    if (!manualDestinationId.HasValue)
                    {
                        idMap[sourceStructure.Id] = null;
                        continue;
                    }

                    // If the chosen id is not yet in the list, a dynamic copy of the source is
                    // created there. Several sources may map to the same target.
                    EnsureCreatedStructure(template, templateById, sourceStructure, manualDestinationId.Value);
                    idMap[sourceStructure.Id] = manualDestinationId.Value;
                    continue;
                }

                if (templateById.ContainsKey(sourceStructure.Id))
                {
                    idMap[sourceStructure.Id] = sourceStructure.Id;
                    continue;
                }

                // Targets already used in idMap are skipped, so the earlier source in list order
                // wins a match. For example, source 20 "Crack" with no parent maps to unused
                // template entry 5 labelled "crack " with no parent.
                var similarTarget = FindSimilarTargetStructure(template, sourceStructure, idMap);
                if (similarTarget != null)
                {
                    idMap[sourceStructure.Id] = similarTarget.Id;
                }
                else
                {
                    // Preserve unmatched custom classes with stable identifiers.
                    EnsureCreatedStructure(template, templateById, sourceStructure, sourceStructure.Id);
                    // If an earlier manual mapping already created this id, EnsureCreatedStructure
                    // adds nothing and the source shares that entry.
                    idMap[sourceStructure.Id] = sourceStructure.Id;
                }
            }

            // New dynamic entries can attach under template parents, so HasChild is recomputed
            // last.
            return RecalculateHasChildFlags(template);
        }

        private static void EnsureCreatedStructure(
            List<ProjectModel.Structure> result,
            Dictionary<int, ProjectModel.Structure> resultById,
            ProjectModel.Structure source,
            int destinationId)
        {
            // An existing entry is left untouched, and the caller still maps to this id.
            if (resultById.ContainsKey(destinationId))
            {
                return;
            }

            var created = CloneStructure(source);
            created.Id = destinationId;
            created.Dynamic = true;
            result.Add(created);
            resultById[destinationId] = created;
        }

        private static ProjectModel.Structure FindSimilarTargetStructure(
            List<ProjectModel.Structure> targetStructures,
            ProjectModel.Structure source,
            Dictionary<int, int?> idMap)
        {
            // The used set is built once per call from the mappings made so far.
            var usedTargets = new HashSet<int>(idMap.Values.Where(v => v.HasValue).Select(v => v.Value));
            // Both parent ids pass through NormalizeParentId before they are compared. Labels are
            // trimmed and compared ignoring case, and the first match in template order is
            // returned.
            int? sourceParent = NormalizeParentId(source.ParentId);
            string sourceLabel = (source.Label ?? string.Empty).Trim();

            return targetStructures.FirstOrDefault(target =>
            {
                if (target == null || usedTargets.Contains(target.Id))
                {
                    return false;
                }

                int? targetParent = NormalizeParentId(target.ParentId);
                if (targetParent != sourceParent)
                {
                    return false;
                }

                return string.Equals((target.Label ?? string.Empty).Trim(), sourceLabel, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Fills only what the template leaves empty, so template tools and a template tool
        /// selection are never overwritten.
        /// </summary>
        private static void CopyEssentialToolsOntoTemplateStructure(ProjectModel.Structure source, ProjectModel.Structure target)
        {
            if (source == null || target == null)
            {
                return;
            }

            if (target.Tools == null || target.Tools.Count == 0)
            {
                if (source.Tools != null && source.Tools.Count > 0)
                {
                    target.Tools = CloneTools(source.Tools);
                }
            }

            if (string.IsNullOrEmpty(target.SelectedToolName) && !string.IsNullOrEmpty(source.SelectedToolName))
            {
                target.SelectedToolName = source.SelectedToolName;
            }
        }

        /// <summary>
        /// Template entries start with an empty tool list and null JobFunctions, and ToolParams
        /// goes into a new list. HasChild flags are recomputed rather than copied.
        /// </summary>
        private static List<ProjectModel.Structure> ConvertTemplateStructures(List<ProjectType.Structure> templateStructures)
        {
            var converted = (templateStructures ?? new List<ProjectType.Structure>()).Select(source => new ProjectModel.Structure
            {
                Id = source.Id,
                ParentId = source.ParentId,
                ClassificationSubtype = source.ClassificationSubtype,
                Label = source.Label,
                Color = source.Color,
                Priority = source.Priority,
                PriorityHandling = source.PriorityHandling,
                CriticalClass = source.CriticalClass,
                CriticalPercentage = source.CriticalPercentage,
                ToolParams = source.ToolParams != null ? new List<string>(source.ToolParams) : new List<string>(),
                Tools = new List<Tool>(),
                DefaultSelected = source.DefaultSelected,
                JobFunctions = null
            }).ToList();

            return RecalculateHasChildFlags(converted);
        }
    }
}
