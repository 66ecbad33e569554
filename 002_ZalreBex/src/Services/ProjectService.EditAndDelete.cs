/*
 * Edits and removes one owner's existing projects: renaming and commenting, previewing and
 * performing a module change, rewriting a project's structure ids, ordering the pending queue, and
 * adding or deleting image files. Every project lookup filters on both the project id and the
 * user's id, so a caller reaches only their own projects. Row changes go through the shared
 * _databaseContext. Structures and annotations live on disk in project.json and the Annotations
 * folder under PROJECTS_PATH/<project id>, and ApplyStructureMapping rewrites them in that order.
 * Metadata edits call ProjectListSyncTracker.Touch, then save, and only then notify listeners
 * through ProjectListNotifier.
 */
using Coravel.Invocable;
using BELTADOR.Licensing;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static ZalreBex.Models.ProjectModel;
using File = System.IO.File;

namespace ZalreBex.Services
{
    public partial class ProjectService : IProjectService
    {
        /// <summary>
        /// Rebuilds the run order of the user's queued projects and hands it to
        /// SetPendingQueueOrder, which stores the order as ChangeDateTime values. The sort is:
        /// newest ChangeDateTime first; ties broken by position in priorityOrder, with unlisted ids
        /// last via int.MaxValue; then newer CreationDateTime; then higher ReadableId.
        /// </summary>
        private void RenormalizePendingQueueOrder(User user, Guid[] priorityOrder = null)
        {
            // Maps each id in priorityOrder to its position. If an id repeats, its last position
            // wins, e.g. [A, B, A] gives A=2 and B=1.
            var priorityIndex = new Dictionary<Guid, int>();
            if (priorityOrder != null)
            {
                for (int i = 0; i < priorityOrder.Length; i++)
                {
                    priorityIndex[priorityOrder[i]] = i;
                }
            }

            // Only the owner and state filter runs in the database. AsEnumerable moves the sorting
            // into memory, where the ThenBy lookup against the local priorityIndex dictionary can
            // run.
            var ordered = _databaseContext.Projects
                .Where(p =>
                    p.Owner.Id == user.Id &&
                    (p.State == "pending" ||
                     p.State == "pending_baseroi" ||
                     p.State == "timed"))
                .AsEnumerable()
                .OrderByDescending(p => p.ChangeDateTime)
                .ThenBy(p => priorityIndex.TryGetValue(p.Id, out int idx) ? idx : int.MaxValue)
                .ThenByDescending(p => p.CreationDateTime)
                .ThenByDescending(p => p.ReadableId)
                .Select(p => p.Id)
                .ToArray();
            // SetPendingQueueOrder stamps descending times in this order, so the first id here
            // receives the newest ChangeDateTime.
            SetPendingQueueOrder(ordered, user);
        }

        /// <summary>
        /// Renames an owned project. The comparison is ordinal and case-sensitive, so renaming
        /// 'foo' to 'foo' returns without saving or notifying, while renaming 'foo' to 'Foo' saves
        /// and notifies.
        /// </summary>
        public void RenameProject(Guid projectId, string name, User user)
        {
            EnsureModuleWritableForProject(projectId, user);
            // First throws when no project with this id belongs to the user, so an id from another
            // owner never reaches the assignment.
            var project = _databaseContext.Projects.Include(c => c.ProjectFiles).First(c => c.Id == projectId && c.Owner.Id == user.Id);
            if (string.Equals(project.Name, name, StringComparison.Ordinal))
            {
                return;
            }
            project.Name = name;
            ProjectListSyncTracker.Touch(project.Id);
            _databaseContext.SaveChanges();
            // The update notification is sent only after SaveChanges returns; if saving throws, no
            // listener is told about the change.
            ProjectListNotifier.NotifyUpdated(user.Id, project);
        }

        public void UpdateProjectComment(Guid projectId, string comment, User user)
        {
            EnsureModuleWritableForProject(projectId, user);
            var project = _databaseContext.Projects.Include(c => c.ProjectFiles).First(c => c.Id == projectId && c.Owner.Id == user.Id);
            // Null, empty and whitespace-only comments are all stored as null. For example,
            // setting '   ' on a project whose comment is already null compares equal and causes
            // no save.
            string normalized = string.IsNullOrWhiteSpace(comment) ? null : comment;
            if (string.Equals(project.Comment, normalized, StringComparison.Ordinal))
            {
                return;
            }
            project.Comment = normalized;
            ProjectListSyncTracker.Touch(project.Id);
            _databaseContext.SaveChanges();
            ProjectListNotifier.NotifyUpdated(user.Id, project);
        }

        /// <summary>
        /// Previews a module switch without persisting anything. It checks the input, ownership,
        /// and that both the current and the target module are writable. It then merges the
        /// project's structures with the target template and reports which resulting structures do
        /// not come from the template. Every failure is returned in the result with Success false,
        /// never thrown.
        /// </summary>
        public ValidateModuleChangeResult ValidateModuleChange(Guid projectId, string targetType, User user)
        {
            UpdatePaths();
            var result = new ValidateModuleChangeResult();

            if (String.IsNullOrWhiteSpace(targetType))
            {
                result.Success = false;
                result.Error = "Target module type is required.";
                return result;
            }

            var project = _databaseContext.Projects.FirstOrDefault(c => c.Id == projectId && c.Owner.Id == user.Id);
            if (project == null)
            {
                result.Success = false;
                result.Error = "Project not found.";
                return result;
            }

            if (!IsModuleWritable(project.Type))
            {
                result.Success = false;
                result.Error = ProjectModuleLicenseGuard.FormatExpiredOrUnlicensedMessage(project.Type);
                return result;
            }

            if (!IsModuleWritable(targetType))
            {
                result.Success = false;
                result.Error = ProjectModuleLicenseGuard.FormatExpiredOrUnlicensedMessage(targetType);
                return result;
            }

            // A null target template means the module does not exist. A missing template for the
            // current type is tolerated and only changes CurrentLabel, which falls back to the raw
            // type.
            var targetProjectType = LoadProjectTypeTemplate(targetType);
            if (targetProjectType == null)
            {
                result.Success = false;
                result.Error = $"Module '{targetType}' was not found.";
                return result;
            }

            var currentProjectType = LoadProjectTypeTemplate(project.Type);
            var currentStructures = LoadProjectStructures(project.Id);
            var targetTemplateStructures = ConvertTemplateStructures(targetProjectType.Structures);
            // An empty mapping list previews the default merge, where matching structures keep
            // their ids. The id map this call produces is discarded.
            var targetStructures = BuildMergedStructuresForModuleChange(
                currentStructures,
                targetTemplateStructures,
                new List<StructureIdMapping>(),
                out _);

            // These are the ids defined by the target template. A merged structure whose id is not
            // among them is passed to the summary as not coming from the template, and those
            // entries are later counted through IsNew.
            var templateIds = new HashSet<int>(targetTemplateStructures.Select(s => s.Id));

            result.Success = true;
            result.CurrentType = project.Type;
            result.TargetType = targetType;
            result.CurrentLabel = currentProjectType?.Label ?? project.Type;
            result.TargetLabel = targetProjectType.Label ?? targetType;
            result.CurrentStructures = currentStructures.Select(s => ToModuleStructureSummary(s, false)).ToList();
            result.TargetStructures = targetStructures.Select(s => ToModuleStructureSummary(s, !templateIds.Contains(s.Id))).ToList();

            // Choosing the module the project already uses still succeeds and is marked
            // compatible; the reason simply states that nothing changes.
            if (String.Equals(project.Type, targetType, StringComparison.Ordinal))
            {
                result.Compatible = true;
                result.Reason = "Project already uses this module.";
                return result;
            }

            // Compatible is true in both remaining branches. Only the Reason text differs,
            // depending on whether at least one structure has to be created in the target module.
            var newStructureCount = result.TargetStructures.Count(s => s.IsNew);
            result.Compatible = true;
            result.Reason = newStructureCount > 0
                ? "Target module is missing structures. Those structures will be created with the same id, color, label, and other properties so annotations can stay allocated."
                : "Matching structures keep the same id. Map a structure only when it should land on a different target.";
            return result;
        }

        /// <summary>
        /// Never converts the original project. It validates, duplicates the project, renames the
        /// copy and applies the target module to that copy, so the source and its annotations stay
        /// as they were. The copy is named '&lt;source name&gt; (ID &lt;source readable id&gt;)',
        /// e.g. 'Liver' with ReadableId 42 gives 'Liver (ID 42)'.
        /// </summary>
        public ChangeProjectModuleResult ChangeProjectModule(ChangeProjectModuleRequest request, User user)
        {
            UpdatePaths();
            var result = new ChangeProjectModuleResult();

            if (request == null || request.ProjectId == Guid.Empty || String.IsNullOrWhiteSpace(request.TargetType))
            {
                result.Success = false;
                result.Error = "Project id and target module type are required.";
                return result;
            }

            // Reuses the full dry run, including both license checks, before any copy is created.
            var validation = ValidateModuleChange(request.ProjectId, request.TargetType, user);
            if (!validation.Success)
            {
                result.Success = false;
                result.Error = validation.Error;
                return result;
            }

            // Exactly one id is passed to DuplicateProjects, so the first returned id is the copy.
            // A null or empty list is reported as a failure.
            var duplicatedIds = DuplicateProjects(new[] { request.ProjectId }, user);
            if (duplicatedIds == null || duplicatedIds.Count == 0)
            {
                result.Success = false;
                result.Error = "Failed to duplicate project.";
                return result;
            }

            var targetProjectId = duplicatedIds[0];
            result.CreatedNew = true;

            var sourceProject = _databaseContext.Projects.First(c => c.Id == request.ProjectId && c.Owner.Id == user.Id);
            var targetProject = _databaseContext.Projects.First(c => c.Id == targetProjectId && c.Owner.Id == user.Id);
            targetProject.Name = $"{sourceProject.Name} (ID {sourceProject.ReadableId})";
            // The copy's new name is committed on its own, before the module is applied to it.
            _databaseContext.SaveChanges();

            try
            {
                result.CreatedStructureCount = ApplyModuleTypeToProject(
                    targetProjectId,
                    request.TargetType,
                    request.StructureMappings,
                    user);
            }
            catch (Exception ex)
            {
                // Any exception while applying the module is logged and returned as the error
                // message instead of propagating to the caller.
                Logger.Error(ex, "Failed to change project module");
                result.Success = false;
                result.Error = ex.Message;
                return result;
            }

            result.Success = true;
            // ProjectId in the result is the copy's id, not request.ProjectId.
            result.ProjectId = targetProjectId;
            result.Type = request.TargetType;
            return result;
        }

        /// <summary>
        /// Rewrites an existing project's structures in place. It builds the new structure list
        /// either by merging with the module template or from the caller's saved list, applying the
        /// requested id mappings either way. It then remaps the AI configuration, writes
        /// project.json, and rewrites the annotation files to the new ids. Only the project's own
        /// module is checked for writability, since the type itself does not change.
        /// </summary>
        public ApplyStructureMappingResult ApplyStructureMapping(ApplyStructureMappingRequest request, User user)
        {
            UpdatePaths();
            var result = new ApplyStructureMappingResult();

            if (request == null || request.ProjectId == Guid.Empty)
            {
                result.Success = false;
                result.Error = "Project id is required.";
                return result;
            }

            var targetProject = _databaseContext.Projects.FirstOrDefault(c => c.Id == request.ProjectId && c.Owner.Id == user.Id);
            if (targetProject == null)
            {
                result.Success = false;
                result.Error = "Project not found.";
                return result;
            }

            if (!IsModuleWritable(targetProject.Type))
            {
                result.Success = false;
                result.Error = ProjectModuleLicenseGuard.FormatExpiredOrUnlicensedMessage(targetProject.Type);
                return result;
            }

            // The current structures come from project.json under PROJECTS_PATH/<project id>; the
            // database row is used only for ownership and the module type.
            var pathProject = Path.Combine(PROJECTS_PATH, targetProject.Id.ToString(), "project.json");
            if (!File.Exists(pathProject))
            {
                result.Success = false;
                result.Error = "project.json was not found.";
                return result;
            }

            var projectModel = JsonConvert.DeserializeObject<ProjectModel>(File.ReadAllText(pathProject));
            if (projectModel == null)
            {
                result.Success = false;
                result.Error = "project.json is invalid.";
                return result;
            }

            // A project.json without structures counts as having none, so nothing is remapped by
            // default and only explicit mappings enter the id map.
            var oldStructures = projectModel.Structures ?? new List<Structure>();
            List<Structure> targetStructures;
            Dictionary<int, int?> idMap;

            // An exception from either builder becomes the result error, and it happens before
            // project.json or any annotation file has been written.
            try
            {
                // UseModuleTemplate merges with the module's own template, the same way the
                // module-change preview does. Otherwise request.TargetStructures is taken as the
                // complete target list.
                if (request.UseModuleTemplate)
                {
                    var projectType = LoadProjectTypeTemplate(targetProject.Type)
                                      ?? throw new Exception($"Module '{targetProject.Type}' was not found.");
                    var templateStructures = ConvertTemplateStructures(projectType.Structures);
                    targetStructures = BuildMergedStructuresForModuleChange(
                        oldStructures,
                        templateStructures,
                        request.StructureMappings,
                        out idMap);
                }
                else
                {
                    targetStructures = BuildSavedTargetStructures(
                        oldStructures,
                        request.TargetStructures,
                        request.StructureMappings,
                        out idMap);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = ex.Message;
                return result;
            }

            projectModel.Structures = targetStructures;

            // The AI configuration is remapped with the same idMap and the final set of structure
            // ids, so its structure references follow the same renumbering as the annotations.
            projectModel.FormDataAICockpit = StructureAnnotationReindex.RemapAiConfig(
                projectModel.FormDataAICockpit,
                idMap,
                new HashSet<int>(targetStructures.Select(s => s.Id)));

            // project.json is written before the annotation files are reindexed, and both steps
            // use the same oldStructures, targetStructures and idMap.
            File.WriteAllText(pathProject, JsonConvert.SerializeObject(projectModel, Formatting.Indented));

            var annotationsPath = Path.Combine(PROJECTS_PATH, targetProject.Id.ToString(), "Annotations");
            // Annotation files are rewritten from old to new ids through idMap, where a null
            // target means the old structure has no counterpart in the new list.
            StructureAnnotationReindex.ReindexDirectory(annotationsPath, oldStructures, targetStructures, idMap);

            result.Success = true;
            result.StructureCount = targetStructures.Count;
            return result;
        }

        /// <summary>
        /// The model is checked first: any file flagged Annotated or FullyAnnotated, or holding
        /// annotations, answers true without touching the disk. Otherwise the project's Annotations
        /// folder is scanned for a JSON file with real content. A missing folder means no
        /// annotations.
        /// </summary>
        public bool HasStoredAnnotations(Guid projectId, ProjectModel projectModel)
        {
            UpdatePaths();
            if (projectModel?.Files != null && projectModel.Files.Any(f =>
                    f.Annotated || f.FullyAnnotated || (f.Annotations != null && f.Annotations.Count > 0)))
            {
                return true;
            }

            var annotationsPath = Path.Combine(PROJECTS_PATH, projectId.ToString(), "Annotations");
            if (!Directory.Exists(annotationsPath))
            {
                return false;
            }

            foreach (var file in Directory.EnumerateFiles(annotationsPath, "*.json"))
            {
                try
                {
                    var info = new FileInfo(file);
                    // Files larger than 32 bytes count as annotated without being read. Files of 2
                    // bytes or fewer can hold at most something like '[]' and are skipped.
                    if (info.Length > 32)
                    {
                        return true;
                    }

                    if (info.Length <= 2)
                    {
                        continue;
                    }

                    // Only files of 3 to 32 bytes are actually read. For example, ' [] ' with a
                    // newline trims to '[]' and is ignored, while any trimmed content longer than
                    // two characters counts as annotations.
                    var content = File.ReadAllText(file).Trim();
                    if (content.Length > 2 && !string.Equals(content, "[]", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                catch
                {
                    // ignore unreadable files
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the final structure list from a caller-supplied target list. Explicit mappings
        /// are recorded first, and each mapped source structure is passed to EnsureCreatedStructure
        /// for its target id. Old structures without a mapping keep their id if the target list
        /// contains it, otherwise they map to null. Example: old ids {1, 2}, target ids {1}, no
        /// mappings gives idMap {1: 1, 2: null}. Adding the mapping 2→1 gives {2: 1, 1: 1}.
        /// </summary>
        private static List<Structure> BuildSavedTargetStructures(
            List<Structure> oldStructures,
            List<Structure> targetStructures,
            List<StructureIdMapping> structureMappings,
            out Dictionary<int, int?> idMap)
        {
            // Works on clones so the caller's target list is not modified, and fills in missing
            // root parent ids before lookups are built.
            var merged = CloneStructures(targetStructures);
            NormalizeRootParentIds(merged);
            // Id lookup for the target list. If the caller's list repeats an id, the first
            // occurrence wins. The lookup is passed to EnsureCreatedStructure together with
            // merged.
            var byId = merged
                .GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First());

            idMap = new Dictionary<int, int?>();
            var oldList = oldStructures ?? new List<Structure>();

            foreach (var mapping in structureMappings ?? new List<StructureIdMapping>())
            {
                // An explicit mapping overrides the default rule, and a later mapping for the same
                // source replaces an earlier one. A null TargetStructureId maps the source to
                // nothing.
                idMap[mapping.SourceStructureId] = mapping.TargetStructureId;

                if (mapping.TargetStructureId.HasValue)
                {
                    // Only a source id that exists among the old structures is passed to
                    // EnsureCreatedStructure. A mapping whose source is unknown is still kept in
                    // idMap.
                    var source = oldList.FirstOrDefault(s => s != null && s.Id == mapping.SourceStructureId);
                    if (source != null)
                    {
                        EnsureCreatedStructure(merged, byId, source, mapping.TargetStructureId.Value);
                    }
                }
            }

            foreach (var old in oldList)
            {
                if (old == null || idMap.ContainsKey(old.Id))
                {
                    continue;
                }

                // Default for unmapped old structures: keep the same id when the target list has
                // it, otherwise null. Null entries in the old list are ignored.
                idMap[old.Id] = byId.ContainsKey(old.Id) ? old.Id : null;
            }

            // Parent ids are normalized again after the mapping step, which can add structures,
            // and HasChild flags are then recomputed on the final list.
            NormalizeRootParentIds(merged);
            return RecalculateHasChildFlags(merged);
        }

        /// <summary>
        /// Sets a missing parent id to 0, the value used for root structures.
        /// </summary>
        private static void NormalizeRootParentIds(List<Structure> structures)
        {
            // A null list and null entries are tolerated; a null entry is simply skipped.
            foreach (var structure in structures ?? new List<Structure>())
            {
                if (structure == null)
                {
                    continue;
                }

                if (!structure.ParentId.HasValue)
                {
                    structure.ParentId = 0;
                }
            }
        }

        /// <summary>
        /// Sets the change date of a project; an implausible date is replaced by the current time.
        /// </summary>
        public void SetProjectChangeDateTime(Guid projectId, DateTime changeDateTime, User user)
        {
            // First throws when the project is missing or belongs to another user, so nothing is
            // changed in that case.
            var project = this._databaseContext.Projects.First(c => c.Id == projectId && c.Owner.Id == user.Id);
            if (!ProjectChangeDateHelper.IsPlausibleChangeDate(changeDateTime))
            {
                // The replacement is local time, the same clock SetPendingQueueOrder uses for its
                // stamps.
                changeDateTime = DateTime.Now;
            }

            project.ChangeDateTime = changeDateTime;
            ProjectListSyncTracker.Touch(projectId);
            this._databaseContext.SaveChanges();
            ProjectListNotifier.NotifyUpdated(user.Id, project);
        }

        /// <summary>
        /// Stores run order in ChangeDateTime. The first accepted project gets the current time,
        /// and each following one gets 1 ms less, e.g. three queued ids get t, t−1 ms and t−2 ms.
        /// Ids that are missing, owned by someone else, not in an active queue state, or running
        /// are skipped and do not use up a timestamp.
        /// </summary>
        public void SetPendingQueueOrder(Guid[] projectIdsInRunOrder, User user)
        {
            // A null or empty list changes nothing and sends no notifications.
            if (projectIdsInRunOrder == null || projectIdsInRunOrder.Length == 0)
            {
                return;
            }

            var updated = new List<Project>();
            var baseTime = DateTime.Now;
            foreach (var projectId in projectIdsInRunOrder)
            {
                var project = this._databaseContext.Projects.FirstOrDefault(c => c.Id == projectId && c.Owner.Id == user.Id);
                if (project == null)
                {
                    continue;
                }

                // A null state is treated as empty before the queue-state checks.
                var state = project.State ?? string.Empty;
                if (!ProjectChangeDateHelper.IsActiveQueueState(state) ||
                    state.Equals("running", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                project.ChangeDateTime = baseTime;
                ProjectListSyncTracker.Touch(projectId);
                baseTime = baseTime.AddMilliseconds(-1);
                updated.Add(project);
            }

            // If every id was skipped there is nothing to save or announce.
            if (updated.Count == 0)
            {
                return;
            }

            // One SaveChanges covers the whole batch, followed by one update notification per
            // changed project.
            this._databaseContext.SaveChanges();
            foreach (var project in updated)
            {
                ProjectListNotifier.NotifyUpdated(user.Id, project);
            }
        }

        /// <summary>
        /// Updates the file sources / scenes of an existing project.
        /// </summary>
        /// <param name="projectId">Id of the project being modified</param>
        /// <param name="model">Model with the new file paths</param>
        /// <param name="user">User performing the action</param>
        /// <returns>The unchanged project id</returns>
        public async Task<Guid> UpdateProjectFiles(Guid projectId, ProjectCreationModel model, User user)
        {
            EnsureModuleWritableForProject(projectId, user);
            var project = _databaseContext.Projects.Include(c => c.ProjectFiles).ThenInclude(c => c.File).First(c => c.Id == projectId && c.Owner.Id == user.Id);

            // The new change date is computed before any files are added and is stored by the
            // single SaveChangesAsync at the end.
            project.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(this._databaseContext, project.Id, user.Id);

            // Entries in model.Files are relative paths prefixed with BASE_DIR. A source that is
            // already linked to the project in any scene is skipped entirely.
            foreach (var file in model.Files)
            {
                if (!project.ProjectFiles.Any(projectFile => projectFile.File.SourcePath == BASE_DIR + file))
                {
                    // The scene count comes from the Python service, and each scene becomes its
                    // own file row and link. A count of zero adds nothing for that source.
                    int scenes = await _pythonService.GetNumberOfScenes(BASE_DIR + file);

                    for (int scene = 0; scene < scenes; scene++)
                    {
                        // An existing Files row with the same path and scene is reused, so one row
                        // can be linked by several projects. Only missing scenes get a new row
                        // with a fresh id.
                        ImageFile imageFile = _databaseContext.Files.FirstOrDefault(c => c.SourcePath == BASE_DIR + file && c.Scene == scene);

                        if (imageFile == null)
                        {
                            imageFile = new ImageFile()
                            {
                                Id = Guid.NewGuid(),
                                FileName = Path.GetFileName(file),
                                SourcePath = BASE_DIR + file,
                                ProjectFiles = new List<ProjectFile>(),
                                Scene = scene
                            };

                            this._databaseContext.Files.Add(imageFile);
                        }

                        var projectFile = new ProjectFile()
                        {
                            Id = Guid.NewGuid(),
                            File = imageFile,
                            Project = project
                        };

                        this._databaseContext.ProjectFiles.Add(projectFile);

                    }
                }
            }

            // All new file rows and links are saved in one call. The returned id is the same
            // projectId that was passed in.
            await this._databaseContext.SaveChangesAsync();
            return projectId;
        }

        /// <summary>
        /// Deletes the projects and its files
        /// </summary>
        /// <param name="projectIds">Ids of the projects to be deleted</param>
        /// <param name="user">The user executing the operation</param>
        public void DeleteProjects(Guid[] projectIds, User user)
        {
            foreach (var projectId in projectIds)
            {
                // Each project is removed and saved before its folder is deleted. First throws for
                // an id the user does not own, which ends the loop while earlier projects in the
                // array stay deleted.
                var project = this._databaseContext.Projects.Include(c => c.ProjectFiles).First(c => c.Id == projectId && c.Owner.Id == user.Id);

                this._databaseContext.Projects.Remove(project);
                this._databaseContext.SaveChanges();

                // The folder path is PROJECTS_PATH with the id appended directly, so PROJECTS_PATH
                // is expected to end with a directory separator.
                if (Directory.Exists($@"{PROJECTS_PATH}{projectId}"))
                {
                    Directory.Delete($@"{PROJECTS_PATH}{projectId}", true);
                }
            }
        }

        /// <summary>
        /// Deletes named export folders under GALLERY_OUTPUT_PATH. A name that resolves outside
        /// that folder, such as '../other', is skipped, and a folder that does not exist is
        /// ignored.
        /// </summary>
        public void DeleteGalleryExports(string[] projectNames, User user)
        {
            foreach (var projectName in projectNames)
            {
                var exportPath = GALLERY_OUTPUT_PATH + projectName;
                if (!IsInsideFolder(GALLERY_OUTPUT_PATH, exportPath))
                {
                    continue;
                }

                if (Directory.Exists(exportPath))
                {
                    Directory.Delete(exportPath, true);
                }

            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and requires the candidate to start with the base
        /// plus a trailing separator, compared ordinally. So '/out/a' is inside '/out', while
        /// '/outside' and '/out' itself are not. An empty base means the current directory, and any
        /// resolution error counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string candidate)
        {
            if (string.IsNullOrEmpty(candidate))
            {
                return false;
            }

            try
            {
                var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var candidateFull = Path.GetFullPath(candidate)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return candidateFull.StartsWith(baseFull, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
