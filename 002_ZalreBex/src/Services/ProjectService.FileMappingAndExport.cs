/*
 * Moves projects between installations and rewrites their file paths. MapOldToNewFiles works out
 * where each project's image files now live and returns a FileMappingResult. FinalizeProjectImport
 * uses that result to create new rows and re-key folders and annotations; FinalizeProjectUpdate
 * uses it to change paths in place. ExportProjects and ExportProjectResults pack project folders
 * or result reports under PROJECTS_PATH into ZIP bytes, and ImportProjectTypes installs module
 * templates from a ZIP. The partial ProjectService methods share _databaseContext and the path
 * settings that UpdatePaths refreshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.FileProviders;

namespace ZalreBex.Services
{
    public partial class ProjectService : IProjectService
    {
        /// <summary>
        /// Produces one FileMapping per distinct file id across all given projects. Caller-proposed
        /// mappings are reused with their flags reset, so a corrected list can be run again. When a
        /// path no longer exists, BASE_DIR is searched: one hit is taken, no hit falls back to the
        /// old path as not found, and several hits are narrowed by comparing parent folders of the
        /// old path.
        /// </summary>
        public FileMappingResult MapOldToNewFiles(List<Project> projectsToImport, List<FileMapping> proposedMappings = null)
        {

            if (proposedMappings == null)
            {
                proposedMappings = new List<FileMapping>();
            }
            else
            {
                // Flags from an earlier round are reset. Found is assumed true and is cleared
                // later wherever the path turns out to be missing or conflicting.
                proposedMappings.ForEach(mapping =>
                {
                    mapping.DuplicatePath = false;
                    mapping.Found = true;
                });
            }

            // The BASE_DIR listing is built once, the first time a missing file needs it, and then
            // reused for every later file.
            List<String> accessibleFilesPaths = null;


            foreach (var project in projectsToImport)
            {
                foreach (var projectFile in project.ProjectFiles)
                {

                    // Mappings are matched by file id, so two project files that point at the same
                    // file share one mapping.
                    var fileMapping = proposedMappings.FirstOrDefault(m => m.File.Id == projectFile.File.Id);
                    if (fileMapping == null)
                    {
                        fileMapping = new FileMapping()
                        {
                            File = projectFile.File,
                            NewPath = projectFile.File.SourcePath,
                            Found = true,
                            DuplicatePath = false
                        };
                        proposedMappings.Add(fileMapping);
                    }


                    if (!File.Exists(fileMapping.NewPath))
                    {
                        if (accessibleFilesPaths == null)
                        {
                            accessibleFilesPaths = PreprocessDirectory(BASE_DIR);
                        }
                        List<String> matchingFiles = GetAccessibleFiles(accessibleFilesPaths, fileMapping.NewPath);

                        if (matchingFiles.Count == 1)
                        {
                            //we have found the file at another location
                            fileMapping.NewPath = matchingFiles.First();
                            fileMapping.Found = true;
                        }
                        else if (matchingFiles.Count == 0)
                        {
                            //we have not been able to automatically determine a new location for the file
                            fileMapping.NewPath = projectFile.File.SourcePath; //fallback to old path
                            fileMapping.Found = false;
                        }
                        else
                        {
                            //we have probably found the file that was moved to a new destination, but we have potentially many candidates
                            fileMapping.DuplicatePath = true;
                            fileMapping.Found = true;

                            // Example: old path /data/a/b/img.tif, with candidates /x/a/b/img.tif
                            // and /x/c/b/img.tif. 'b/img.tif' matches both, so the search
                            // continues; 'a/b/img.tif' matches only the first, which is taken and
                            // no longer marked duplicate. Each step filters the full candidate
                            // list again.
                            var expectedFilePathFolders = Path.GetDirectoryName(projectFile.File.SourcePath).Split(Path.DirectorySeparatorChar);

                            IEnumerable<string> filteredMatchingFiles = matchingFiles;
                            IEnumerable<string> narrowedMatchingFiles = new List<string>();
                            string pathToMatch = fileMapping.File.FileName;
                            for (int i = 0; i < expectedFilePathFolders.Length; i++)
                            {
                                var folderName = expectedFilePathFolders[expectedFilePathFolders.Length - i - 1];
                                pathToMatch = folderName + Path.DirectorySeparatorChar + pathToMatch;
                                narrowedMatchingFiles = filteredMatchingFiles.Where(path => path.Contains(pathToMatch)).ToList();
                                if (narrowedMatchingFiles.Count() == 1)
                                {
                                    fileMapping.NewPath = narrowedMatchingFiles.First();
                                    fileMapping.DuplicatePath = false;
                                    fileMapping.Found = true;
                                    break;
                                }
                                else if (narrowedMatchingFiles.Count() == 0)
                                {
                                    // A longer suffix that matches nothing restores the old path
                                    // and leaves DuplicatePath true. If every suffix still leaves
                                    // several candidates, NewPath keeps the missing path it had
                                    // before the search.
                                    fileMapping.NewPath = projectFile.File.SourcePath;
                                    break; //further narrowing down wont give any results
                                }
                            }
                        }
                    }
                }
            }

            //check if already existing mappings indicate that a remapping is yet to be done
            proposedMappings.ForEach(mapping =>
            {
                // This check also covers proposed mappings whose files were not visited above, so
                // every path that still does not exist ends up not found.
                if (!File.Exists(mapping.NewPath))
                {
                    mapping.Found = false;
                }
            });

            // map duplicates
            var recurringNewFilePaths = (from mapping in proposedMappings
                                         group mapping by mapping.NewPath into g
                                         where g.Count() > 1
                                         select g.Key).ToList();

            // Several mappings may share a NewPath when they are different scenes of one file. It
            // counts as a conflict only when another file with the same Scene maps to that path.
            // For example, two files both at scene 0 mapped to /x/img.tif are both marked
            // duplicate and not found.
            proposedMappings.Where(m => recurringNewFilePaths.Any(recurringFilePath => recurringFilePath == m.NewPath))
                .ToList()
                .ForEach(mapping =>
                {
                    // one file can have multiple projectFiles, it's therewfore fine to map it to multiple projectFiles
                    if (proposedMappings.Where(potDupeFile => potDupeFile.NewPath == mapping.NewPath && potDupeFile.File != mapping.File).Any(potMultiScene => potMultiScene.File.Scene == mapping.File.Scene))
                    {
                        mapping.DuplicatePath = true;
                        mapping.Found = false;
                    }
                });

            // AllUniquelyMapped is true only if every mapping is found and conflict-free.
            // NewMappingsFound tells the caller whether any path differs from the stored one.
            return new FileMappingResult()
            {
                Projects = projectsToImport,
                FileMappings = proposedMappings,
                AllUniquelyMapped = proposedMappings.All(mapping => mapping.Found && !mapping.DuplicatePath),
                NewMappingsFound = proposedMappings.Any(mapping => mapping.NewPath != mapping.File.SourcePath)
            };
        }

        /// <summary>
        /// Installs module templates from a ZIP. Each top-level JSON file is copied into
        /// APP_DIR/projects together with the PNG of the same name, and a JSON without its PNG is
        /// ignored. An existing template JSON of that name is never overwritten. The temporary
        /// archive and folder are deleted at the end.
        /// </summary>
        public void ImportProjectTypes(byte[] zipBytes)
        {
            UpdatePaths();

            string temporaryFileZipPath = GetTemporaryFileName();
            string temporaryDirectoryPath = GetTemporaryDirectory();

            //create file under temporary file path            
            File.WriteAllBytes(temporaryFileZipPath, zipBytes);

            ZipFile.ExtractToDirectory(temporaryFileZipPath, temporaryDirectoryPath);

            string[] files = Directory.GetFiles(temporaryDirectoryPath, "*.json", SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {

                var fileName = Path.GetFileNameWithoutExtension(file);

                // Both paths are built from the same base name, so a template is copied only as a
                // matched JSON and PNG pair.
                var filepathJson = temporaryDirectoryPath + "/" + fileName + ".json";
                var filepathPreview = temporaryDirectoryPath + "/" + fileName + ".png";
                if (File.Exists(filepathJson) && File.Exists(filepathPreview))
                {
                    var filepathJsonTarget = APP_DIR + "projects/" + fileName + ".json";
                    var filepathPreviewTarget = APP_DIR + "projects/" + fileName + ".png";

                    if (!File.Exists(filepathJsonTarget)) //dont overwrite existing files
                    {
                        File.Copy(filepathJson, filepathJsonTarget);
                        File.Copy(filepathPreview, filepathPreviewTarget);
                    }

                }
            }

            File.Delete(temporaryFileZipPath); //delete archive
            Directory.Delete(temporaryDirectoryPath, true);
        }

        /// <summary>
        /// For each imported project: creates a fresh Project row with a new readable id and state
        /// 'ready', and links its files to Files rows at the mapped paths. It renames annotation
        /// files and preprocessed folders from the old file ids to the new ones, updates
        /// project.json, and finally moves the extracted folder from PROJECTS_PATH/&lt;old id&gt;
        /// to PROJECTS_PATH/&lt;new id&gt;. Progress, MetaData, Name and Comment are carried over,
        /// but the creation and change dates are reset to now.
        /// </summary>
        public void FinalizeProjectImport(FileMappingResult mappedFiles, User user, bool importFoundFilesOnly = false)
        {
            UpdatePaths();

            foreach (var project in mappedFiles.Projects)
            {
                // Each project's module is checked for writability before its row is built.
                EnsureModuleWritable(project.Type);
                Project newProject = new Project
                {
                    CreationDateTime = DateTime.Now,
                    ChangeDateTime = DateTime.Now,
                    Name = project.Name,
                    Comment = project.Comment,
                    Owner = user,
                    Progress = project.Progress,
                    MetaData = project.MetaData,
                    ProjectFiles = new List<ProjectFile>(),
                    ReadableId = NewReadableId(user),
                    State = "ready",
                    Type = project.Type
                };

                var oldProjectDir = Path.Combine(PROJECTS_PATH, project.Id.ToString());
                var oldProjectJsonPath = Path.Combine(oldProjectDir, "project.json");
                // project.json is optional. Without it only the database rows and the files on
                // disk are re-keyed.
                ProjectModel oldProjectJson = null;
                if (File.Exists(oldProjectJsonPath))
                {
                    oldProjectJson = JsonConvert.DeserializeObject<ProjectModel>(File.ReadAllText(oldProjectJsonPath));
                }

                // With importFoundFilesOnly, project.json keeps only the files still present in
                // project.ProjectFiles, so files left out by the caller disappear from the JSON as
                // well.
                if (importFoundFilesOnly)
                {
                    if (oldProjectJson?.Files != null)
                    {
                        var retainedFileIds = new HashSet<Guid>(project.ProjectFiles.Select(projectFile => projectFile.File.Id));
                        oldProjectJson.Files.RemoveAll(file => !retainedFileIds.Contains(file.Id));
                    }
                }

                var oldAnnotationsDir = Path.Combine(oldProjectDir, "Annotations");
                // Annotations are first copied to a temporary folder and the original folder is
                // emptied. Only files moved back below, under new ids, survive the import.
                var tempExistingAnnotationsDir = GetTemporaryDirectory();

                if (Directory.Exists(oldAnnotationsDir))
                {
                    Utils.DirectoryCopy(oldAnnotationsDir, tempExistingAnnotationsDir, true);
                }
                else
                {
                    // A missing Annotations folder is created so the moved-back files always have
                    // a destination.
                    Directory.CreateDirectory(oldAnnotationsDir);
                }

                var oldAnnotationsDirInfo = new DirectoryInfo(oldAnnotationsDir);
                // Emptying the folder discards annotation files and folders that belong to no file
                // in project.ProjectFiles.
                foreach (var file in oldAnnotationsDirInfo.EnumerateFiles())
                {
                    file.Delete();
                }
                foreach (var subDirectory in oldAnnotationsDirInfo.EnumerateDirectories())
                {
                    subDirectory.Delete(true);
                }

                foreach (var projectFile in project.ProjectFiles)
                {

                    var fileMapping = mappedFiles.FileMappings.First(c => c.File.Id == projectFile.File.Id);

                    // An existing Files row at the new path with the same scene is reused;
                    // otherwise a row with a fresh id is created. Either way the id usually
                    // differs from the old one, which is why the annotation files are renamed.
                    var newFile = _databaseContext.Files.FirstOrDefault(c => c.SourcePath == fileMapping.NewPath && c.Scene == projectFile.File.Scene);

                    if (newFile == null)
                    {
                        newFile = new ImageFile
                        {
                            Id = Guid.NewGuid(),
                            FileName = Path.GetFileName(fileMapping.NewPath),
                            SourcePath = fileMapping.NewPath,
                            ProjectFiles = new List<ProjectFile>(),
                            Scene = projectFile.File.Scene
                        };

                        _databaseContext.Files.Add(newFile);
                    }


                    var newProjectFile = new ProjectFile
                    {
                        Id = Guid.NewGuid(),
                        File = newFile,
                        Project = newProject,
                    };

                    newProject.ProjectFiles.Add(newProjectFile);

                    var oldAnnotationPath = Path.Combine(tempExistingAnnotationsDir, projectFile.File.Id + ".json");
                    var newAnnotationPath = Path.Combine(oldAnnotationsDir, newFile.Id + ".json");
                    var oldPreprocessedPath = Path.Combine(tempExistingAnnotationsDir, projectFile.File.Id.ToString());
                    var newPreprocessedPath = Path.Combine(oldAnnotationsDir, newFile.Id.ToString());

                    if (File.Exists(oldAnnotationPath)) //an Annotation exists
                    {
                        try
                        {
                            // Remove any existing destination file first so both File.Move and
                            // the File.Copy fallback can succeed on re-runs.
                            if (File.Exists(newAnnotationPath))
                            {
                                File.Delete(newAnnotationPath);
                            }
                            File.Move(oldAnnotationPath, newAnnotationPath);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // Annotation file may still be locked by another service; fall back to
                            // copy-and-delete (overwrite=true keeps this idempotent).
                            File.Copy(oldAnnotationPath, newAnnotationPath, true);
                            File.Delete(oldAnnotationPath);
                        }
                    }

                    if (Directory.Exists(oldPreprocessedPath)) //Preprocessed data exists
                    {
                        //instead of deleting the entire preprocessed output dir, only remove it if it's empty. This allows us to analyze the preprocessed data, however we have to take the risk of using up unneccessarily large amounts of storage space
                        bool hasPreprocessedFiles;
                        try
                        {
                            // A folder that cannot be listed is treated as non-empty, so its data
                            // is moved rather than deleted.
                            hasPreprocessedFiles = Directory.EnumerateFiles(oldPreprocessedPath, "*", SearchOption.AllDirectories).Any();
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            hasPreprocessedFiles = true;
                        }

                        if (!hasPreprocessedFiles)
                        {
                            // An empty preprocessed folder is removed instead of being moved to
                            // the new id.
                            Directory.Delete(oldPreprocessedPath, true);
                        }
                        else
                        {
                            try
                            {
                                if (Directory.Exists(newPreprocessedPath))
                                {
                                    Directory.Delete(newPreprocessedPath, true);
                                }
                                // An existing target folder is removed first so the move cannot
                                // collide with it.
                                Directory.Move(oldPreprocessedPath, newPreprocessedPath);
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                            {
                                // Preprocessed data is still in use by another service; fall back
                                // to copy-and-delete (overwrite=true keeps this idempotent).
                                if (Directory.Exists(newPreprocessedPath))
                                {
                                    Directory.Delete(newPreprocessedPath, true);
                                }
                                Utils.DirectoryCopy(oldPreprocessedPath, newPreprocessedPath, true);
                                Directory.Delete(oldPreprocessedPath, true);
                            }
                        }
                    }

                    if (oldProjectJson != null)
                    {
                        // The project.json entry is found by the old file id and takes the new id,
                        // path and file name.
                        var currentFile = oldProjectJson.Files?.FirstOrDefault(c => c.Id == projectFile.File.Id);
                        if(currentFile != null)
                        {
                            currentFile.Id = newFile.Id;
                            currentFile.SourcePath = newFile.SourcePath;
                            currentFile.FileName = newFile.FileName;
                        }                        
                    }
                }


                // The staging copy is deleted once every file has been moved back; anything still
                // in it was not part of the import.
                Directory.Delete(tempExistingAnnotationsDir, true);

                _databaseContext.Projects.Add(newProject);
                // The row is saved before project.json is written, which then receives
                // newProject.ReadableId.
                _databaseContext.SaveChanges();

                if (oldProjectJson != null)
                {
                    oldProjectJson.ReadableId = newProject.ReadableId;
                    File.WriteAllText(oldProjectJsonPath, JsonConvert.SerializeObject(oldProjectJson, Formatting.Indented));
                }

                // Project dir must be moved after the database update and the writing of the project.json, as resources are finalized then
                var newProjectDir = Path.Combine(PROJECTS_PATH, newProject.Id.ToString());
                Directory.Move(oldProjectDir, newProjectDir);

                // Seed the job log from the imported message unless a non-empty log already exists.
                if (!string.IsNullOrEmpty(project.Message))
                {
                    // The log path is resolved under the new project id, that is, inside the
                    // folder that was just moved.
                    var logPath = ProjectJobLogHelper.GetLogFilePathFromProjectsRoot(PROJECTS_PATH, newProject.Id);
                    if (!File.Exists(logPath) || new FileInfo(logPath).Length == 0)
                    {
                        ProjectJobLogHelper.WriteAllText(logPath, project.Message);
                    }
                }
            }


        }

        /// <summary>
        /// Applies a mapping to existing projects in place: every linked Files row of each owned,
        /// listed project gets its new path. Ids stay the same, so no annotations or folders move.
        /// Files rows can be shared, so the new path also applies to other projects that link the
        /// same row.
        /// </summary>
        public void FinalizeProjectUpdate(FileMappingResult mappedFiles, User user)
        {
            UpdatePaths();

            if (mappedFiles?.Projects != null)
            {
                foreach (var project in mappedFiles.Projects)
                {
                    EnsureModuleWritableForProject(project.Id, user);
                }
            }

            // Listed ids the user does not own are filtered out by the query instead of raising an
            // error.
            var projects = _databaseContext.Projects
                .Include(c => c.ProjectFiles).ThenInclude(c => c.File)
                .Where(c => mappedFiles.Projects.Select(p => p.Id).Contains(c.Id) && c.Owner.Id == user.Id);

            foreach (var project in projects)
            {
                foreach (var projectFile in project.ProjectFiles)
                {
                    // First requires a mapping for every linked file. A missing one throws before
                    // SaveChanges, so nothing is stored.
                    var fileMapping = mappedFiles.FileMappings.First(c => c.File.Id == projectFile.File.Id);
                    projectFile.File.SourcePath = fileMapping.NewPath;
                }
            }

            _databaseContext.SaveChanges();
        }

        /// <summary>
        /// Returns readable ids in the order of the input guids, skipping unknown ones and ones
        /// owned by others. For example, [B, X, A] with X unknown gives [readable(B), readable(A)],
        /// and a repeated guid appears twice.
        /// </summary>
        public List<int> GetProjectReadableIds(Guid[] projectIds, User user)
        {
            if (projectIds == null || projectIds.Length == 0)
            {
                return new List<int>();
            }

            var indexed = _databaseContext.Projects
                .Where(p => projectIds.Contains(p.Id) && p.Owner.Id == user.Id)
                .Select(p => new { p.Id, p.ReadableId })
                .ToDictionary(p => p.Id, p => p.ReadableId);

            var result = new List<int>(projectIds.Length);
            foreach (var guid in projectIds)
            {
                if (indexed.TryGetValue(guid, out var readableId))
                {
                    result.Add(readableId);
                }
            }
            return result;
        }

        /// <summary>
        /// Copies every top-level file, overwriting existing ones, but only the subfolders whose
        /// names appear in ProjectFolderDirsToCopy, compared case-insensitively. A missing source
        /// folder copies nothing.
        /// </summary>
        private static void CopyProjectFolderContent(string sourceProjectDir, string destProjectDir)
        {
            if (!Directory.Exists(sourceProjectDir))
            {
                return;
            }
            if (!Directory.Exists(destProjectDir))
            {
                Directory.CreateDirectory(destProjectDir);
            }

            foreach (var file in Directory.GetFiles(sourceProjectDir))
            {
                File.Copy(file, Path.Combine(destProjectDir, Path.GetFileName(file)), true);
            }

            foreach (var dir in Directory.GetDirectories(sourceProjectDir))
            {
                var dirName = Path.GetFileName(dir);
                if (ProjectFolderDirsToCopy.Any(d => string.Equals(d, dirName, StringComparison.OrdinalIgnoreCase)))
                {
                    Utils.DirectoryCopy(dir, Path.Combine(destProjectDir, dirName), true);
                }
            }
        }

        /// <summary>
        /// Builds a two-level ZIP. Each project folder becomes &lt;id&gt;.zip inside a temporary
        /// directory, and index.json lists the project rows. The whole directory is then zipped and
        /// returned as bytes.
        /// </summary>
        public byte[] ExportProjects(Guid[] projectIds, User user)
        {

            UpdatePaths();

            var tempDirectory = GetTemporaryDirectory();

            var temporaryFileZipPath = GetTemporaryFileName();


            var projects = new List<Project>();

            foreach (Guid projectId in projectIds)
            {
                // Every project is checked for a writable module before it is loaded; a failure
                // there stops the export while the temporary directory is still in use.
                EnsureModuleWritableForProject(projectId, user);
                Logger.Debug("beltador", $"Exporting {projectId}");

                var project = _databaseContext.Projects
                    .Include(c => c.ProjectFiles).ThenInclude(c => c.File)
                    .First(c => c.Id == projectId && c.Owner.Id == user.Id);
                // Owner and the back-references are cleared so the index serializes without the
                // owner and without cycles between projects, project files and files.
                project.Owner = null;
                foreach (var projectFile in project.ProjectFiles)
                {
                    projectFile.Project = null;
                    projectFile.File.ProjectFiles = null;
                }
                projects.Add(project);

                //move project.json over
                //move preview over
                //move all supplementary directories over
                var subProjectDirectory = Directory.CreateDirectory(Path.Combine(tempDirectory, $"{projectId}"));
                CopyProjectFolderContent($"{PROJECTS_PATH}{projectId}", subProjectDirectory.FullName);

                // The per-project archive is written next to its folder, then the folder is
                // deleted so only the zip goes into the outer archive.
                ZipFile.CreateFromDirectory(subProjectDirectory.FullName, Path.Combine(tempDirectory, $"{projectId}" + ".zip"));
                Directory.Delete(subProjectDirectory.FullName, true);
            }

            //write index file for all project files, even if no supplementary file exists
            File.WriteAllText(Path.Combine(tempDirectory, "index.json"), JsonConvert.SerializeObject(projects, Formatting.Indented));

            //assemble outer archive file
            ZipFile.CreateFromDirectory(tempDirectory, temporaryFileZipPath);

            // The finished archive is read fully into memory before the temporary file and
            // directory are removed.
            var bytes = File.ReadAllBytes(temporaryFileZipPath);
            File.Delete(temporaryFileZipPath);
            Directory.Delete(tempDirectory, true);            

            return bytes;
        }

        /// <summary>
        /// Bundle the result report for each selected finished project into one ZIP (no common schema merge).
        /// </summary>
        public ProjectResultsExport ExportProjectResults(Guid[] projectIds, User user)
        {
            // Every project's module is checked for writability before the count and state checks
            // below.
            foreach (var projectId in projectIds)
            {
                EnsureModuleWritableForProject(projectId, user);
            }

            UpdatePaths();

            // At least two projects are required. Each must belong to the user and be in state
            // 'success'; otherwise the export throws InvalidOperationException before any archive
            // is built.
            if (projectIds == null || projectIds.Length < 2)
            {
                throw new InvalidOperationException("Select at least two finished projects.");
            }

            var projects = new List<Project>();
            foreach (var projectId in projectIds)
            {
                var project = _databaseContext.Projects.FirstOrDefault(c => c.Id == projectId && c.Owner.Id == user.Id);
                if (project == null)
                {
                    throw new InvalidOperationException("Project not found.");
                }

                if (project.State != "success")
                {
                    throw new InvalidOperationException($"Job {project.ReadableId} ({project.Name}) is not finished.");
                }

                projects.Add(project);
            }

            // One timestamp is used for the whole batch and passed into every report name.
            var batchTimestamp = DateTime.Now;

            // Tracks entry names already used, ignoring case, so reports whose sanitized names
            // collide get distinct entries.
            var usedNamesOrdered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var memoryStream = new MemoryStream())
            {
                // leaveOpen keeps memoryStream usable after the archive is disposed. Disposing
                // writes the ZIP directory, so ToArray is called only after the archive block
                // ends.
                using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                {
                    foreach (var project in projects)
                    {
                        var projectDir = Path.Combine(PROJECTS_PATH, project.Id.ToString());
                        // report.xlsm is preferred, with report.xlsx as the fallback; a project
                        // with neither aborts the whole export.
                        var primaryPath = Path.Combine(projectDir, "report.xlsm");
                        var ext = ".xlsm";
                        if (!File.Exists(primaryPath))
                        {
                            primaryPath = Path.Combine(projectDir, "report.xlsx");
                            ext = ".xlsx";
                        }

                        if (!File.Exists(primaryPath))
                        {
                            throw new InvalidOperationException($"No result report for job {project.ReadableId} ({project.Name}).");
                        }

                        var baseName = SanitizeDownloadFileName(BuildJobReportBaseName(project, batchTimestamp));
                        var entryName = NextUniqueDownloadName(usedNamesOrdered, baseName, ext);

                        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                        using (var entryStream = entry.Open())
                        using (var fileStream = new FileStream(primaryPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            fileStream.CopyTo(entryStream);
                        }
                    }
                }

                // The archive name comes from the first project's name and the project count. If
                // sanitizing leaves nothing, 'merged' is used.
                var zipFileName = SanitizeDownloadFileName(BuildMergedProjectsName(projects[0].Name, projects.Count));
                if (string.IsNullOrWhiteSpace(zipFileName))
                {
                    zipFileName = "merged";
                }

                return new ProjectResultsExport
                {
                    ZipBytes = memoryStream.ToArray(),
                    FileName = zipFileName + ".zip"
                };
            }
        }

        /// <summary>
        /// Replaces every character that is invalid in file names on this platform with '_', trims
        /// whitespace and trailing dots and spaces, and cuts the result to 180 characters, trimming
        /// again after the cut. Null or blank input gives an empty string. For example, 'Run 1/2. '
        /// becomes 'Run 1_2'.
        /// </summary>
        private static string SanitizeDownloadFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (var c in value)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }

            var sanitized = sb.ToString().Trim().TrimEnd('.', ' ');
            if (sanitized.Length > 180)
            {
                sanitized = sanitized.Substring(0, 180).TrimEnd('.', ' ');
            }

            return sanitized;
        }

        /// <summary>
        /// Returns base plus extension if that name is unused; otherwise it tries base_2, base_3
        /// and so on up to base_9999, adding the chosen name to usedNames. For example, if
        /// 'report.xlsx' is taken the result is 'report_2.xlsx'. A blank base becomes 'report', and
        /// name comparisons follow the set's comparer.
        /// </summary>
        private static string NextUniqueDownloadName(HashSet<string> usedNames, string baseName, string extension)
        {
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "report";
            }

            var first = baseName + extension;
            if (usedNames.Add(first))
            {
                return first;
            }

            for (var i = 2; i < 10000; i++)
            {
                var candidate = baseName + "_" + i + extension;
                if (usedNames.Add(candidate))
                {
                    return candidate;
                }
            }

            // Reached only when all 9999 candidate names are already in usedNames.
            throw new InvalidOperationException("Could not build a unique result file name.");
        }
    }
}
