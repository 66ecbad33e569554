/*
 * Duplicates and merges projects owned by one user, working on both the database and each
 * project's folder under PROJECTS_PATH. Duplication copies each project row and its file links,
 * copies its folder, then rewrites project.json with the new ids. Merging starts from
 * BuildMergePlan, which checks the selection and groups every image file's sources across the
 * chosen projects. PreviewProjectMerge counts annotations per source while reporting progress.
 * MergeProjects picks one source per file, builds the new folder, saves the project, and deletes
 * the folder if any step throws; both duplication and merging then touch the sync tracker and
 * notify the owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace ZalreBex.Services
{
    public partial class ProjectService : IProjectService
    {
        /// <summary>
        /// Each id is handled and saved on its own, so if a later id fails, earlier duplicates stay
        /// saved. The result holds the new ids in input order, and a repeated input id yields one
        /// copy per occurrence.
        /// </summary>
        public List<Guid> DuplicateProjects(Guid[] projectIds, User user)
        {
            var duplicatedProjectIds = new List<Guid>();
            foreach (var projectId in projectIds)
            {
                var duplicatedProjectId = Guid.NewGuid();
                // First throws when the id does not exist or belongs to another owner, which stops
                // the whole loop.
                var project = _databaseContext.Projects
                    .Include(c => c.ProjectFiles)
                    .First(c => c.Id == projectId && c.Owner.Id == user.Id);
                EnsureModuleWritable(project.Type);

                // The copy takes over owner, comment, progress, metadata and type, but gets a new
                // ReadableId and always starts in the "ready" state.
                var duplicatedProject = new Project
                {
                    Id = duplicatedProjectId,
                    CreationDateTime = DateTime.Now,
                    ChangeDateTime = DateTime.Now,
                    Name = project.Name,
                    Comment = project.Comment,
                    Owner = project.Owner,
                    Progress = project.Progress,
                    MetaData = project.MetaData,
                    ProjectFiles = new List<ProjectFile>(),
                    ReadableId = NewReadableId(user),
                    State = "ready",
                    Type = project.Type
                };

                // Each link is reloaded with its File, and the new link points at that same File
                // entity, so image files are shared between both projects rather than duplicated.
                foreach (var projectFileId in project.ProjectFiles.Select(c => c.Id))
                {
                    var projectFile = _databaseContext.ProjectFiles.Include(c => c.File).FirstOrDefault(c =>
                        c.Id == projectFileId);
                    var duplicatedProjectFile = new ProjectFile
                    {
                        Id = Guid.NewGuid(),
                        File = projectFile.File,
                        Project = duplicatedProject
                    };
                    _databaseContext.ProjectFiles.Add(duplicatedProjectFile);
                }

                _databaseContext.Projects.Add(duplicatedProject);
                // Rows are saved before any folder work, so if the folder copy throws, the new
                // project already exists in the database.
                _databaseContext.SaveChanges();

                // A project without a folder is duplicated in the database only.
                if (Directory.Exists($"{PROJECTS_PATH}{projectId}"))
                {
                    CopyProjectFolderContent($"{PROJECTS_PATH}{projectId}", $"{PROJECTS_PATH}{duplicatedProjectId}");

                    // The copied project.json still carries the source project's Id and
                    // ReadableId; replacing them makes the folder describe the new project.
                    if (System.IO.File.Exists($"{PROJECTS_PATH}{duplicatedProjectId}/project.json"))
                    {
                        var projectModel =
                            JsonConvert.DeserializeObject<ProjectModel>(
                                System.IO.File.ReadAllText($"{PROJECTS_PATH}{duplicatedProjectId}/project.json"));

                        projectModel.Id = duplicatedProject.Id;
                        projectModel.ReadableId = duplicatedProject.ReadableId;

                        System.IO.File.WriteAllText($"{PROJECTS_PATH}{duplicatedProjectId}/project.json",
                            JsonConvert.SerializeObject(projectModel, Formatting.Indented));
                    }
                }

                // The project is reloaded with its files and their File entities so the notifier
                // receives the full file list.
                ProjectListSyncTracker.Touch(duplicatedProjectId);
                var fresh = _databaseContext.Projects
                    .Include(c => c.ProjectFiles).ThenInclude(pf => pf.File)
                    .First(c => c.Id == duplicatedProjectId);
                ProjectListNotifier.NotifyUpdated(user.Id, fresh);

                duplicatedProjectIds.Add(duplicatedProjectId);
            }

            return duplicatedProjectIds;
        }

        /// <summary>
        /// Example: "Scan" with 3 projects gives "Scan merged + 2"; a count of 1 would give "Scan
        /// merged + 0".
        /// </summary>
        public static string BuildMergedProjectsName(string firstProjectName, int projectCount)
        {
            return firstProjectName + " merged + " + (projectCount - 1);
        }

        /// <summary>
        /// Example: ReadableId 7, name "A" and type "seg" give "0007_A_seg_" followed by the stamp
        /// as year_month_day_hour_minute_second. A null name or type becomes empty so the fields
        /// keep their positions, and ids longer than four digits are not cut.
        /// </summary>
        public static string BuildJobReportBaseName(Project project, DateTime stamp)
        {
            var name = project.Name ?? "";
            var type = project.Type ?? "";
            return string.Format("{0}_{1}_{2}_{3:yyyy_MM_dd_HH_mm_ss}",
                project.ReadableId.ToString().PadLeft(4, '0'), name, type, stamp);
        }

        /// <summary>
        /// Checks the selection and returns a plan listing each distinct image file once, with one
        /// source for every selected project that links it.
        /// </summary>
        private MergePlan BuildMergePlan(Guid[] projectIds, User user)
        {
            // Repeated ids are removed before the count check, so selecting the same project twice
            // counts as one and fails.
            var ids = projectIds?.Distinct().ToArray();
            if (ids == null || ids.Length < 2)
            {
                throw new InvalidOperationException("Select at least two projects to merge.");
            }

            var projects = _databaseContext.Projects
                .Include(project => project.ProjectFiles).ThenInclude(link => link.File)
                .Where(project => ids.Contains(project.Id) && project.Owner.Id == user.Id)
                .ToDictionary(project => project.Id);
            // A shorter dictionary means some id is missing or owned by another user.
            if (projects.Count != ids.Length)
            {
                throw new InvalidOperationException("One or more source projects are no longer available.");
            }

            // The caller's order matters: ids[0] supplies the type to match and, in MergeProjects,
            // the comment, progress and metadata.
            var firstProject = projects[ids[0]];
            if (projects.Values.Any(project => project.Type != firstProject.Type))
            {
                throw new InvalidOperationException("Only projects of the same type can be merged.");
            }

            // UpdatePaths is called before PROJECTS_PATH is read below.
            EnsureModuleWritable(firstProject.Type);
            UpdatePaths();

            // TemplateProjectId starts as the first project but moves to the first project, in id
            // order, that has a project.json; Template stays null when none has one.
            var plan = new MergePlan
            {
                FirstProject = firstProject,
                Name = BuildMergedProjectsName(firstProject.Name, ids.Length),
                TemplateProjectId = firstProject.Id,
                Files = new List<MergeFile>()
            };
            var filesById = new Dictionary<Guid, MergeFile>();

            foreach (var projectId in ids)
            {
                var project = projects[projectId];
                var projectPath = Path.Combine(PROJECTS_PATH, projectId.ToString());
                var projectJsonPath = Path.Combine(projectPath, "project.json");
                var projectModel = System.IO.File.Exists(projectJsonPath)
                    ? JsonConvert.DeserializeObject<ProjectModel>(System.IO.File.ReadAllText(projectJsonPath))
                    : null;

                if (projectModel != null)
                {
                    // Only the first readable project.json becomes the template; later ones are
                    // just compared by structure count, with a missing list counted as zero.
                    if (plan.Template == null)
                    {
                        plan.Template = projectModel;
                        plan.TemplateProjectId = projectId;
                    }
                    else if ((projectModel.Structures?.Count ?? 0) != (plan.Template.Structures?.Count ?? 0))
                    {
                        throw new InvalidOperationException("The selected projects have different structure counts.");
                    }
                }

                // If project.json lists the same file id several times, the last entry wins.
                var fileDataById = projectModel?.Files?
                    .Where(file => file != null)
                    .GroupBy(file => file.Id)
                    .ToDictionary(group => group.Key, group => group.Last());

                var links = project.ProjectFiles ?? Enumerable.Empty<ProjectFile>();
                // Grouping by File.Id turns a file linked twice in one project into a single
                // source, and filesById joins sources across projects, so plan.Files keeps
                // first-seen order.
                foreach (var linksOfFile in links.GroupBy(link => link.File.Id))
                {
                    var imageFile = linksOfFile.First().File;
                    if (!filesById.TryGetValue(imageFile.Id, out var mergeFile))
                    {
                        mergeFile = new MergeFile { File = imageFile };
                        filesById.Add(imageFile.Id, mergeFile);
                        plan.Files.Add(mergeFile);
                    }

                    ProjectModel.File fileData = null;
                    // fileData stays null when the project has no project.json or no entry for
                    // this file.
                    fileDataById?.TryGetValue(imageFile.Id, out fileData);
                    mergeFile.Sources.Add(new MergeFileSource
                    {
                        Project = project,
                        FileData = fileData,
                        AnnotationPath = Path.Combine(projectPath, "Annotations", imageFile.Id + ".json")
                    });
                }
            }

            return plan;
        }

        /// <summary>
        /// Returns the polygon count of inline annotations, 0 when there is no annotation file or
        /// it is empty or null, and null when the file cannot be read or is not a JSON array. The
        /// array is streamed element by element instead of loaded whole.
        /// </summary>
        private static int? ReadMergeAnnotationCount(MergeFileSource source,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Inline annotations take precedence over the annotation file, the same order
            // MergeProjects uses when writing the merged annotations.
            if (source.FileData?.Annotations?.Count > 0)
            {
                return CountAnnotationPolygons(source.FileData.Annotations);
            }

            if (!System.IO.File.Exists(source.AnnotationPath))
            {
                return 0;
            }

            try
            {
                using (var streamReader = System.IO.File.OpenText(source.AnnotationPath))
                using (var jsonReader = new JsonTextReader(streamReader) { DateParseHandling = DateParseHandling.None })
                {
                    // An empty file (Read returns false) or a literal null counts as zero
                    // annotations.
                    if (!jsonReader.Read() || jsonReader.TokenType == JsonToken.Null)
                    {
                        return 0;
                    }

                    if (jsonReader.TokenType != JsonToken.StartArray)
                    {
                        return null;
                    }

                    var count = 0;
                    // JToken.ReadFrom consumes a whole element and leaves the reader on its end,
                    // so the next Read moves to the next element or the closing bracket. The
                    // GeoJSON property is matched case-insensitively; elements that are not
                    // objects pass null to CountAnnotationCoordinates.
                    while (jsonReader.Read() && jsonReader.TokenType != JsonToken.EndArray)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var annotation = JToken.ReadFrom(jsonReader) as JObject;
                        count += CountAnnotationCoordinates(
                            annotation?.GetValue("GeoJSON", StringComparison.OrdinalIgnoreCase) as JObject);
                    }

                    // If reading stopped before the closing bracket, the array is incomplete and
                    // the count is reported as unknown.
                    if (jsonReader.TokenType != JsonToken.EndArray)
                    {
                        return null;
                    }

                    return count;
                }
            }
            catch (Exception exception) when (exception is JsonException || exception is IOException ||
                                              exception is UnauthorizedAccessException)
            {
                Logger.Warn(exception, "Could not count annotations in {0}", source.AnnotationPath);
                return null;
            }
        }

        /// <summary>
        /// Progress counts sources, not files: two files with two sources each plus one file with a
        /// single source give a total of 5. Progress is reported at 0, then at most about every 100
        /// ms, and always at the end.
        /// </summary>
        public async Task<object> PreviewProjectMerge(Guid[] projectIds, User user,
            Func<int, int, Task> reportProgress,
            CancellationToken cancellationToken)
        {
            var plan = BuildMergePlan(projectIds, user);
            var total = plan.Files.Sum(file => file.Sources.Count);
            var completed = 0;
            await reportProgress(completed, total);
            var timer = Stopwatch.StartNew();

            foreach (var file in plan.Files)
            foreach (var source in file.Sources)
            {
                cancellationToken.ThrowIfCancellationRequested();
                source.AnnotationCount = ReadMergeAnnotationCount(source, cancellationToken);
                completed++;
                // Throttles callbacks; completed == total guarantees the final report even if less
                // than 100 ms have passed.
                if (completed == total || timer.ElapsedMilliseconds >= 100)
                {
                    await reportProgress(completed, total);
                    timer.Restart();
                }
            }

            // defaultSourceProjectId comes from DefaultSource, the same choice MergeProjects makes
            // when no request is given.
            return new
            {
                success = true,
                name = plan.Name,
                files = plan.Files.Select(file => new
                {
                    id = file.File.Id,
                    fileName = file.File.FileName,
                    scene = file.File.Scene,
                    sceneName = file.File.SceneName,
                    excluded = file.Excluded,
                    defaultSourceProjectId = file.DefaultSource().Project.Id,
                    sources = file.Sources.Select(source => new
                    {
                        projectId = source.Project.Id,
                        projectName = source.Project.Name,
                        readableId = source.Project.ReadableId,
                        annotationCount = source.AnnotationCount
                    })
                })
            };
        }

        /// <summary>
        /// Without a request, each file takes its DefaultSource after its annotations are counted;
        /// with a request, AnnotationSources maps every file id to the project whose annotations to
        /// keep.
        /// </summary>
        public Project MergeProjects(Guid[] projectIds, User user, ProjectMergeRequest request = null)
        {
            if (request != null && (string.IsNullOrWhiteSpace(request.Name) || request.AnnotationSources == null))
            {
                throw new InvalidOperationException("Enter a name and choose the annotation sources.");
            }

            var plan = BuildMergePlan(projectIds, user);
            var selectedSources = new List<MergeFileSource>();
            // The plan is rebuilt here, so a different file count means the projects changed since
            // the preview; a missing key or a project outside the file's sources fails below.
            if (request != null && request.AnnotationSources.Count != plan.Files.Count)
            {
                throw new InvalidOperationException("The project files changed. Reopen the merge preview.");
            }

            foreach (var file in plan.Files)
            {
                // Annotation counts are read only when there is no request and more than one
                // source to choose from.
                if (request == null && file.Sources.Count > 1)
                {
                    foreach (var source in file.Sources)
                    {
                        source.AnnotationCount = ReadMergeAnnotationCount(source);
                    }
                }

                MergeFileSource selectedSource;
                if (request == null)
                {
                    selectedSource = file.DefaultSource();
                }
                else if (request.AnnotationSources.TryGetValue(file.File.Id, out var sourceProjectId))
                {
                    selectedSource = file.Sources.FirstOrDefault(candidate => candidate.Project.Id == sourceProjectId);
                }
                else
                {
                    selectedSource = null;
                }

                if (selectedSource == null)
                {
                    throw new InvalidOperationException("An annotation source changed. Reopen the merge preview.");
                }

                selectedSources.Add(selectedSource);
            }

            var firstProject = plan.FirstProject;
            // Owner is the calling user and the name is trimmed; everything else not set per merge
            // comes from the first project.
            var mergedProject = new Project
            {
                Id = Guid.NewGuid(),
                CreationDateTime = DateTime.Now,
                ChangeDateTime = DateTime.Now,
                Name = request?.Name.Trim() ?? plan.Name,
                Comment = firstProject.Comment,
                Owner = user,
                Progress = firstProject.Progress,
                MetaData = firstProject.MetaData,
                ProjectFiles = new List<ProjectFile>(),
                ReadableId = NewReadableId(user),
                State = "ready",
                Type = firstProject.Type
            };
            var templatePath = Path.Combine(PROJECTS_PATH, plan.TemplateProjectId.ToString());
            var mergedPath = Path.Combine(PROJECTS_PATH, mergedProject.Id.ToString());

            // Everything that creates the merged folder or saves the project runs here, so any
            // failure deletes the folder and rethrows.
            try
            {
                // The template folder supplies all content except project.json, scene_counts.json,
                // the Annotations folder, and Object3DModels when a template model exists.
                // Top-level files are copied one by one, subfolders through Utils.DirectoryCopy.
                if (Directory.Exists(templatePath))
                {
                    Directory.CreateDirectory(mergedPath);
                    foreach (var filePath in Directory.EnumerateFiles(templatePath))
                    {
                        var fileName = Path.GetFileName(filePath);
                        if (fileName != "project.json" && fileName != "scene_counts.json")
                        {
                            System.IO.File.Copy(filePath, Path.Combine(mergedPath, fileName));
                        }
                    }

                    foreach (var directoryPath in Directory.EnumerateDirectories(templatePath))
                    {
                        var directoryName = Path.GetFileName(directoryPath);
                        if (directoryName == "Annotations")
                        {
                            continue;
                        }

                        if (plan.Template != null && directoryName == "Object3DModels")
                        {
                            continue;
                        }

                        Utils.DirectoryCopy(directoryPath, Path.Combine(mergedPath, directoryName), true);
                    }
                }

                var mergedFiles = new List<ProjectModel.File>();
                var annotationsPath = Path.Combine(mergedPath, "Annotations");
                // selectedSources was filled in the same order as plan.Files, so index i pairs
                // each file with its chosen source.
                for (var i = 0; i < plan.Files.Count; i++)
                {
                    var mergeFile = plan.Files[i];
                    var source = selectedSources[i];
                    var imageFile = mergeFile.File;
                    mergedProject.ProjectFiles.Add(new ProjectFile
                    {
                        Id = Guid.NewGuid(),
                        File = imageFile,
                        Project = mergedProject
                    });

                    // A file without a project.json entry gets a minimal entry built from its
                    // database File.
                    var fileData = source.FileData ?? new ProjectModel.File
                    {
                        Id = imageFile.Id,
                        FileName = imageFile.FileName,
                        SourcePath = imageFile.SourcePath,
                        Scene = imageFile.Scene
                    };
                    // The exclusion flag comes from the merge file, not from the chosen source's
                    // entry.
                    fileData.ExcludeScene = mergeFile.Excluded;

                    var annotationPath = Path.Combine(annotationsPath, imageFile.Id + ".json");
                    // Inline annotations are written out as the file's annotation JSON; otherwise
                    // the source's annotation file is copied; with neither, the file gets no
                    // annotation file.
                    if (fileData.Annotations?.Count > 0)
                    {
                        Directory.CreateDirectory(annotationsPath);
                        System.IO.File.WriteAllText(annotationPath,
                            JsonConvert.SerializeObject(fileData.Annotations, Formatting.Indented));
                    }
                    else if (System.IO.File.Exists(source.AnnotationPath))
                    {
                        Directory.CreateDirectory(annotationsPath);
                        System.IO.File.Copy(source.AnnotationPath, annotationPath);
                    }

                    // Once written out, the inline list is emptied so project.json carries an
                    // empty list and the annotations live only under Annotations.
                    fileData.Annotations = new List<ProjectModel.File.Annotation>();
                    mergedFiles.Add(fileData);
                }

                // Without a template no project.json is written.
                if (plan.Template != null)
                {
                    // Needed because the template folder may not exist, in which case nothing has
                    // created the merged folder yet.
                    Directory.CreateDirectory(mergedPath);
                    plan.Template.Id = mergedProject.Id;
                    plan.Template.ReadableId = mergedProject.ReadableId;
                    plan.Template.Name = mergedProject.Name;
                    plan.Template.Files = mergedFiles;
                    System.IO.File.WriteAllText(Path.Combine(mergedPath, "project.json"),
                        JsonConvert.SerializeObject(plan.Template, Formatting.Indented));
                }

                // The project is saved last, so a failure in the folder steps never leaves a
                // database row behind.
                _databaseContext.Projects.Add(mergedProject);
                _databaseContext.SaveChanges();
            }
            catch
            {
                // Cleanup errors are only logged so the original exception is the one rethrown.
                try
                {
                    if (Directory.Exists(mergedPath))
                    {
                        Directory.Delete(mergedPath, true);
                    }
                }
                catch (Exception exception) when (exception is IOException ||
                                                  exception is UnauthorizedAccessException)
                {
                    Logger.Warn(exception, "Could not clean up failed project merge {0}", mergedProject.Id);
                }

                throw;
            }

            ProjectListSyncTracker.Touch(mergedProject.Id);
            ProjectListNotifier.NotifyUpdated(user.Id, mergedProject);
            return mergedProject;
        }

        /// <summary>
        /// Sorts the caller's array in place, so the same set of ids in any order gives the same
        /// Guid; the 16-byte MD5 hash fits the Guid constructor exactly. Repeated ids change the
        /// result.
        /// </summary>
        public static Guid GenerateUniqueUUIDFromUUIDs(Guid[] projectIds)
        {
            Array.Sort(projectIds);
            var joinedIds = string.Join("", projectIds.Select(id => id.ToString()));
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(joinedIds));
                return new Guid(hash);
            }
        }
    }
}
