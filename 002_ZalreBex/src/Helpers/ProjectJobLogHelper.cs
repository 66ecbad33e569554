/*
 * Stores each project's job console output as a UTF-8 text file, job_log.txt, in a per-project
 * folder, and moves output kept in the Project.Message column into those files. Writes, appends
 * and reads on one path string share a lock object from FileLocks, so threads in this process do
 * not interleave on that file. Paths are built from a temp root with an added "projects" folder or
 * straight from a projects root. InitializeLogFile truncates, AppendLine adds one line,
 * WriteAllText replaces, and ReadAllText returns an empty string for a missing file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using NLog;

namespace ZalreBex.Helpers
{
    /// <summary>
    /// Persists job console output on disk under {TempPath}/projects/{projectId}/.
    /// </summary>
    public static class ProjectJobLogHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One lock object per path string; the case-insensitive comparer makes paths differing
        /// only in letter case share a lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> FileLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public const string LogFileName = "job_log.txt";

        public static string GetLogFilePath(string tempPath, Guid projectId)
        {
            return Path.Combine(tempPath, "projects", projectId.ToString(), LogFileName);
        }

        public static string GetLogFilePathFromProjectsRoot(string projectsPath, Guid projectId)
        {
            // Trailing directory separators on the root are trimmed before the project folder and
            // file name are added.
            return Path.Combine(
                projectsPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                projectId.ToString(),
                LogFileName);
        }

        public static void EnsureProjectDirectory(string logFilePath)
        {
            string dir = Path.GetDirectoryName(logFilePath);
            // A path with no directory part, such as a bare file name, skips creation.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public static void InitializeLogFile(string logFilePath)
        {
            EnsureProjectDirectory(logFilePath);
            lock (GetFileLock(logFilePath))
            {
                // Truncates any existing output so a new job starts with an empty log.
                File.WriteAllText(logFilePath, string.Empty, Encoding.UTF8);
            }
        }

        public static void AppendLine(string logFilePath, string line)
        {
            // Null, empty or whitespace-only lines write nothing.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            EnsureProjectDirectory(logFilePath);
            lock (GetFileLock(logFilePath))
            {
                File.AppendAllText(logFilePath, line + Environment.NewLine, Encoding.UTF8);
            }
        }

        public static void WriteAllText(string logFilePath, string content)
        {
            EnsureProjectDirectory(logFilePath);
            lock (GetFileLock(logFilePath))
            {
                // Null content leaves an empty file.
                File.WriteAllText(logFilePath, content ?? string.Empty, Encoding.UTF8);
            }
        }

        public static string ReadAllText(string logFilePath)
        {
            // A missing file returns empty without taking the lock.
            if (!File.Exists(logFilePath))
            {
                return string.Empty;
            }

            lock (GetFileLock(logFilePath))
            {
                return File.ReadAllText(logFilePath, Encoding.UTF8);
            }
        }

        public static void MigrateDatabaseMessagesToFiles(DatabaseContext context)
        {
            // TempPath is read from appsettings.json, so files land where GetLogFilePath will
            // later look for them.
            AppSettings settings = AppSettings.Load("appsettings.json");
            if (settings == null || string.IsNullOrWhiteSpace(settings.TempPath))
            {
                Logger.Warn("Project job log migration skipped: TempPath is not configured.");
                return;
            }

            List<Project> withMessages = context.Projects
                .Where(project => project.Message != null && project.Message != "")
                .ToList();

            if (withMessages.Count == 0)
            {
                return;
            }

            int migrated = 0;
            foreach (Project project in withMessages)
            {
                string logPath = GetLogFilePath(settings.TempPath, project.Id);
                try
                {
                    // An existing non-empty log file keeps its content; Message is still cleared
                    // below once the file exists.
                    if (!File.Exists(logPath) || new FileInfo(logPath).Length == 0)
                    {
                        WriteAllText(logPath, project.Message);
                    }

                    if (File.Exists(logPath))
                    {
                        project.Message = null;
                        // Saved per project, so a later failure does not undo projects already
                        // moved.
                        context.SaveChanges();
                        migrated++;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, $"Failed to migrate job log for project {project.Id}");
                    try
                    {
                        // Marking the entity Unchanged drops its pending Message change, so a
                        // later SaveChanges in this loop does not clear a message whose file was
                        // not written.
                        context.Entry(project).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
                    }
                    catch (Exception detachEx)
                    {
                        Logger.Warn(detachEx, $"Failed to reset project {project.Id} after job log migration");
                    }
                }
            }

            if (migrated > 0)
            {
                Logger.Info($"Migrated job logs for {migrated} project(s) from database to {LogFileName} files.");
            }
        }

        private static object GetFileLock(string logFilePath)
        {
            return FileLocks.GetOrAdd(logFilePath, _ => new object());
        }
    }
}
