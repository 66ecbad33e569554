/*
 * Works out which training_status.json under a project folder best describes its current training
 * run, and reads such files, writes them and adjusts their status JSON.
 * TryGetPreferredTrainingStatus scans the folder tree, reads each file through a retrying reader,
 * drops files that name another project and ranks the rest by write time.
 * IsStaleUnfinishedTrainingStatus decides whether an unfinished status is still alive, using its
 * heartbeat and the dataset folder write times. OverlayLiveDatasetActivity uses those same folder
 * times to mark a run as creating its dataset. GetCachedLiveTrainer keeps the Python trainer's
 * liveness answer for two seconds in lock-guarded shared fields. Small merge-plan classes and a
 * per-owner readable id counter complete the file.
 */
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace ZalreBex.Services
{
    public partial class ProjectService : IProjectService
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Case-insensitive set of file extensions, so ".PNG" and ".png" both match.
        /// </summary>
        private static readonly HashSet<string> DatasetImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif", ".webp", ".npy"
        };

        private static readonly string[] ProjectFolderDirsToCopy = { "Annotations" };

        private static readonly TimeSpan TrainingHeartbeatStaleAfter = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan TrainingStartGrace = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Guards LiveTrainerCache, LiveTrainerPythonReachable and LiveTrainerCacheAtUtc so that
        /// the three are always read and written together.
        /// </summary>
        private static readonly object LiveTrainerCacheLock = new object();
        /// <summary>
        /// Starting at MinValue makes the first GetCachedLiveTrainer call always miss the
        /// two-second cache.
        /// </summary>
        private static DateTime LiveTrainerCacheAtUtc = DateTime.MinValue;
        /// <summary>
        /// Relative paths with '/' separators, converted per platform when used. Only each folder's
        /// own last write time is read, and that time changes when entries are added or removed
        /// directly inside it.
        /// </summary>
        private static readonly string[] DatasetActivityFolders =
        {
            "dataset/train/images",
            "dataset/valid/images",
            "dataset/train",
            "dataset/valid",
            "dataset/train2017",
            "dataset/val2017"
        };
        /// <summary>
        /// A single two-minute window does two jobs: it decides whether dataset folders count as
        /// active, and it gives an unfinished status a grace period before it can be judged stale.
        /// </summary>
        private static readonly TimeSpan DatasetActivityFreshAfter = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Returns false only when the path is missing, the tree cannot be enumerated or no
        /// readable status file belongs to the project. Whenever at least one file qualifies, the
        /// method returns true.
        /// </summary>
        internal static bool TryGetPreferredTrainingStatus(string projectPath, out JObject status, out string statusPath)
        {
            status = null;
            statusPath = null;
            if (string.IsNullOrEmpty(projectPath) || !Directory.Exists(projectPath))
            {
                return false;
            }

            // A root-level file that is unfinished is taken at once without the staleness check,
            // so a live root status skips the full recursive scan.
            var root = Path.Combine(projectPath, "training_status.json");
            if (File.Exists(root))
            {
                var rootStatus = TryReadTrainingStatusFileWithRetry(root);
                if (rootStatus != null && TrainingStatusBelongsToProject(rootStatus, projectPath)
                    && !((bool?)rootStatus["trainingFinished"] == true))
                {
                    status = rootStatus;
                    statusPath = root;
                    return true;
                }
            }

            string[] files;
            try
            {
                // The recursive search also finds the root file again, so a finished root status
                // can still be chosen by the ranking below.
                files = Directory.GetFiles(projectPath, "training_status.json", SearchOption.AllDirectories);
            }
            catch
            {
                return false;
            }

            // Each candidate is read with retries and checked for project ownership, then sorted
            // newest write first so every FirstOrDefault below picks the most recent match.
            var successful = files
                .Select(path => new
                {
                    Path = path,
                    WriteTimeUtc = File.GetLastWriteTimeUtc(path),
                    Status = TryReadTrainingStatusFileWithRetry(path)
                })
                .Where(entry => entry.Status != null)
                .Where(entry => TrainingStatusBelongsToProject(entry.Status, projectPath))
                .OrderByDescending(entry => entry.WriteTimeUtc)
                .ToList();

            if (successful.Count == 0)
            {
                return false;
            }

            // Prefer an active session (runs / job subfolders, etc.).
            var activeEntry = successful.FirstOrDefault(entry =>
                (bool?)entry.Status["trainingFinished"] != true
                && !IsStaleUnfinishedTrainingStatus(entry.Status, entry.WriteTimeUtc, projectPath));
            if (activeEntry != null)
            {
                status = activeEntry.Status;
                statusPath = activeEntry.Path;
                return true;
            }

            // Fall back to the most recent finished row from disk so the UI can still show it.
            var finishedEntry = successful.FirstOrDefault(entry =>
                (bool?)entry.Status["trainingFinished"] == true);
            if (finishedEntry != null)
            {
                status = finishedEntry.Status;
                statusPath = finishedEntry.Path;
                return true;
            }

            // Every remaining file is unfinished but stale. The newest one is still returned
            // rather than reporting that nothing was found.
            status = successful[0].Status;
            statusPath = successful[0].Path;
            return true;
        }

        /// <summary>
        /// Returns whether the Python service answered, plus its liveness JSON. The result is
        /// cached for two seconds. The lock is released before the await, so concurrent callers may
        /// both query the service.
        /// </summary>
        private async Task<(bool, JObject)> GetCachedLiveTrainer(Guid projectId)
        {
            lock (LiveTrainerCacheLock)
            {
                if (DateTime.UtcNow - LiveTrainerCacheAtUtc < TimeSpan.FromSeconds(2) && LiveTrainerCache != null)
                {
                    return (LiveTrainerPythonReachable, LiveTrainerCache);
                }
            }

            try
            {
                var fresh = await _pythonService.GetAiTrainingAlive();
                lock (LiveTrainerCacheLock)
                {
                    // A null reply is stored as {"active": false} so callers always receive an
                    // object.
                    LiveTrainerCache = fresh ?? new JObject { ["active"] = false };
                    LiveTrainerPythonReachable = true;
                    LiveTrainerCacheAtUtc = DateTime.UtcNow;
                    return (true, LiveTrainerCache);
                }
            }
            catch (TaskCanceledException)
            {
                // A cancelled call, such as a timeout, is treated as a busy trainer. The method
                // reports an active session for the requesting projectId and marks Python as
                // reachable.
                var cached = new JObject
                {
                    ["active"] = true,
                    ["projectId"] = projectId.ToString()
                };
                lock (LiveTrainerCacheLock)
                {
                    LiveTrainerCache = cached;
                    LiveTrainerPythonReachable = true;
                    LiveTrainerCacheAtUtc = DateTime.UtcNow;
                }
                return (true, cached);
            }
            catch
            {
                // Any other failure caches an inactive trainer and marks Python as unreachable,
                // and both values are kept for the two-second window.
                lock (LiveTrainerCacheLock)
                {
                    LiveTrainerCache = new JObject { ["active"] = false };
                    LiveTrainerPythonReachable = false;
                    LiveTrainerCacheAtUtc = DateTime.UtcNow;
                    return (false, LiveTrainerCache);
                }
            }
        }

        /// <summary>
        /// Returns null for a missing, null or unparseable token, so callers can fall back with ??.
        /// </summary>
        private static DateTime? TryParseStatusDateUtc(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // This branch is reached only for tokens that were loaded as dates.
            // TryReadTrainingStatusFile disables date parsing, so its values normally arrive as
            // strings and use the string path.
            if (token.Type == JTokenType.Date)
            {
                return ((DateTime)token).ToUniversalTime();
            }

            if (DateTime.TryParse(token.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                // A timestamp without an offset, such as "2020-01-01T10:00:00", is read as server
                // local time before conversion to UTC. Strings with "Z" or an offset keep their
                // stated zone.
                return (parsed.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(parsed, DateTimeKind.Local).ToUniversalTime()
                    : parsed.ToUniversalTime());
            }

            return null;
        }

        /// <summary>
        /// Writes the JSON to a sibling ".tmp" file first and then swaps it into place, so readers
        /// see either the old content or the new content, never half a file. Every error is
        /// swallowed and the method returns normally.
        /// </summary>
        private static void PersistTrainingStatus(string statusPath, JObject status)
        {
            if (string.IsNullOrEmpty(statusPath) || status == null)
            {
                return;
            }

            try
            {
                var dir = Path.GetDirectoryName(statusPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var tmp = statusPath + ".tmp";
                File.WriteAllText(tmp, status.ToString(Formatting.None), new UTF8Encoding(false));
                if (File.Exists(statusPath))
                {
                    // File.Replace needs the destination to exist, so a first-time write uses
                    // File.Move instead.
                    File.Replace(tmp, statusPath, null);
                }
                else
                {
                    File.Move(tmp, statusPath);
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// A status file that names a different project's id does not belong to this project.
        /// </summary>
        private static bool TrainingStatusBelongsToProject(JObject status, string projectPath)
        {
            // Filtering is lenient: the file counts as foreign only when its projectId and the
            // folder name both parse as GUIDs and those GUIDs differ.
            var projectId = status?["projectId"]?.ToString();
            if (string.IsNullOrWhiteSpace(projectId))
            {
                return true;
            }

            if (!Guid.TryParse(projectId, out var statusProjectId))
            {
                return true;
            }

            // Trailing separators are trimmed first, because Path.GetFileName of "…/abc/" would
            // return an empty string instead of "abc".
            var folderName = Path.GetFileName((projectPath ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (!Guid.TryParse(folderName, out var actualProjectId))
            {
                return true;
            }

            return statusProjectId == actualProjectId;
        }

        /// <summary>Newest write time among the project's dataset folders.</summary>
        private static DateTime? GetLatestDatasetFolderActivityUtc(string projectPath)
        {
            if (string.IsNullOrEmpty(projectPath) || !Directory.Exists(projectPath))
            {
                return null;
            }

            DateTime? latest = null;
            foreach (var relative in DatasetActivityFolders)
            {
                var dir = Path.Combine(projectPath, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                try
                {
                    // A folder whose time cannot be read is skipped, and the newest of the
                    // remaining folders wins.
                    var folderTime = Directory.GetLastWriteTimeUtc(dir);
                    if (!latest.HasValue || folderTime > latest.Value)
                    {
                        latest = folderTime;
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return latest;
        }

        private static bool IsDatasetFolderRecentlyActive(string projectPath)
        {
            var latest = GetLatestDatasetFolderActivityUtc(projectPath);
            // True when the newest folder write is at most two minutes old. For example, a write
            // 90 seconds ago gives true, and a write 3 minutes ago gives false.
            return latest.HasValue && (DateTime.UtcNow - latest.Value) <= DatasetActivityFreshAfter;
        }

        /// <summary>
        /// Mutates status in place. Finished or aborted runs are left untouched. For every other
        /// run, dataset.folderActive is set, and a run with no epoch progress and a phase other
        /// than queued or training is relabelled as creating its dataset.
        /// </summary>
        private static void OverlayLiveDatasetActivity(JObject status, string projectPath)
        {
            if (status == null)
            {
                return;
            }

            if ((bool?)status["trainingFinished"] == true)
            {
                return;
            }

            if ((bool?)status["aborted"] == true)
            {
                return;
            }

            if (string.Equals(status["phase"]?.ToString(), "aborted", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var folderActive = IsDatasetFolderRecentlyActive(projectPath);
            // Creates an empty "dataset" object when one is missing or is not an object, so the
            // flags below always have an object to land on.
            var dataset = status["dataset"] as JObject ?? (status["dataset"] = new JObject()) as JObject;
            dataset["folderActive"] = folderActive;

            if (!folderActive)
            {
                return;
            }

            var phase = status["phase"]?.ToString() ?? "";
            var training = status["training"] as JObject;
            var validation = status["validation"] as JObject;
            var hasEpochProgress = !string.IsNullOrWhiteSpace(training?["epochs"]?.ToString())
                || !string.IsNullOrWhiteSpace(validation?["epochs"]?.ToString());

            // Epoch progress, a queued job or running training take precedence over dataset folder activity.
            if (hasEpochProgress
                || string.Equals(phase, "queued", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "training", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            dataset["creating"] = true;
            status["discontinued"] = false;
            status["phase"] = "creating_dataset";
        }

        /// <summary>
        /// A null status counts as stale. Epoch progress, finalizing or discontinued statuses never
        /// count as stale.
        /// </summary>
        private static bool IsStaleUnfinishedTrainingStatus(
            JObject status,
            DateTime writeTimeUtc,
            string projectPath = null)
        {
            if (status == null)
            {
                return true;
            }

            var training = status["training"] as JObject;
            var validation = status["validation"] as JObject;
            var hasEpochProgress = !string.IsNullOrWhiteSpace(training?["epochs"]?.ToString())
                || !string.IsNullOrWhiteSpace(validation?["epochs"]?.ToString());
            if (hasEpochProgress)
            {
                return false;
            }

            if ((bool?)status["finalizing"] == true)
            {
                return false;
            }

            if ((bool?)status["discontinued"] == true)
            {
                return false;
            }

            // Freshness uses the latest of three times: the file write time, the heartbeatAt field
            // and the dataset folder activity.
            var heartbeatUtc = TryParseStatusDateUtc(status["heartbeatAt"]);
            var lastWriteUtc = writeTimeUtc.ToUniversalTime();
            if (heartbeatUtc.HasValue && heartbeatUtc.Value > lastWriteUtc)
            {
                lastWriteUtc = heartbeatUtc.Value;
            }

            var datasetActivityUtc = GetLatestDatasetFolderActivityUtc(projectPath);
            if (datasetActivityUtc.HasValue && datasetActivityUtc.Value > lastWriteUtc)
            {
                lastWriteUtc = datasetActivityUtc.Value;
            }
            var age = DateTime.UtcNow - lastWriteUtc;

            // Recent status, heartbeat or dataset folder writes mean the run is still alive.
            if (age <= DatasetActivityFreshAfter)
            {
                return false;
            }

            // Once an unfinished status is more than two minutes old, it still counts as alive if
            // it is creating a dataset, is in an early phase or has partial progress. Progress is
            // taken from the dataset object first and from the top level second.
            var isCreating = (bool?)(status["dataset"] as JObject)?["creating"] == true;
            var phase = status["phase"]?.ToString() ?? "";
            var progress = (status["dataset"] as JObject)?["overallProgress"]?.Value<double?>()
                ?? status["overallProgress"]?.Value<double?>()
                ?? 0;
            var preDrawingPhases = new[]
            {
                "creating_dataset",
                "queued",
                "starting_training",
                "training"
            };

            if (isCreating
                || Array.Exists(preDrawingPhases, p => string.Equals(p, phase, StringComparison.OrdinalIgnoreCase))
                || (progress > 0 && progress < 100))
            {
                return false;
            }

            // When startedAt is missing, the freshest activity time stands in for it. Example:
            // with no startedAt, a last activity 10 minutes ago, phase "" and progress 100, the
            // age is over 5 minutes, so the result is stale. With the same status but a last
            // activity 3 minutes ago, it is not stale.
            var createdAt = TryParseStatusDateUtc(status["startedAt"]) ?? lastWriteUtc;
            return DateTime.UtcNow - createdAt > TimeSpan.FromMinutes(5);
        }

        /// <summary>
        /// Reads training_status.json, retrying briefly while the file may still be being written.
        /// </summary>
        private static JObject TryReadTrainingStatusFileWithRetry(string statusPath)
        {
            // Makes up to three attempts with two 30 ms sleeps between them. The calling thread is
            // blocked for about 60 ms at most before the method gives up and returns null.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var status = TryReadTrainingStatusFile(statusPath);
                if (status != null)
                {
                    return status;
                }

                if (attempt < 2)
                {
                    System.Threading.Thread.Sleep(30);
                }
            }

            return null;
        }

        private static JObject TryReadTrainingStatusFile(string statusPath)
        {
            try
            {
                // FileShare.ReadWrite lets the file be opened while a writer still holds it. The
                // reader disables date parsing so that timestamps stay as raw strings.
                using (var stream = new FileStream(
                    statusPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite))
                using (var textReader = new StreamReader(stream, Encoding.UTF8, true))
                using (var jsonReader = new JsonTextReader(textReader)
                {
                    DateParseHandling = DateParseHandling.None
                })
                {
                    return JObject.Load(jsonReader);
                }
            }
            catch (JsonReaderException)
            {
                // Malformed or half-written JSON returns null, which lets the retry loop try
                // again. Missing files and locked files also return null, because
                // FileNotFoundException derives from IOException.
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// Records one project that contains a merged image, along with that project's file entry,
        /// annotation path and annotation count.
        /// </summary>
        private class MergeFileSource
        {
            public Project Project { get; set; }
            public ProjectModel.File FileData { get; set; }
            public string AnnotationPath { get; set; }
            public int? AnnotationCount { get; set; }
        }

        /// <summary>
        /// Groups every source project of one image. Excluded is true only when every source marks
        /// the scene as excluded, and it is also true when there are no sources at all.
        /// </summary>
        private class MergeFile
        {
            public ImageFile File { get; set; }
            public List<MergeFileSource> Sources { get; } = new List<MergeFileSource>();
            public bool Excluded => Sources.All(source => source.FileData?.ExcludeScene == true);
            public MergeFileSource DefaultSource()
            {
                // Picks the source with the most annotations, and an unknown count ranks as -1.
                // Example: counts null, 3 and 5 give the source with 5. First throws when Sources
                // is empty.
                return Sources.OrderByDescending(source => source.AnnotationCount ?? -1).First();
            }
        }

        /// <summary>
        /// Holds the inputs of a merge: the first project, the new name, the template project and
        /// its model, and the files to combine.
        /// </summary>
        private class MergePlan
        {
            public Project FirstProject { get; set; }
            public string Name { get; set; }
            public Guid TemplateProjectId { get; set; }
            public ProjectModel Template { get; set; }
            public List<MergeFile> Files { get; set; }
        }

        /// <summary>
        /// Returns one more than the owner's highest ReadableId. An owner with no projects gets 0 +
        /// 1 = 1, because FirstOrDefault yields 0.
        /// </summary>
        public int NewReadableId(User user)
        {
            return _databaseContext.Projects
                .Where(c => c.Owner.Id == user.Id)
                .OrderByDescending(c => c.ReadableId)
                .Select(c => c.ReadableId)
                .FirstOrDefault() + 1;
        }
    }
}
