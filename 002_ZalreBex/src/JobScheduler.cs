/*
 * Runs queued projects one at a time as external Python jobs and lets a separate call cancel the
 * one that is running. Job picks the newest project in state "pending" or "pending_baseroi". Only
 * inside the configured time window does it fall back to "timed". It marks the project running,
 * starts the module's main.py and turns the process's output into throttled progress saves and a
 * per-project log. It then stores a final state from the exit code. Cancel meets Job through the
 * static runningProcess and runningProcessJobId. Every save goes through SaveChangesWithRetry,
 * which retries only on SQLite busy errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NLog;

namespace ZalreBex
{
    /// <summary>
    /// Holds only static members. Its state between calls is the one running process and its
    /// project id, so only one job at a time can be matched by Cancel.
    /// </summary>
    public class JobScheduler
    {

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Minimum gap between two unforced progress saves. A line that arrives sooner only leaves
        /// its change pending for a later line or the final forced save.
        /// </summary>
        private static readonly TimeSpan ProjectUpdateSaveInterval = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Minimum gap between periodic "heartbeat" diagnostic entries written from the output
        /// handlers.
        /// </summary>
        private static readonly TimeSpan JobDiagnosticLogInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Minimum gap between warning entries about failed saves, so a long database lock does not
        /// flood the log with one entry per output line.
        /// </summary>
        private static readonly TimeSpan SaveFailureDiagnosticLogInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Set by Job for the lifetime of its process and read by Cancel. It is reassigned on each
        /// run, and Cancel kills it only when runningProcessJobId matches the cancelled project.
        /// </summary>
        public static System.Diagnostics.Process runningProcess = null;
        public static Guid runningProcessJobId;

        /// <summary>
        /// Builds the configuration anew on each call from appsettings.json in the current working
        /// directory, so edits to the file apply on the next Job call. The file is not marked
        /// optional, so a missing file makes this call throw.
        /// </summary>
        public static AppSettings GetAppSettings()
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(Environment.CurrentDirectory)
                .AddJsonFile("appsettings.json");

            var config = builder.Build();
            var configSection = config.GetSection("AppSettings");
            return configSection.Get<AppSettings>();
        }

        /// <summary>
        /// Handles at most one cancel request per call: the first project whose state reads
        /// "cancel" in any letter case. It goes back to "ready" whether or not a process was
        /// killed.
        /// </summary>
        public static void Cancel()
        {
            using (DatabaseContext dbContext = DatabaseContext.Create())
            {
                Project project = dbContext
                    .Projects
                    .Include(c => c.ProjectFiles)
                    .Include(c => c.Owner)
                    .FirstOrDefault(c => c.State.ToLower() == "cancel");

                if (project != null)
                {
                    // Only the project Job is running right now has a process to stop. For any
                    // other cancelled project, only the state reset below applies.
                    if (project.Id == runningProcessJobId)
                    {

                        // Kill can throw, for example when the process has already exited or
                        // runningProcess is not set. The empty catch keeps the state reset below
                        // running in those cases.
                        try
                        {
                            runningProcess.Kill();
                        }
                        catch
                        {
                        }
                    }

                    // Job's cancellation branch for exit codes -1 and 137 writes no final state,
                    // so this "ready" is the state the project keeps after a kill.
                    project.State = "ready";
                    project.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(
                        dbContext,
                        project.Id,
                        project.Owner?.Id);
                    dbContext.SaveChanges();
                    if (project.Owner != null)
                    {
                        ProjectListNotifier.NotifyUpdated(project.Owner.Id, project);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once a save succeeds and false when every attempt hit SQLITE_BUSY. Any
        /// other SQLite error is rethrown to the caller. With the defaults it makes at most three
        /// attempts with two 500 ms sleeps between them, so it gives up after about one second of
        /// waiting. A maxRetries of zero or less skips the loop and returns false without trying to
        /// save.
        /// </summary>
        public static bool SaveChangesWithRetry(DatabaseContext dbContext, int maxRetries = 3, int delayMilliseconds = 500)
        {
            int retries = 0;
            while (retries < maxRetries)
            {
                try
                {
                    dbContext.SaveChanges();
                    return true;
                }
                catch (Microsoft.Data.Sqlite.SqliteException e)
                {
					// Only error code 5 is treated as temporary. Checking the count before
					// sleeping avoids a useless wait after the last attempt.
					if (e.SqliteErrorCode == 5) // SQLITE_BUSY
                    {
                        retries++;
                        if (retries >= maxRetries)
                        {
                            return false;
                        }
                        System.Threading.Thread.Sleep(delayMilliseconds);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Called repeatedly from outside and handles at most one project per call, blocking until
        /// its process exits. The DbContext opened here is used both by this thread and by the
        /// process output callbacks, which is why every access after the start goes through
        /// projectUpdateLock.
        /// </summary>
        public static void Job()
        {
            AppSettings appSettings = GetAppSettings();
            var appPath = appSettings.AppPath;
            var pythonPath = appSettings.PythonPath;
			// Without both window bounds the method returns here, before even "pending" projects
			// are looked at.
			if (string.IsNullOrEmpty(appSettings.SchedulerStart)|| string.IsNullOrEmpty(appSettings.SchedulerEnd))
			{
				return;
			}
            TimeSpan schedulerStart, schedulerEnd, currentTime;
            // Only the time of day is kept from the parsed values, so a date in the setting has no
            // effect. A value DateTime.Parse cannot read throws out of Job.
            schedulerStart = DateTime.Parse(appSettings.SchedulerStart).TimeOfDay;
            schedulerEnd = DateTime.Parse(appSettings.SchedulerEnd).TimeOfDay;
            currentTime = DateTime.Now.TimeOfDay;

            using (var dbContext = DatabaseContext.Create())
            {
            // The newest change wins, with creation time breaking ties, so the most recently
            // queued or touched project runs first.
            Project project =
                dbContext.Projects
                .Include(c => c.ProjectFiles)
                .Include(c => c.Owner)
                .Where(c => c.State.ToLower() == "pending" || c.State.ToLower() == "pending_baseroi")
                .OrderByDescending(c => c.ChangeDateTime)
                .ThenByDescending(c => c.CreationDateTime)
                .FirstOrDefault();

            if (project == null)
            {
                // The second clause handles windows that cross midnight. With start 22:00 and end
                // 06:00, 23:30 and 05:00 are inside and 12:00 is outside. Equal start and end make
                // both clauses false, so timed projects are never picked then.
                if ((currentTime >= schedulerStart && currentTime < schedulerEnd) || (schedulerStart > schedulerEnd && (currentTime >= schedulerStart || currentTime < schedulerEnd)))
                {
                    project =
                        dbContext.Projects
                        .Include(c => c.ProjectFiles)
                        .Include(c => c.Owner)
                        .Where(c => c.State.ToLower() == "timed")
                        .OrderByDescending(c => c.ChangeDateTime)
                        .ThenByDescending(c => c.CreationDateTime)
                        .FirstOrDefault();
                }
            }
          

            if (project != null)
            {
                // Captured before the state is overwritten. It decides the module, the evaluation
                // flag and the final state later on.
                var pendingBaseRoiRun = string.Equals(project.State, "pending_baseroi", StringComparison.OrdinalIgnoreCase);
                // Kept so a successful normal run can get its final change date from the time the
                // project was queued, not the time it finished.
                var originalChangeDateTime = project.ChangeDateTime;
                // Save "running" state, so that GUI sees the status of the project
                project.State = "running";
                project.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(
                    dbContext,
                    project.Id,
                    project.Owner?.Id);
                project.Progress = 0f;
                project.Message = null;
                // If this save fails, the context is discarded on return and the database still
                // holds the pending or timed state, so a later call can pick the project up again.
                if (!SaveChangesWithRetry(dbContext))
                {
                    Logger.Error("Could not persist initial running state due to database lock.");
                    return;
                }
                if (project.Owner != null)
                {
                    ProjectListNotifier.NotifyUpdated(project.Owner.Id, project);
                }

                var projectLogPath = ProjectJobLogHelper.GetLogFilePath(appSettings.TempPath, project.Id);
                // Each run starts its own log file under TempPath. Non-progress stdout, stderr
                // lines and failure notes are appended to it.
                ProjectJobLogHelper.InitializeLogFile(projectLogPath);
                // Read project type of running project
                ProjectType projectType;
                try
                {
                    // Plain string concatenation, so AppPath must end with a path separator for
                    // this to point inside its projects folder.
                    string content = System.IO.File.ReadAllText(appPath + "projects/" + project.Type + ".json");
                    // A file containing only JSON null deserializes to null. Throwing turns that
                    // into the same error path as a missing or malformed file.
                    projectType = JsonConvert.DeserializeObject<ProjectType>(content) ?? throw new InvalidDataException("The project type file is empty.");
                }
                catch (Exception ex)
                {
                    // Without its project type the job cannot start, so the project ends as error
                    // instead of staying "running".
                    Logger.Error(ex, "Could not read project type " + project.Type);
                    ProjectJobLogHelper.AppendLine(projectLogPath, "Job failed to start: " + ex.Message);
                    project.State = "error";
                    project.Progress = 100f;
                    project.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(dbContext, project.Id, project.Owner?.Id);
                    if (SaveChangesWithRetry(dbContext) && project.Owner != null)
                    {
                        ProjectListNotifier.NotifyUpdated(project.Owner.Id, project);
                    }
                    return;
                }
                // A base ROI run always uses the module named here, whatever job the project type
                // names, but the type file must still load above.
                var jobType = pendingBaseRoiRun ? "job_set_base_roi" : projectType.Job;
                // Guards the counters, the flags, the tracked project and the DbContext. Output
                // and error callbacks may run on other threads, at the same time as each other and
                // as this thread after WaitForExit.
                var projectUpdateLock = new object();
                // True while an in-memory progress change has not reached the database. Failed and
                // throttled saves leave it set so a later call retries.
                var hasPendingProjectSave = false;
                long stdoutLineCount = 0;
                long stderrLineCount = 0;
                long progressMessageCount = 0;
                long progressParseFailureCount = 0;
                long persistedSaveCount = 0;
                long persistedSaveFailureCount = 0;
                long forcedSaveCount = 0;
                long skippedThrottledSaveCount = 0;
                // Starts at the launch time, so an unforced save within 200 ms of the process
                // start is skipped and waits for a later line.
                DateTime lastProjectSaveUtc = DateTime.UtcNow;
                DateTime lastDiagnosticLogUtc = DateTime.UtcNow;
                var hasPendingProgressChangeDateBump = false;
                // MinValue makes the first save failure of a run log at once. Later ones are
                // limited to one per SaveFailureDiagnosticLogInterval.
                var lastSaveFailureDiagnosticLogUtc = DateTime.MinValue;
                // Lets the exit-code error branch add a note to the project log when the process
                // wrote nothing to stderr.
                var sawStdErr = false;

                // Takes a snapshot of all counters under the lock, then writes it outside the lock
                // as Warn or Info, with the exception when one is given.
                void LogDiagnosticState(string reason, bool warning = false, Exception ex = null)
                {
                    string diagnosticMessage;
                    lock (projectUpdateLock)
                    {
                        diagnosticMessage =
                            $"JobScheduler diagnostics [{reason}] jobId={project.Id} state={project.State} progress={project.Progress:0.##} stdoutLines={stdoutLineCount} stderrLines={stderrLineCount} progressMessages={progressMessageCount} progressParseFailures={progressParseFailureCount} pendingSave={hasPendingProjectSave} persistedSaves={persistedSaveCount} saveFailures={persistedSaveFailureCount} forcedSaves={forcedSaveCount} skippedThrottledSaves={skippedThrottledSaveCount} logFile={projectLogPath}";
                    }

                    if (warning)
                    {
                        if (ex == null)
                        {
                            Logger.Warn(diagnosticMessage);
                        }
                        else
                        {
                            Logger.Warn(ex, diagnosticMessage);
                        }
                    }
                    else
                    {
                        if (ex == null)
                        {
                            Logger.Info(diagnosticMessage);
                        }
                        else
                        {
                            Logger.Info(ex, diagnosticMessage);
                        }
                    }
                }

                // Tests and updates the timestamp in one locked step, so two callbacks arriving
                // together cannot both log the same interval.
                void TryLogPeriodicDiagnosticState(string reason)
                {
                    var now = DateTime.UtcNow;
                    var shouldLog = false;

                    lock (projectUpdateLock)
                    {
                        if (now - lastDiagnosticLogUtc >= JobDiagnosticLogInterval)
                        {
                            lastDiagnosticLogUtc = now;
                            shouldLog = true;
                        }
                    }

                    if (shouldLog)
                    {
                        LogDiagnosticState(reason);
                    }
                }

                // Returns true both after a real save and when nothing was saved because nothing
                // was pending or the 200 ms throttle applied. False means only that
                // SaveChangesWithRetry gave up. Example: progress lines at 0, 50 and 250 ms after
                // the last save skip the first two and save at 250 ms. A forced call saves at once
                // whenever a change is pending.
                bool TryPersistProjectUpdate(bool force = false)
                {
                    bool shouldPersist;
                    DateTime now;
                    lock (projectUpdateLock)
                    {
                        if (!hasPendingProjectSave)
                        {
                            return true;
                        }

                        now = DateTime.UtcNow;
                        if (!force && now - lastProjectSaveUtc < ProjectUpdateSaveInterval)
                        {
                            skippedThrottledSaveCount++;
                            return true;
                        }

                        if (force)
                        {
                            forcedSaveCount++;
                        }

                        // The change date moves only when the progress value itself changed since
                        // the last successful save, not on every save.
                        if (hasPendingProgressChangeDateBump)
                        {
                            project.ChangeDateTime =
                                ProjectChangeDateHelper.ForProgressUpdate(project.Id);
                        }

                        // Saving happens inside the lock so the shared DbContext is never used by
                        // two callbacks at once.
                        shouldPersist = SaveChangesWithRetry(dbContext);
                        if (!shouldPersist)
                        {
                            persistedSaveFailureCount++;
                            return false;
                        }

                        hasPendingProjectSave = false;
                        hasPendingProgressChangeDateBump = false;
                        lastProjectSaveUtc = now;
                        persistedSaveCount++;

                        if (project.Owner != null)
                        {
                            ProjectListNotifier.NotifyUpdated(project.Owner.Id, project);
                        }
                    }

                    return true;
                }

                // Publishing the process and its project id lets Cancel find and kill it while
                // WaitForExit below blocks this thread.
                using (runningProcess = new System.Diagnostics.Process())
                {
                    var currentProjectId = project.Id;
                    runningProcessJobId = currentProjectId;

                    var p = runningProcess;
                    System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
                    var acceptProcessOutput = true;

                    // On Windows the interpreter path comes from settings and modules sit under
                    // AppPath. Elsewhere a fixed interpreter name and a fixed module directory are
                    // used.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        start.FileName = pythonPath;
                        start.WorkingDirectory = System.IO.Path.Combine(appPath, "modules", jobType);
                    }
                    else
                    {
                        start.FileName = "python3.7";
                        start.WorkingDirectory = "/app/BELTADOR-KIT/modules/" + jobType + "/";
                    }

                    // A base ROI run always passes "False". Otherwise the flag is bool.ToString,
                    // so the module receives "True" or "False".
                    var evalOnlyFlag = pendingBaseRoiRun ? "False" : project.EvaluationOnly.ToString();
                    start.Arguments = $"\"main.py\" \"{project.Id}\" \"{Utils.GetAssemblyVersion()}\" \"{evalOnlyFlag}\"";
                    start.RedirectStandardError = true;
                    start.RedirectStandardOutput = true;
                    // Redirecting the standard streams requires UseShellExecute to be false, and
                    // BeginOutputReadLine and BeginErrorReadLine below need the redirection.
                    start.UseShellExecute = false;

                    // Runs once per stdout line. Lines containing "[MESSAGE]" carry a JSON
                    // progress object once the marker is removed. All other lines go to the logger
                    // and the project log.
                    System.Diagnostics.DataReceivedEventHandler outputHandler = (sender, e) =>
                    {
                        if (string.IsNullOrWhiteSpace(e.Data))
                        {
                            return;
                        }

                        try
                        {
                            var shouldNotifyProjectList = false;
                            bool processCancelled;
                            lock (projectUpdateLock)
                            {
                                // Becomes false once the process has exited and the final save is
                                // due. Lines delivered late then cannot change state that has
                                // already been stored.
                                if (!acceptProcessOutput)
                                {
                                    return;
                                }

                                if (e.Data.Contains("[MESSAGE]"))
                                {
                                    stdoutLineCount++;
                                    ProgressVo progressVo = null;

                                    try
                                    {
                                        progressVo = JsonConvert.DeserializeObject<ProgressVo>(e.Data.Replace("[MESSAGE]", ""));
                                    }
                                    catch (Exception deserializationException)
                                    {
                                        progressParseFailureCount++;
                                        Logger.Warn(deserializationException, "Could not parse progress line: " + e.Data);
                                    }

                                    if (progressVo != null)
                                    {
                                        progressMessageCount++;
                                        // Progress only moves forward. From 40, a message with 35
                                        // keeps 40 and triggers no save, while 55 moves it to 55
                                        // and marks a save pending. The 0.0001 tolerance ignores
                                        // float noise.
                                        var nextProgress = Math.Max(project.Progress, progressVo.Progress);
                                        if (Math.Abs(nextProgress - project.Progress) > 0.0001f)
                                        {
                                            project.Progress = nextProgress;
                                            shouldNotifyProjectList = true;
                                            hasPendingProgressChangeDateBump = true;
                                        }
                                    }

                                    // Checks the state of the project as tracked by this method's
                                    // context. When it reads "ready", the process is killed and
                                    // the exit code decides the cancellation branch later.
                                    if (project.State == "ready")
                                    {
                                        p.Kill();
                                        Console.WriteLine("Process cancelled!");
                                    }
                                }
                                else
                                {
                                    stdoutLineCount++;
                                    Logger.Info(e.Data);
                                    ProjectJobLogHelper.AppendLine(projectLogPath, e.Data);
                                }

                                if (shouldNotifyProjectList)
                                {
                                    hasPendingProjectSave = true;
                                }

                                // Read inside the lock, then acted on outside it, because
                                // TryPersistProjectUpdate takes the lock itself.
                                processCancelled = project.State == "ready";
                            }

                            if (processCancelled)
                            {
                                // A cancelled run bypasses the throttle so the last progress is
                                // stored before the process goes away.
                                var persisted = TryPersistProjectUpdate(true);
                                if (!persisted)
                                {
                                    var now = DateTime.UtcNow;
                                    bool shouldLogFailure;
                                    lock (projectUpdateLock)
                                    {
                                        shouldLogFailure = now - lastSaveFailureDiagnosticLogUtc >= SaveFailureDiagnosticLogInterval;
                                        if (shouldLogFailure)
                                        {
                                            lastSaveFailureDiagnosticLogUtc = now;
                                        }
                                    }
                                    if (shouldLogFailure)
                                    {
                                        LogDiagnosticState("force-save-failed", warning: true);
                                    }

                                    Console.WriteLine("### Error: Saving complete job to database failed! ###");
                                }
                            }
                            else if (!TryPersistProjectUpdate())
                            {
                                var now = DateTime.UtcNow;
                                bool shouldLogFailure;
                                lock (projectUpdateLock)
                                {
                                    shouldLogFailure = now - lastSaveFailureDiagnosticLogUtc >= SaveFailureDiagnosticLogInterval;
                                    if (shouldLogFailure)
                                    {
                                        lastSaveFailureDiagnosticLogUtc = now;
                                    }
                                }
                                if (shouldLogFailure)
                                {
                                    LogDiagnosticState("throttled-save-failed", warning: true);
                                }

                                Logger.Warn("Database is locked, could not persist throttled job update.");
                            }

                            // Called on every line, but it writes at most one entry per five
                            // minutes.
                            TryLogPeriodicDiagnosticState("stdout-heartbeat");
                        }
                        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 5) // SQLITE_BUSY
                        {
                            Logger.Warn("Database is locked, could not log \"" + e.Data + "\"");
                        }
                        catch (Exception ex)
                        {
                            LogDiagnosticState("stdout-callback-exception", warning: true, ex);
                            Logger.Error(ex, "Unhandled exception while processing stdout line: " + e.Data);
                        }
                    };
                    p.OutputDataReceived += outputHandler;

                    // Runs once per stderr line. The line reaches the logger even after exit, but
                    // is counted and written to the project log only while output is still
                    // accepted.
                    System.Diagnostics.DataReceivedEventHandler errorHandler = (sender, e) =>
                    {
                        if (string.IsNullOrWhiteSpace(e.Data))
                        {
                            return;
                        }

                        try
                        {
                            Logger.Error(e.Data);
                            lock (projectUpdateLock)
                            {
                                if (!acceptProcessOutput)
                                {
                                    return;
                                }
                                stderrLineCount++;
                                ProjectJobLogHelper.AppendLine(projectLogPath, e.Data);
                                sawStdErr = true;
                            }

                            TryLogPeriodicDiagnosticState("stderr-heartbeat");
                        }
                        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 5) // SQLITE_BUSY
                        {
                            Logger.Warn("Database is locked, could not log stderr \"" + e.Data + "\"");
                        }
                        catch (Exception ex)
                        {
                            LogDiagnosticState("stderr-callback-exception", warning: true, ex);
                            Logger.Error(ex, "Unhandled exception while processing stderr line: " + e.Data);
                        }
                    };
                    p.ErrorDataReceived += errorHandler;

                    try
                    {
                        // Checked before Start so a missing module ends in the catch below with a
                        // clear message, which sets the project to error.
                        if (!Directory.Exists(start.WorkingDirectory))
                        {
                            throw new DirectoryNotFoundException($"Job module directory not found: {start.WorkingDirectory}");
                        }

                        p.StartInfo = start;
                        Logger.Info("Starting Job: " + start.WorkingDirectory + "> " + start.FileName + "  " + start.Arguments);
                        p.Start();
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();
                        // Blocks until the process exits. With asynchronous reading it also waits
                        // for the redirected streams to reach their end.
                        p.WaitForExit();
                        lock (projectUpdateLock)
                        {
                            // Stopping output handling before the final save means no callback can
                            // change progress after it.
                            acceptProcessOutput = false;
                        }
                        // These calls can throw when reading was not started or is already
                        // finished, and the handlers are detached either way.
                        try { p.CancelOutputRead(); } catch { }
                        try { p.CancelErrorRead(); } catch { }
                        p.OutputDataReceived -= outputHandler;
                        p.ErrorDataReceived -= errorHandler;
                        // Forced, so a progress change held back by the throttle is written before
                        // the final state is set.
                        if (!TryPersistProjectUpdate(true))
                        {
                            LogDiagnosticState("final-save-failed", warning: true);
                            Logger.Warn("Could not persist final throttled job update due to database lock.");
                        }

                        if (p.ExitCode != 0)
                        {
                            // A killed process counts as cancellation: exit code -1 on Windows, 137
                            // (SIGKILL) on Linux. This path writes no final state. Every other
                            // non-zero code marks the project as error.
                            if (p.ExitCode == -1 || p.ExitCode == 137)
                            {
                                LogDiagnosticState("cancelled");
                                Logger.Info("Cancelled Job: " + start.WorkingDirectory + "> " + start.FileName + " " + start.Arguments);
                            }
                            else
                            {
                                LogDiagnosticState("process-exit-error", warning: true);
                                Logger.Error("Error running Job: " + start.WorkingDirectory + "> " + start.FileName + " " + start.Arguments);

                                try
                                {
                                    // The project log would otherwise hold nothing that explains
                                    // the failure, so the exit code is written there.
                                    if (!sawStdErr)
                                    {
                                        ProjectJobLogHelper.AppendLine(projectLogPath, $"Job failed with exit code {p.ExitCode}. No stderr output captured.");
                                    }
                                    project.State = "error";
                                    project.Progress = 100f;
                                    project.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(
                                        dbContext,
                                        project.Id,
                                        project.Owner?.Id);
                                    if (SaveChangesWithRetry(dbContext))
                                    {
                                        if (project.Owner != null)
                                        {
                                            ProjectListNotifier.NotifyUpdated(project.Owner.Id, project);
                                        }
                                    }
                                    else
                                    {
                                        Logger.Error("Could not persist error state due to database lock.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Reached when setting or saving the error state above threw.
                                    // It records the exception in the project log and tries the
                                    // same error state once more.
                                    project.State = "error";
                                    project.Progress = 100f;
                                    ProjectJobLogHelper.AppendLine(projectLogPath, ex.ToString());
                                    project.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(
                                        dbContext,
                                        project.Id,
                                        project.Owner?.Id);
                                    Logger.Error(ex.ToString());
                                    if (SaveChangesWithRetry(dbContext))
                                    {
                                        if (project.Owner != null)
                                        {
                                            ProjectListNotifier.NotifyUpdated(project.Owner.Id, project);
                                        }
                                    }
                                    else
                                    {
                                        Logger.Error("Could not persist exception state due to database lock.");
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogDiagnosticState("process-exit-success");
                            Logger.Info("Finished Job: " + start.WorkingDirectory + "> " + start.FileName + "  " + start.Arguments);

                            // A base ROI run returns the project to "ready" so it can be queued
                            // again. A normal run ends as "success".
                            project.State = pendingBaseRoiRun ? "ready" : "success";
                            project.Progress = 100f;
                            // A finished normal run gets a date from ForFinishedInStartOrder based
                            // on the change date captured before the run. A base ROI run gets the
                            // same kind of update as other state changes.
                            project.ChangeDateTime = pendingBaseRoiRun
                                ? ProjectChangeDateHelper.ForNonProgressUpdate(
                                    dbContext,
                                    project.Id,
                                    project.Owner?.Id)
                                : ProjectChangeDateHelper.ForFinishedInStartOrder(
                                    project.Id,
                                    originalChangeDateTime);
                            if (SaveChangesWithRetry(dbContext))
                            {
                                if (project.Owner != null)
                                {
                                    ProjectListNotifier.NotifyUpdated(project.Owner.Id, project);
                                }
                            }
                            else
                            {
                                Logger.Error("Could not persist success state due to database lock.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures from the directory check, Start and WaitForExit, and
                        // also exceptions thrown while storing a success or cancellation outcome.
                        // All of them end as "error".
                        LogDiagnosticState("process-start-failed", warning: true, ex);
                        Logger.Error(ex, "Failed to start or run Job: " + start.WorkingDirectory + "> " + start.FileName + " " + start.Arguments);
                        try
                        {
                            lock (projectUpdateLock)
                            {
                                // Stops any callbacks that are still running from changing the
                                // project while the error state is stored.
                                acceptProcessOutput = false;
                            }
                            ProjectJobLogHelper.AppendLine(projectLogPath, "Job failed to start: " + ex.Message);
                            project.State = "error";
                            project.Progress = 100f;
                            project.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(
                                dbContext,
                                project.Id,
                                project.Owner?.Id);
                            if (SaveChangesWithRetry(dbContext))
                            {
                                if (project.Owner != null)
                                {
                                    ProjectListNotifier.NotifyUpdated(project.Owner.Id, project);
                                }
                            }
                            else
                            {
                                Logger.Error("Could not persist job start failure state due to database lock.");
                            }
                        }
                        catch (Exception persistException)
                        {
                            Logger.Error(persistException, "Could not persist job start failure state.");
                        }
                    }
                }
            }
            }
        }
    }
}
