/*
 * Keeps a JSON list of AI training jobs in a scheduler file under the temp path, and lets callers
 * register jobs, mark them failed and read the jobs that are still active. Every read-modify-write
 * of that file happens under one static lock. Reads retry briefly on parse or IO errors. Writes go
 * through a temporary file that then replaces the real one. GetSchedulerState first brings
 * unfinished entries up to date from each project's own training status, and only then filters
 * them, so the list it returns reflects runs that have since ended or been interrupted.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Options;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;

namespace ZalreBex.Services
{
    public class AITrainingSchedulerService : IAITrainingSchedulerService
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every instance of the service shares it and file access is serialized across
        /// the whole process, not per instance.
        /// </summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// Writes are UTF-8 without a byte order mark.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private readonly AppSettings _appSettings;

        public AITrainingSchedulerService(IOptions<AppSettings> configuration)
        {
            _appSettings = configuration.Value;
        }

        /// <summary>
        /// Recomputed from TempPath on each use. WriteState creates the custom_models directory if
        /// it is missing.
        /// </summary>
        private string SchedulerPath => Path.Combine(_appSettings.TempPath, "custom_models", "training_scheduler.json");

        /// <summary>
        /// Returns the job id the caller should track. That is the given id, or the id of an
        /// already active job for the same project. A blank jobId or a null cfg returns jobId
        /// unchanged and leaves the file untouched.
        /// </summary>
        public string RegisterJob(string jobId, AITrainPayload cfg, User user, Project project)
        {
            if (string.IsNullOrWhiteSpace(jobId) || cfg == null) return jobId;

            lock (FileLock)
            {
                var state = ReadState();
                // On an unreadable file nothing is written, so a corrupt or half-written file is
                // not replaced by a list holding only this job.
                if (state == null)
                {
                    Logger.Error("Could not register training job {jobId}: scheduler file unreadable", jobId);
                    return jobId;
                }

                var items = state["items"] as JArray ?? new JArray();

                // A project can have only one active job. For example, if project P has job A
                // queued, registering B for P returns A and B is not recorded. The match ignores
                // case. A matching entry with no jobId does not block registration.
                if (!string.IsNullOrWhiteSpace(cfg.ProjectId))
                {
                    var duplicate = items.OfType<JObject>().FirstOrDefault(item =>
                    {
                        var status = item["status"]?.ToString();
                        return string.Equals(item["projectId"]?.ToString(), cfg.ProjectId, StringComparison.OrdinalIgnoreCase) &&
                               (status == "preparing_dataset" || status == "queued" || status == "training");
                    });
                    if (duplicate != null)
                    {
                        var duplicateId = duplicate["jobId"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(duplicateId)) return duplicateId;
                    }
                }

                // Drops any earlier entry with the same jobId, ignoring case, so registering the
                // same id again replaces that entry instead of duplicating it.
                items = new JArray(items.Where(item => !string.Equals(item?["jobId"]?.ToString(), jobId, StringComparison.OrdinalIgnoreCase)));
                // Parameters that are not already a JObject are converted, and null becomes an
                // empty object. A missing metaData or advancedSettings becomes empty, so the
                // lookups below give empty strings or a null maxEpochs instead of throwing.
                var parameters = cfg.Parameters as JObject ?? JObject.FromObject(cfg.Parameters ?? new { });
                var metaData = parameters["metaData"] as JObject ?? new JObject();
                var advancedSettings = parameters["advancedSettings"] as JObject ?? new JObject();

                // Timestamps use local time in round-trip "o" format. ParseSchedulerTime and the
                // queuedAt ordering in GetSchedulerState read them back.
                var newItem = new JObject
                {
                    ["jobId"] = jobId,
                    ["projectId"] = cfg.ProjectId,
                    ["projectReadableId"] = project?.ReadableId,
                    ["projectName"] = project?.Name ?? "",
                    ["projectType"] = project?.Type ?? "",
                    ["userName"] = user?.FullName ?? user?.Email ?? "",
                    ["modelName"] = metaData["modelName"]?.ToString() ?? "",
                    ["modelType"] = parameters["modelType"]?.ToString() ?? "",
                    ["maxEpochs"] = advancedSettings["epochs"],
                    ["status"] = "preparing_dataset",
                    ["queuedAt"] = DateTime.Now.ToString("o"),
                    ["currentEpoch"] = 0,
                    ["elapsedSeconds"] = 0,
                    ["etaSeconds"] = null,
                    ["epochsProgress"] = "",
                    ["scheduledForTraining"] = false,
                    ["queuePosition"] = null,
                    ["lastUpdatedAt"] = DateTime.Now.ToString("o")
                };

                items.Add(newItem);
                state["items"] = items;
                WriteState(state);
                return jobId;
            }
        }

        /// <summary>
        /// Does nothing for a blank id, an unreadable file or an id with no entry. Otherwise it
        /// sets the entry to failed and releases the active slot if this job held it.
        /// </summary>
        public void MarkJobFailed(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId)) return;

            lock (FileLock)
            {
                var state = ReadState();
                if (state == null) return;

                var item = FindItem(state, jobId);
                if (item == null) return;
                item["status"] = "failed";
                item["finishedAt"] = DateTime.Now.ToString("o");
                if (string.Equals(state["activeTrainingJobId"]?.ToString(), jobId, StringComparison.OrdinalIgnoreCase))
                {
                    state["activeTrainingJobId"] = null;
                }

                WriteState(state);
            }
        }

        /// <summary>
        /// Returns an anonymous object with activeJobId and items. An unreadable file gives a null
        /// id and an empty array instead of an error.
        /// </summary>
        public object GetSchedulerState()
        {
            lock (FileLock)
            {
                var state = ReadState();
                if (state == null)
                {
                    return new { activeJobId = (string)null, items = new object[0] };
                }

                // Comparing the serialized text before and after the repair means the file is
                // rewritten only when some entry actually changed.
                var beforeRepair = state.ToString(Formatting.None);
                MarkFinishedJobsFromProjectStatus(state);
                var afterRepair = state.ToString(Formatting.None);
                if (beforeRepair != afterRepair) WriteState(state);

                // Only jobs in the three active states are returned, sorted by their queuedAt
                // text. Entries with no queuedAt sort first.
                var items = (state["items"] as JArray ?? new JArray())
                    .Where(item =>
                    {
                        var status = item?["status"]?.ToString();
                        return status == "preparing_dataset" || status == "queued" || status == "training";
                    })
                    .OrderBy(item => item?["queuedAt"]?.ToString())
                    .Select(item => (object)item)
                    .ToList();

                // The active id is reported only when that job is among the returned items. For
                // example, if it has just been marked completed, null is returned, although the
                // file keeps its value.
                var activeId = state["activeTrainingJobId"]?.ToString();
                if (!string.IsNullOrEmpty(activeId) && !items.Any(item => string.Equals(((JObject)item)?["jobId"]?.ToString(), activeId, StringComparison.OrdinalIgnoreCase)))
                {
                    activeId = null;
                }

                return new { activeJobId = activeId, items = items };
            }
        }

        /// <summary>
        /// Changes state in place and writes nothing. GetSchedulerState decides whether to save.
        /// </summary>
        private void MarkFinishedJobsFromProjectStatus(JObject state)
        {
            var items = state["items"] as JArray;
            if (items == null || items.Count == 0) return;

            foreach (var item in items.OfType<JObject>())
            {
                var status = item["status"]?.ToString();
                if (status == "completed" || status == "failed") continue;

                var projectIdText = item["projectId"]?.ToString();
                // Entries whose projectId is not a GUID cannot be matched to a project folder and
                // are left as they are.
                if (!Guid.TryParse(projectIdText, out var projectId)) continue;

                var projectStatus = ReadProjectTrainingStatus(projectId);
                if (projectStatus == null) continue;

                var queuedAt = ParseSchedulerTime(item["queuedAt"]?.ToString());
                // A status that started more than 2 seconds before this job was queued belongs to
                // an earlier run. For example, with queuedAt 10:00:05, a start at 10:00:04 is
                // used, but a start at 10:00:02 is before 10:00:03 and is skipped.
                if (queuedAt.HasValue && projectStatus.Value.StartedAt.HasValue &&
                    projectStatus.Value.StartedAt.Value < queuedAt.Value.AddSeconds(-2))
                {
                    continue;
                }

                // Interrupted applies only while the run is unfinished, and is marked once. This
                // status is not in the skip list above, so a later pass can still turn the entry
                // into completed or failed.
                if (projectStatus.Value.Interrupted && !projectStatus.Value.Finished && status != "interrupted")
                {
                    item["status"] = "interrupted";
                    item["finishedAt"] = DateTime.Now.ToString("o");
                    item["lastUpdatedAt"] = DateTime.Now.ToString("o");
                    if (string.Equals(state["activeTrainingJobId"]?.ToString(), item["jobId"]?.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        state["activeTrainingJobId"] = null;
                        state["activeTakenAt"] = null;
                    }
                    continue;
                }

                // A finished run becomes completed or failed, including entries marked interrupted
                // earlier. The active slot and activeTakenAt are cleared if this job held it.
                if (!projectStatus.Value.Finished) continue;

                item["status"] = projectStatus.Value.Successful ? "completed" : "failed";
                item["finishedAt"] = DateTime.Now.ToString("o");
                if (string.Equals(state["activeTrainingJobId"]?.ToString(), item["jobId"]?.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    state["activeTrainingJobId"] = null;
                    state["activeTakenAt"] = null;
                }
            }
        }

        /// <summary>
        /// Returns null when the project folder is missing, when ProjectService returns no status,
        /// or when anything throws. Finished and successful are true only when those fields are
        /// true. Discontinued uses its own field when present, otherwise a phase of "discontinued".
        /// An unparseable startedAt stays null, so the caller's age check is skipped.
        /// </summary>
        private (bool Finished, bool Successful, bool Interrupted, DateTime? StartedAt)? ReadProjectTrainingStatus(Guid projectId)
        {
            try
            {
                var projectFilesDir = Path.Combine(_appSettings.TempPath, "projects", projectId.ToString());
                if (!Directory.Exists(projectFilesDir)) return null;

                var status = ProjectService.ReadPreferredTrainingStatus(projectFilesDir);
                if (status == null) return null;

                var finished = status["trainingFinished"]?.Value<bool>() == true;
                var successful = status["trainingSuccessful"]?.Value<bool>() == true;
                var discontinued = status["discontinued"]?.Value<bool>() ??
                                   string.Equals(status["phase"]?.ToString(), "discontinued", StringComparison.OrdinalIgnoreCase);
                DateTime? startedAt = null;
                if (DateTime.TryParse(status["startedAt"]?.ToString(), out var parsedStartedAt))
                {
                    startedAt = parsedStartedAt;
                }
                return (finished, successful, discontinued, startedAt);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// RoundtripKind keeps the kind and offset written by "o". UTC values become local so they
        /// compare correctly with the local start time. Blank or unparseable text gives null.
        /// </summary>
        private static DateTime? ParseSchedulerTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                return parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed;
            }
            return null;
        }

        /// <summary>
        /// A missing file gives a fresh default state, so the first registration creates the file.
        /// Empty text gives null. Parse and IO errors are retried up to 3 times, 30 ms apart, and
        /// then give null. Any other exception is logged and gives null.
        /// </summary>
        private JObject ReadState()
        {
            var path = SchedulerPath;
            if (!File.Exists(path))
            {
                return DefaultState();
            }

            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    var text = File.ReadAllText(path, Encoding.UTF8);
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return null;
                    }

                    // DateParseHandling.None keeps timestamps as strings, so ToString returns
                    // exactly the text that was written.
                    using (var reader = new JsonTextReader(new StringReader(text))
                    {
                        DateParseHandling = DateParseHandling.None
                    })
                    {
                        var state = JObject.Load(reader);
                        // A missing or non-array items value is replaced, so callers can cast
                        // items to JArray.
                        if (state["items"] == null || state["items"].Type != JTokenType.Array)
                        {
                            state["items"] = new JArray();
                        }
                        return state;
                    }
                }
                catch (JsonReaderException)
                {
                    if (attempt == 3) break;
                    // Retry briefly in case another writer is replacing the file.
                    System.Threading.Thread.Sleep(30);
                }
                catch (IOException)
                {
                    if (attempt == 3) break;
                    System.Threading.Thread.Sleep(30);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to read training scheduler state");
                    return null;
                }
            }

            // Callers skip writing on null, so a half-written file is never overwritten.
            return null;
        }

        /// <summary>
        /// Writes to a .tmp file first, then replaces or moves it over the real file, so a reader
        /// sees either the old or the new complete content. A null state writes the default state.
        /// </summary>
        private void WriteState(JObject state)
        {
            var path = SchedulerPath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var tmp = path + ".tmp";
            var json = (state ?? DefaultState()).ToString(Formatting.Indented);
            File.WriteAllText(tmp, json, Utf8NoBom);
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }

        private static JObject DefaultState()
        {
            return new JObject
            {
                ["activeTrainingJobId"] = null,
                ["items"] = new JArray()
            };
        }

        /// <summary>
        /// Returns the first entry whose jobId matches, ignoring case, or null when there is none
        /// or items is not an array.
        /// </summary>
        private static JToken FindItem(JObject state, string jobId)
        {
            var items = state["items"] as JArray;
            if (items == null) return null;
            return items.FirstOrDefault(item => string.Equals(item?["jobId"]?.ToString(), jobId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
