/*
 * Lists a user's projects for a client that syncs incrementally, returns a project's job log text,
 * reloads storage paths from appsettings.json, and moves projects between states. ListProjects
 * filters by owner and, when the client sends a refresh timestamp, by ChangeDateTime or by ids
 * recorded in ProjectListSyncTracker. On a full load it rewrites implausible change dates so that
 * later delta requests can page by them. State changes into active queue states touch the tracker
 * and then call RenormalizePendingQueueOrder, while other states get a fresh ChangeDateTime and a
 * per-project notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Authentication.JwtBearer;

namespace ZalreBex.Services
{
    public partial class ProjectService : IProjectService
    {
        /// <summary>
        /// Returns an anonymous object with the projects and the lastProjectRefreshDate the client
        /// should send on its next call.
        /// </summary>
        public object ListProjects(User user, DateTime? lastProjectRefreshDate)
        {
            // Rereads appsettings.json on every call, so the path fields reflect the file's
            // current contents.
            UpdatePaths();

            var query =
                _databaseContext.Projects
                    .Where((c) => (c.Owner.Id == user.Id));

            if (lastProjectRefreshDate != null)
            {
                // Projects touched since the timestamp are included even when their ChangeDateTime
                // is not newer, because queue state changes in UpdateProjectState touch the
                // tracker without changing the date.
                var touchedIds = ProjectListSyncTracker.GetTouchedSince(lastProjectRefreshDate.Value);
                // With no touched ids, both branches select the same rows, so this case uses the
                // simpler date-only predicate.
                if (touchedIds.Count == 0)
                {
                    query = query.Where((c) => (c.ChangeDateTime > lastProjectRefreshDate));
                }
                else
                {
                    query = query.Where((c) =>
                        c.ChangeDateTime > lastProjectRefreshDate || touchedIds.Contains(c.Id));
                }
            }

            // Only scalar columns are projected, so no navigation properties or entity tracking
            // are involved in the list query.
            var projectListTuples = query
                .Select(c => new
                {
                    c.Id,
                    c.ReadableId,
                    c.Name,
                    c.Comment,
                    c.Type,
                    c.CreationDateTime,
                    c.ChangeDateTime,
                    c.State,
                    c.Progress				})
                .ToList();

            Dictionary<Guid, DateTime> repairedChangeDates = null;
            // Repair runs only on a full load, where every owned project is present, and never
            // during a delta request.
            if (lastProjectRefreshDate == null && projectListTuples.Count > 0)
            {
                // Ids with implausible change dates are ordered newest first, with creation time
                // and then id breaking ties, so repaired timestamps follow a deterministic order.
                var orderedAtSource = projectListTuples
                    .Where(p => !ProjectChangeDateHelper.IsPlausibleChangeDate(p.ChangeDateTime))
                    .OrderByDescending(p => p.ChangeDateTime)
                    .ThenByDescending(p => p.CreationDateTime)
                    .ThenByDescending(p => p.Id)
                    .Select(p => p.Id)
                    .ToList();
                if (orderedAtSource.Count > 0)
                {
                    // Finds the latest plausible change date among the loaded projects.
                    DateTime? maxReasonable = null;
                    foreach (var project in projectListTuples)
                    {
                        if (ProjectChangeDateHelper.IsPlausibleChangeDate(project.ChangeDateTime)
                            && (maxReasonable == null || project.ChangeDateTime > maxReasonable))
                        {
                            maxReasonable = project.ChangeDateTime;
                        }
                    }

                    // The cursor starts at now. If the newest plausible date is under a minute
                    // old, it starts 1 ms below that date instead. For example, a max of
                    // 10:00:00.500 and a now of 10:00:20 give 10:00:00.499. If the max is older
                    // than a minute, repaired rows become the newest.
                    var cursor = DateTime.Now;
                    if (maxReasonable != null && maxReasonable < cursor && cursor - maxReasonable < TimeSpan.FromMinutes(1))
                    {
                        try
                        {
                            var justBelowMax = maxReasonable.Value.AddMilliseconds(-1);
                            if (ProjectChangeDateHelper.IsPlausibleChangeDate(justBelowMax))
                            {
                                cursor = justBelowMax;
                            }
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            // keep current cursor
                        }
                    }

                    repairedChangeDates = RepairImplausibleChangeDates(orderedAtSource, cursor);
                }
            }

            // Three maps keyed by project id are filled from a single query over the file rows of
            // all listed projects.
            var imageFileIdsByProject = new Dictionary<Guid, List<Guid>>();
            var previewFilesByProject = new Dictionary<Guid, List<object>>();
            var multiSceneFileNamesByProject = new Dictionary<Guid, List<string>>();
            if (projectListTuples.Count > 0)
            {
                var projectIds = projectListTuples.Select(p => p.Id).ToList();
                var projectFileRows = _databaseContext.ProjectFiles
                    .Where(pf => projectIds.Contains(pf.Project.Id))
                    .Select(pf => new
                    {
                        ProjectId = pf.Project.Id,
                        FileId = pf.File.Id,
                        FileName = pf.File.FileName,
                        Scene = pf.File.Scene,
                    })
                    .ToList();

                // Each project's rows are sorted by file name before grouping and taking previews.
                foreach (var projectRows in projectFileRows.GroupBy(row => row.ProjectId))
                {
                    var rowsByFileName = projectRows
                        .OrderBy(row => row.FileName)
                        .ToList();
                    // Collects file names that occur in more than one row of the project. For
                    // example, rows a.tif, a.tif, b.tif give ["a.tif"].
                    multiSceneFileNamesByProject[projectRows.Key] = rowsByFileName
                        .GroupBy(row => row.FileName)
                        .Where(nameGroup => nameGroup.Count() > 1)
                        .Select(nameGroup => nameGroup.Key)
                        .ToList();
                    // The first five rows by name become the preview, so a name with two rows
                    // takes two of the five slots.
                    var files = rowsByFileName
                        .Take(5)
                        .ToList();
                    previewFilesByProject[projectRows.Key] = files
                        .Select(row => (object)new
                        {
                            id = row.FileId,
                            fileName = row.FileName,
                            scene = row.Scene,
                        })
                        .ToList();
                    // imageFileIds lists the same, at most five, file ids as the preview.
                    imageFileIdsByProject[projectRows.Key] = files
                        .Select(row => row.FileId)
                        .ToList();
                }
            }
            // Projects without files get empty lists, and repaired dates replace the stored ones
            // in the response.
            var projectsList = projectListTuples.Select(c => new
            {
                id = c.Id,
                id2 = c.ReadableId,
                name = c.Name,
                comment = c.Comment,
                type = c.Type,
                creationDateTime = c.CreationDateTime,
                changeDateTime = repairedChangeDates != null && repairedChangeDates.TryGetValue(c.Id, out var repairedChangeDate)
                    ? repairedChangeDate
                    : c.ChangeDateTime,
                state = c.State,
                progress = c.Progress,
                files = previewFilesByProject.TryGetValue(c.Id, out var preview) ? preview : new List<object>(),
                imageFileIds = imageFileIdsByProject.TryGetValue(c.Id, out var ids) ? ids : new List<Guid>(),
                multiSceneFileNames = multiSceneFileNamesByProject.TryGetValue(
                    c.Id,
                    out var multiSceneFiles
                )
                    ? multiSceneFiles
                    : new List<string>(),
            }).ToList();

            // The next cursor is the greatest returned changeDateTime if it is newer than the
            // previous one, otherwise DateTime.Now. With no projects, the previous value is
            // echoed, which is null on a full load of an empty list.
            DateTime? nextSince = lastProjectRefreshDate;
            if (projectsList.Any())
            {
                var maxChange = projectsList.Max(p => p.changeDateTime);
                nextSince = (lastProjectRefreshDate == null || maxChange > lastProjectRefreshDate)
                    ? maxChange
                    : DateTime.Now;
            }

            return new
            {
                projects = projectsList,
                lastProjectRefreshDate = nextSince,
            };
        }

        /// <summary>
        /// Rewrites ChangeDateTime for rows with implausible sync keys using descending timestamps in
        /// <paramref name="orderedIds" /> so incremental delta sync can page by ChangeDateTime reliably.
        /// </summary>
        private Dictionary<Guid, DateTime> RepairImplausibleChangeDates(List<Guid> orderedIds, DateTime cursor)
        {
            // Any failure is logged and null is returned, so the listing still answers with the
            // stored dates.
            try
            {
                // Loads tracked entities rather than a projection, so the assignments below are
                // saved by SaveChanges.
                var projects = _databaseContext.Projects
                    .Where((p) => orderedIds.Contains(p.Id))
                    .ToList();
                var projectsById = projects.ToDictionary(p => p.Id, p => p);
                var repaired = new Dictionary<Guid, DateTime>(orderedIds.Count);
                foreach (var projectId in orderedIds)
                {
                    // Ids that no longer match a row are skipped without using up a cursor step.
                    if (!projectsById.TryGetValue(projectId, out var project))
                    {
                        continue;
                    }

                    // Rechecked against the freshly loaded entity, whose date may differ from the
                    // one seen by the listing query.
                    if (ProjectChangeDateHelper.IsPlausibleChangeDate(project.ChangeDateTime))
                    {
                        continue;
                    }

                    // Each repaired project takes the cursor, which then steps back 1 ms, so dates
                    // are distinct and strictly descending, for example .499, .498, .497.
                    project.ChangeDateTime = cursor;
                    repaired[projectId] = cursor;
                    // Touching lets a delta request whose cursor is later than the repaired date
                    // still receive this row through the touched-id branch.
                    ProjectListSyncTracker.Touch(projectId);
                    cursor = cursor.AddMilliseconds(-1);
                }

                // When nothing was changed, the method skips SaveChanges and returns null, and the
                // caller keeps the stored dates.
                if (repaired.Count == 0)
                {
                    return null;
                }

                _databaseContext.SaveChanges();
                Logger.Info($"Repaired {repaired.Count} project change date(s) that could not be used for list order.");
                return repaired;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not repair project change dates.");
                return null;
            }
        }

        /// <summary>
        /// First throws if no project with this id belongs to the user. Text is read from the job
        /// log file, the stored Message is used when the log is empty, and an empty string is
        /// returned when both are null.
        /// </summary>
        public object GetMessage(Guid id, User user)
        {
            UpdatePaths();
            var projectData = _databaseContext.Projects
                       .Include(c => c.ProjectFiles)
                       .First((c) => (c.Id == id && c.Owner.Id == user.Id));

            var logPath = ProjectJobLogHelper.GetLogFilePathFromProjectsRoot(PROJECTS_PATH, projectData.Id);
            var logContent = ProjectJobLogHelper.ReadAllText(logPath);
            if (string.IsNullOrEmpty(logContent) && projectData.Message != null)
            {
                logContent = projectData.Message;
            }

            return new { message = logContent ?? "" };
        }

        /// <summary>
        /// Builds a new configuration from appsettings.json in the process's current directory each
        /// time it is called.
        /// </summary>
        private static AppSettings GetAppSettings()
        {
            IConfiguration config = new ConfigurationBuilder()
                .SetBasePath(Environment.CurrentDirectory)
                .AddJsonFile("appsettings.json")
                .Build();

            var appSettingsSection = config.GetSection("AppSettings");
            return appSettingsSection.Get<AppSettings>();
        }

        private void UpdatePaths()
        {
            _appSettings = GetAppSettings();

            BASE_DIR = _appSettings.StoragePath;
            // The trailing slash is part of the combined path stored in PROJECTS_PATH and
            // REPORTS_PATH.
            PROJECTS_PATH = Path.Combine(_appSettings.TempPath, "projects/");
            REPORTS_PATH = Path.Combine(_appSettings.TempPath, "reports/");
            GALLERY_OUTPUT_PATH = _appSettings.GalleryOutputPath;
        }

        public void UpdateProjectState(Guid[] projectIds, User user, string state)
        {
            // The three pending-type states are matched case-insensitively. The success-to-pending
            // check below compares exactly against lowercase "pending".
            bool isPendingState = string.Equals(state, "pending", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(state, "timed", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(state, "pending_baseroi", StringComparison.OrdinalIgnoreCase);
            var changedProjects = new List<Project>();
            foreach (var projectId in projectIds)
            {
                if (isPendingState)
                {
                    // Write access is checked for each project before it is loaded and changed.
                    EnsureModuleWritableForProject(projectId, user);
                }

                var projectData = _databaseContext.Projects
                    .Include(c => c.ProjectFiles)
                    .First((c) => (c.Id == projectId && c.Owner.Id == user.Id));
                // A successful project sent back to "pending" is flagged evaluation-only.
                if (projectData.State == "success" && state == "pending")
                {
                    projectData.EvaluationOnly = true;
                }

                projectData.State = state;
                // Active queue states keep ChangeDateTime and rely on the tracker for delta
                // visibility. Other states get a date from ForNonProgressUpdate.
                if (ProjectChangeDateHelper.IsActiveQueueState(state))
                {
                    ProjectListSyncTracker.Touch(projectData.Id);
                }
                else
                {
                    projectData.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(
                        _databaseContext,
                        projectData.Id,
                        user.Id);
                }
                changedProjects.Add(projectData);
            }
            // All projects are saved in one SaveChanges after the loop.
            _databaseContext.SaveChanges();

            // Queue states are reordered after the save; only non-queue states produce per-project
            // notifications here.
            if (ProjectChangeDateHelper.IsActiveQueueState(state))
            {
                RenormalizePendingQueueOrder(user, projectIds);
            }
            else
            {
                foreach (var projectData in changedProjects)
                {
                    ProjectListNotifier.NotifyUpdated(user.Id, projectData);
                }
            }
        }

        /// <summary>
        /// Baseline ROI: queue as <c>pending_baseroi</c> (not evaluation-only).
        /// Re-joins the shared pending queue priority order.
        /// </summary>
        public void SetProjectsPendingBaseRoi(Guid[] projectIds, User user)
        {
            // Write access is checked for every id before any project is modified.
            foreach (var projectId in projectIds)
            {
                EnsureModuleWritableForProject(projectId, user);
            }

            var changedProjects = new List<Project>();
            foreach (var projectId in projectIds)
            {
                var projectData = _databaseContext.Projects
                    .Include(c => c.ProjectFiles)
                    .First(c => c.Id == projectId && c.Owner.Id == user.Id);
                // EvaluationOnly is always cleared here, unlike in UpdateProjectState.
                projectData.EvaluationOnly = false;
                projectData.State = "pending_baseroi";
                ProjectListSyncTracker.Touch(projectData.Id);
                changedProjects.Add(projectData);
            }

            _databaseContext.SaveChanges();
            // Runs after the save, so the reorder sees the new pending_baseroi states.
            RenormalizePendingQueueOrder(user, projectIds);
        }
    }
}
