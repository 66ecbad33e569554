/*
 * Serves the authenticated AI training API: per-project training settings and preflight files kept
 * as JSON under the temp path, renames of model folders, starting and stopping training jobs, a
 * webhook that takes progress and final model data, and model lookups passed on to the AI service.
 * Most handlers first call UpdatePaths, which rereads appsettings.json so every path field follows
 * the current configuration. Training runs in a background task that prepares the dataset folders,
 * awaits the Python service, and then promotes the produced weights into numbered checkpoint files
 * under custom_models, one promotion at a time behind a static semaphore. Renames stage every JSON
 * edit first and then apply the edits and folder moves together under one static lock, undoing
 * both if any step throws. Progress and results reach clients through SignalR groups named by job
 * id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZalreBex.Helpers;
using ZalreBex.Models;
using ZalreBex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using static ZalreBex.Models.AITrainPayload;

namespace ZalreBex.Controllers
{
    /// <summary>
    /// Every endpoint needs an authenticated user except webhook and cuda_status, which carry
    /// AllowAnonymous.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")] 
    public class AIController : ControllerBase
    {
        #region Init
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every controller instance shares it; with a count of one, only one checkpoint
        /// promotion runs at a time in the process, so version lookups and file moves of two
        /// promotions never interleave.
        /// </summary>
        private static readonly SemaphoreSlim CheckpointPublication = new SemaphoreSlim(1);
        /// <summary>
        /// Static lock taken by both rename endpoints, so only one rename of model folders and
        /// their JSON files runs at a time in this process.
        /// </summary>
        private static readonly object TrainingModelRenameLock = new object();
        /// <summary>
        /// Places searched for weights and metrics/training_results.json inside a model folder; the
        /// empty entry stands for the model folder itself.
        /// </summary>
        private static readonly string[] TrainingModelSubfolders = { "", "od", "instance_seg", "class", "spectra-analysis", "spectra-predict" };
        /// <summary>
        /// Names of JavaScript Object prototype members; IsValidVerifiedModelName rejects a new
        /// verified folder name equal to one of them under ordinal comparison.
        /// </summary>
        private static readonly string[] ObjectPrototypePropertyNames =
        {
            "__proto__", "constructor", "toString", "toLocaleString", "valueOf",
            "hasOwnProperty", "isPrototypeOf", "propertyIsEnumerable",
            "__defineGetter__", "__defineSetter__", "__lookupGetter__", "__lookupSetter__"
        };
        private readonly IAIService _aiService;
        private readonly IPythonService _pythonService;
        private readonly IHubContext<JobProgressHub> _hubContext;
        /// <summary>
        /// Not readonly, because UpdatePaths replaces it with a fresh read of appsettings.json.
        /// </summary>
        private AppSettings _appSettings;
        private readonly DatabaseContext _databaseContext;
        private readonly IUserService _userService;
        private readonly IAITrainingSchedulerService _trainingScheduler;
        private string TEMP_PATH;
        private string CUSTOM_MODELS_PATH;
        /// <summary>
        /// Set only by RunBackgroundAITraining, for each run, to the project's dataset folder.
        /// </summary>
        private string DATASET_PATH;
        private string PROJECTS_PATH;

        /// <summary>
        /// Prefix of every custom model folder name; the model name shown for training is the
        /// folder name without it.
        /// </summary>
        private const string CustomModelPrefix = "Custom - ";

        private string GetTrainingSettingsPath(Guid projectId)
        {
            var projectDir = Path.Combine(PROJECTS_PATH, projectId.ToString());
            return Path.Combine(projectDir, "training_settings.json");
        }

        private string GetPreflightStatusPath(Guid projectId)
        {
            var projectDir = Path.Combine(PROJECTS_PATH, projectId.ToString());
            return Path.Combine(projectDir, "preflight_status.json");
        }

        private string GetPreflightCachePath(Guid projectId)
        {
            var projectDir = Path.Combine(PROJECTS_PATH, projectId.ToString());
            return Path.Combine(projectDir, "preflight_cache.json");
        }

        /// <summary>
        /// Shared by all projects: the timing file lives under custom_models, not inside a project
        /// folder.
        /// </summary>
        private string GetTrainingTimingPath()
        {
            return Path.Combine(CUSTOM_MODELS_PATH, "training_timing.json");
        }

        /// <summary>
        /// Gives unverified weights the first versioned name, 001.pt. Returns true at once if
        /// 001.pt is already there; otherwise it moves best_model.pt, or failing that the
        /// best-ranked .pt or .pth file. Returns false when the folder holds no weights at all.
        /// </summary>
        private bool PromoteUnverifiedWeightsToVersionedFile(string unverifiedModelsPath)
        {
            var targetPath = Path.Combine(unverifiedModelsPath, "001.pt");
            if (System.IO.File.Exists(targetPath))
            {
                return true;
            }

            var sourcePath = Path.Combine(unverifiedModelsPath, "best_model.pt");
            if (!System.IO.File.Exists(sourcePath))
            {
                // Ranking: a name containing "best" in any case scores 2, latest.pth scores 1, and
                // all others score 0; ties go to the newest write time. Example: epoch3.pt,
                // latest.pth and best_e5.pt yield best_e5.pt.
                sourcePath = Directory.GetFiles(unverifiedModelsPath)
                    .Where(f =>
                    {
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        return ext == ".pt" || ext == ".pth";
                    })
                    .OrderByDescending(f =>
                    {
                        var name = Path.GetFileName(f);
                        if (name.IndexOf("best", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
                        if (name.Equals("latest.pth", StringComparison.OrdinalIgnoreCase)) return 1;
                        return 0;
                    })
                    .ThenByDescending(System.IO.File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
            }

            if (string.IsNullOrEmpty(sourcePath) || !System.IO.File.Exists(sourcePath))
            {
                return false;
            }

            // The sidecar shares the weights' base name, so best_model.pt pairs with
            // best_model.beltador.json, which becomes 001.beltador.json. It is moved before the
            // weights.
            var sidecarPath = Path.ChangeExtension(sourcePath, ".beltador.json");
            if (System.IO.File.Exists(sidecarPath))
            {
                System.IO.File.Move(sidecarPath, Path.ChangeExtension(targetPath, ".beltador.json"));
            }
            System.IO.File.Move(sourcePath, targetPath);
            return true;
        }

        /// <summary>
        /// Returns a JSON file's text as application/json without parsing it. A missing file gives
        /// 404 when missingStatus is 404; with any other missingStatus it gives the serialized
        /// fallback ({} when fallback is null). A read error is logged and answered with 500.
        /// </summary>
        private IActionResult ReadJsonFileOrDefault(string path, object fallback, int missingStatus = StatusCodes.Status200OK)
        {
            if (!System.IO.File.Exists(path))
            {
                if (missingStatus == StatusCodes.Status404NotFound)
                {
                    return NotFound(new { error = $"{Path.GetFileName(path)} not found" });
                }

                return Content(JsonConvert.SerializeObject(fallback ?? new JObject()), "application/json");
            }

            try
            {
                var payload = System.IO.File.ReadAllText(path);
                return Content(payload, "application/json");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to read {0}", path);
                return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Failed to read file" });
            }
        }
        #endregion

        /// <summary>
        /// Paths computed here stay in force for endpoints that never call UpdatePaths, such as the
        /// custom model endpoints at the end of the class.
        /// </summary>
        public AIController(IAIService aiService, IPythonService pythonService, IHubContext<JobProgressHub> hubContext, DatabaseContext databaseContext, IUserService userService, IAITrainingSchedulerService trainingScheduler, IOptions<AppSettings> configuration)
        {
            _aiService = aiService;
            _pythonService = pythonService;
            _hubContext = hubContext;
            _databaseContext = databaseContext;
            _userService = userService;
            _trainingScheduler = trainingScheduler;
            _appSettings = configuration.Value;

            TEMP_PATH = _appSettings.TempPath;
            PROJECTS_PATH = Path.Combine(_appSettings.TempPath, "projects/");
            CUSTOM_MODELS_PATH = Path.Combine(_appSettings.TempPath, "custom_models/");
        }

        /// <summary>
        /// Reads the AppSettings section of appsettings.json from the process's current directory,
        /// independent of the IOptions value injected into the constructor.
        /// </summary>
        private static AppSettings GetAppSettings()
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(Environment.CurrentDirectory)
                .AddJsonFile("appsettings.json");

            var config = builder.Build();
            var configuration = config.GetSection("AppSettings");
            return configuration.Get<AppSettings>();
        }

        /// <summary>
        /// Rereads the file on every call and overwrites this instance's settings and path fields,
        /// so handlers that call it first use the current configuration.
        /// </summary>
        private void UpdatePaths()
        {
            _appSettings = GetAppSettings();
            TEMP_PATH = _appSettings.TempPath;
            PROJECTS_PATH = Path.Combine(_appSettings.TempPath, "projects/");
            CUSTOM_MODELS_PATH = Path.Combine(_appSettings.TempPath, "custom_models/");
        }

        [HttpGet("training_settings")]
        public IActionResult GetTrainingSettings([FromQuery] Guid projectId, [FromQuery] bool forDataset = false)
        {
            if (projectId == Guid.Empty)
            {
                return BadRequest(new { error = "projectId is required" });
            }

            UpdatePaths();
            var path = GetTrainingSettingsPath(projectId);

            // With forDataset set, dataset/annotation_classes.json is returned when it exists;
            // otherwise training_settings.json is used, and if that is also absent the 404 names
            // training_settings.json.
            if (forDataset)
            {
                var datasetPath = Path.Combine(Path.GetDirectoryName(path), "dataset", "annotation_classes.json");
                if (System.IO.File.Exists(datasetPath))
                {
                    path = datasetPath;
                }
            }

            if (!System.IO.File.Exists(path))
            {
                return NotFound(new { error = "training_settings.json not found" });
            }

            try
            {
                var json = System.IO.File.ReadAllText(path);
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to read training settings");
                return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Failed to read training settings" });
            }
        }

        /// <summary>
        /// Replaces training_settings.json with the payload as indented JSON and creates the
        /// project folder if needed; a null body is stored as {}.
        /// </summary>
        [HttpPost("training_settings")]
        public IActionResult SaveTrainingSettings([FromQuery] Guid projectId, [FromBody] JToken payload)
        {
            if (projectId == Guid.Empty)
            {
                return BadRequest(new { error = "projectId is required" });
            }

            UpdatePaths();

            try
            {
                var path = GetTrainingSettingsPath(projectId);
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var json = (payload ?? new JObject()).ToString(Formatting.Indented);
                System.IO.File.WriteAllText(path, json);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to save training settings");
                return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Failed to save training settings" });
            }
        }

        /// <summary>
        /// Renames the model that a project trains into unverified_models. Both names are
        /// normalized first, so "Custom - Cells" and "Cells" count as the same name, and the new
        /// name may also not contain &amp;, + or #.
        /// </summary>
        [HttpPost("training_model_name")]
        public IActionResult RenameTrainingModel([FromQuery] Guid projectId, [FromBody] JObject payload)
        {
            if (projectId == Guid.Empty)
            {
                return BadRequest(new { error = "projectId is required." });
            }

            var oldName = NormalizeTrainingModelName(payload?["oldName"]?.ToString());
            var newName = NormalizeTrainingModelName(payload?["newName"]?.ToString());
            if (!IsValidTrainingModelName(oldName) || !IsValidTrainingModelName(newName) ||
                newName.IndexOfAny(new[] { '&', '+', '#' }) >= 0)
            {
                return BadRequest(new { error = "Enter a valid model name that does not end with a period." });
            }

            UpdatePaths();
            // Validation runs outside the lock; the file checks and moves inside it run one rename
            // at a time. Any exception the rename rethrows after its own rollback becomes a 500.
            lock (TrainingModelRenameLock)
            {
                try
                {
                    return RenameTrainingModelFiles(projectId, oldName, newName);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to save the model name for project {0}", projectId);
                    return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Could not save the model name." });
                }
            }
        }

        /// <summary>
        /// Checks that the caller's old name still matches the stored one and that no training is
        /// pending, stages every JSON change, and then lets ApplyModelRename write the files and
        /// move the model folders.
        /// </summary>
        private IActionResult RenameTrainingModelFiles(Guid projectId, string oldName, string newName)
        {
            var projectDir = Path.Combine(PROJECTS_PATH, projectId.ToString());
            var settingsPath = GetTrainingSettingsPath(projectId);
            var settings = ReadModelRenameJson(settingsPath) as JObject ?? new JObject();
            // Settings may wrap their fields in formData; otherwise the root object holds them.
            var settingsData = settings["formData"] as JObject ?? settings;
            var metadata = settingsData["metaData"] as JObject;

            ProjectService.TryGetPreferredTrainingStatus(projectDir, out var trainingStatus, out var resultsPath);
            // The training status's modelName takes precedence over the settings'
            // metaData.modelName, and the match with oldName ignores case.
            var currentName = NormalizeTrainingModelName((string)trainingStatus?["modelName"] ?? (string)metadata?["modelName"]);
            if (!string.Equals(oldName, currentName, StringComparison.OrdinalIgnoreCase))
            {
                return Conflict(new { error = "The model name changed. Refresh the Train Model tab and try again." });
            }

            // Blocks when the status marks training as scheduled, or as unfinished and neither
            // discontinued nor aborted. Because && binds tighter than ||, the scheduler check also
            // runs when no status file exists.
            if (trainingStatus is not null &&
                ((trainingStatus.Value<bool?>("scheduledForTraining") == true) ||
                 trainingStatus.Value<bool?>("trainingFinished") == false &&
                 trainingStatus.Value<bool?>("discontinued") != true &&
                 trainingStatus.Value<bool?>("aborted") != true) ||
                HasTrainingJobForRename(projectId, oldName, newName))
            {
                return Conflict(new { error = "The model name cannot be changed while training is scheduled or running." });
            }

            var oldFolder = $"{CustomModelPrefix}{oldName}";
            var newFolder = $"{CustomModelPrefix}{newName}";
            // Both catalog roots are resolved to full paths, so source and destination can be
            // compared as plain strings.
            var catalogRoots = new[] { "unverified_models", "verified_models" }
                .Select(folder => Path.GetFullPath(Path.Combine(CUSTOM_MODELS_PATH, folder)))
                .ToList();
            var locations = catalogRoots.Select(root =>
                    (Root: root, Source: Path.Combine(root, oldFolder), Destination: Path.Combine(root, newFolder)))
                .ToList();
            // Only locations whose old folder actually holds weights are moved, and only their
            // catalogs and results are edited.
            var existingLocations = locations.Where(location => HasTrainingModelWeights(location.Source)).ToList();
            var existingWeightsFound = existingLocations.Count > 0;
            // Ordinal check: a case-only change such as cells to Cells passes the case-insensitive
            // match above and goes on to the rename.
            if (oldName == newName)
            {
                return Ok(new
                {
                    success = true,
                    existingWeightsFound,
                    modelName = newName
                });
            }

            // Paths compare case-insensitively on Windows and exactly elsewhere.
            var pathComparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // A destination that is a file, or a separate existing folder, in either root blocks
            // the rename. A case-only rename on Windows makes destination equal source, and that
            // is allowed.
            if (existingWeightsFound && locations.Any(location =>
                    System.IO.File.Exists(location.Destination) ||
                    (Directory.Exists(location.Destination) &&
                     !string.Equals(location.Source, location.Destination, pathComparison))))
            {
                return Conflict(new { error = "A model with that name already exists." });
            }

            // Each edit keeps the file's original text, or null if the file did not exist, so
            // ApplyModelRename can undo it.
            var edits = new List<(string Path, string Original, string Updated)>();
            if (metadata is null)
            {
                // Settings without metaData get one, so the new name is still saved.
                settingsData["metaData"] = metadata = new JObject();
            }

            metadata["modelName"] = newName;
            StageModelRenameJson(edits, settingsPath, settings);
            var paths = existingLocations.Select(location => (location.Source, location.Destination)).ToList();

            // The project results file is updated only when a training status exists, because
            // resultsPath comes from the same lookup.
            if (trainingStatus is not null)
            {
                var results = ReadModelRenameJson(resultsPath) as JObject;
                UpdateTrainingModelResult(results, oldName, newName, paths);
                StageModelRenameJson(edits, resultsPath, results);
            }

            // Catalog entries and per-subfolder training_results.json files are read from the
            // source folders before any folder is moved.
            StageModelCatalogRename(edits, existingLocations, oldFolder, newFolder,
                results => UpdateTrainingModelResult(results, oldName, newName, paths));
            ApplyModelRename(edits, existingLocations.Select(location => (location.Root, location.Source, location.Destination)));
            return Ok(new
            {
                success = true,
                existingWeightsFound,
                modelName = newName
            });
        }

        /// <summary>
        /// True only when the folder, or one of the known subfolders, directly contains a .pt, .pth
        /// or .h5 file; deeper levels are not searched. A missing folder gives false.
        /// </summary>
        private static bool HasTrainingModelWeights(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return false;
            }

            var modelFolders = TrainingModelSubfolders
                .Select(subfolder => Path.Combine(folder, subfolder))
                .Where(Directory.Exists);
            return modelFolders
                .SelectMany(path => Directory.EnumerateFiles(path))
                .Any(path => Path.GetExtension(path).ToLowerInvariant() is ".pt" or ".pth" or ".h5");
        }

        /// <summary>
        /// Reads training_scheduler.json. A job blocks the rename if its status is queued,
        /// preparing_dataset or training, and it belongs to the project or names either model, with
        /// prefix and case ignored. A missing file or a missing items array means no job.
        /// </summary>
        private bool HasTrainingJobForRename(Guid projectId, string oldName, string newName)
        {
            var schedulerPath = Path.Combine(CUSTOM_MODELS_PATH, "training_scheduler.json");
            var document = ReadModelRenameJson(schedulerPath);
            if (document?["items"] is not JArray jobs)
            {
                return false;
            }

            return jobs.OfType<JObject>().Any(job =>
            {
                var status = (string)job["status"];
                return IsActiveTrainingPhase(status) &&
                       (string.Equals((string)job["projectId"], projectId.ToString(), StringComparison.OrdinalIgnoreCase) ||
                        IsTrainingModelName((string)job["modelName"], oldName) ||
                        IsTrainingModelName((string)job["modelName"], newName));
            });
        }

        /// <summary>
        /// Matches jobs by the two model names only; no project is given.
        /// </summary>
        private bool HasActiveTrainingJobForModelNames(string oldName, string newName)
        {
            return HasTrainingJobForRename(Guid.Empty, oldName, newName);
        }

        private static bool IsActiveTrainingPhase(string phase)
        {
            return phase is "queued" or "preparing_dataset" or "training";
        }

        private static bool IsTrainingModelName(string candidate, string name)
        {
            return string.Equals(
                NormalizeTrainingModelName(candidate),
                NormalizeTrainingModelName(name),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims, strips a leading "Custom - " in any case, then trims again: " custom - Cells "
        /// becomes "Cells". Null stays null, and a name without the prefix is only trimmed.
        /// </summary>
        private static string NormalizeTrainingModelName(string name)
        {
            name = name?.Trim();
            if (name is null || !name.StartsWith(CustomModelPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }

            return name.Substring(CustomModelPrefix.Length).Trim();
        }

        /// <summary>
        /// Rejects empty or whitespace names, a trailing period, characters that are invalid in
        /// file names on this platform, and path and wildcard characters. The explicit list makes
        /// these characters fail on every platform, since the invalid-character set differs between
        /// operating systems.
        /// </summary>
        private static bool IsValidTrainingModelName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) &&
                   !name.EndsWith(".", StringComparison.Ordinal) &&
                   name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                   name.IndexOfAny(new[] { '/', '\\', '|', '?', ':', '*', '"', '<', '>' }) < 0;
        }

        /// <summary>
        /// Sets modelName to newName when it matches oldName (prefix and case ignored) and rewrites
        /// saveFolder for each moved folder.
        /// </summary>
        private static void UpdateTrainingModelResult(
            JObject json,
            string oldName,
            string newName,
            IEnumerable<(string Source, string Destination)> moves)
        {
            if (string.Equals(NormalizeTrainingModelName((string)json["modelName"]), oldName,
                    StringComparison.OrdinalIgnoreCase))
            {
                json["modelName"] = newName;
            }

            foreach (var (source, destination) in moves)
            {
                RewriteTrainingModelPath(json, "saveFolder", source, destination);
            }
        }

        /// <summary>
        /// Replaces the source prefix of a stored path with destination and keeps the tail.
        /// Matching ignores case, runs on slash-normalized text, and must end at a folder boundary.
        /// Example: with source C:\m\Custom - A, the value C:/m/Custom - A/od becomes the
        /// destination plus \od on Windows, while C:/m/Custom - AB stays unchanged. Null or missing
        /// values are skipped.
        /// </summary>
        private static void RewriteTrainingModelPath(JObject json, string key, string source, string destination)
        {
            var oldPath = ((string)json[key])?.Replace('\\', '/');
            var oldRoot = source.Replace('\\', '/');
            if (oldPath is null || !oldPath.StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase) ||
                (oldPath.Length > oldRoot.Length && oldPath[oldRoot.Length] != '/'))
            {
                return;
            }

            json[key] = destination + oldPath.Substring(oldRoot.Length).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Returns null for a missing file. Dates are kept as strings, so re-serialized JSON keeps
        /// their exact text. Parse errors propagate to the caller.
        /// </summary>
        private static JToken ReadModelRenameJson(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return null;
            }

            using var reader = System.IO.File.OpenText(path);
            using var jsonReader = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(jsonReader);
        }

        /// <summary>
        /// Records the file's current text, or null if it is absent, together with the new indented
        /// text; nothing is written here.
        /// </summary>
        private static void StageModelRenameJson(
            ICollection<(string Path, string Original, string Updated)> edits,
            string path,
            JToken json)
        {
            var original = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
            edits.Add((path, original, json.ToString(Formatting.Indented)));
        }

        /// <summary>
        /// For each moved folder, stages the data.json catalog of non-verified roots and every
        /// metrics/training_results.json under the source folder. A catalog is staged even when no
        /// entry matched, so it is rewritten in indented form.
        /// </summary>
        private static void StageModelCatalogRename(
            ICollection<(string Path, string Original, string Updated)> edits,
            IEnumerable<(string Root, string Source, string Destination)> locations,
            string oldFolder,
            string newFolder,
            Action<JObject> updateResults)
        {
            foreach (var location in locations)
            {
                var catalog = Path.Combine(location.Root, "data.json");
                if (!string.Equals(Path.GetFileName(location.Root), "verified_models", StringComparison.OrdinalIgnoreCase) &&
                    ReadModelRenameJson(catalog) is JArray items)
                {
                    foreach (var entry in items.OfType<JObject>().Where(entry =>
                                 string.Equals((string)entry["name"], oldFolder, StringComparison.OrdinalIgnoreCase)))
                    {
                        entry["name"] = newFolder;
                        entry["label"] = newFolder;
                        if (entry["versions"] is JArray versions)
                        {
                            foreach (var version in versions.OfType<JObject>())
                            {
                                RewriteTrainingModelPath(version, "sourcepath", location.Source, location.Destination);
                            }
                        }
                    }
                    StageModelRenameJson(edits, catalog, items);
                }

                foreach (var subfolder in TrainingModelSubfolders)
                {
                    var resultsPath = Path.Combine(location.Source, subfolder, "metrics", "training_results.json");
                    if (ReadModelRenameJson(resultsPath) is JObject results)
                    {
                        updateResults(results);
                        StageModelRenameJson(edits, resultsPath, results);
                    }
                }
            }
        }

        /// <summary>
        /// Results in verified folders may store either the full folder name or the name without
        /// the prefix, and each keeps its form. Example: renaming Custom - A to Custom - B turns
        /// modelName Custom - A into Custom - B, and A into B.
        /// </summary>
        private static void UpdateVerifiedModelResult(
            JObject json,
            string oldFolder,
            string newFolder,
            string source,
            string destination)
        {
            var modelName = (string)json["modelName"];
            if (string.Equals(modelName, oldFolder, StringComparison.OrdinalIgnoreCase))
            {
                json["modelName"] = newFolder;
            }
            else if (IsTrainingModelName(modelName, oldFolder))
            {
                json["modelName"] = NormalizeTrainingModelName(newFolder);
            }
            RewriteTrainingModelPath(json, "saveFolder", source, destination);
        }

        /// <summary>
        /// Writes all staged files first and then moves the folders, recording each step on a
        /// stack. If anything throws, folders are moved back in reverse order and written files are
        /// restored, or deleted if they did not exist before. Restore errors are only logged, and
        /// the original exception is rethrown.
        /// </summary>
        private static void ApplyModelRename(
            IEnumerable<(string Path, string Original, string Updated)> edits,
            IEnumerable<(string Root, string Source, string Destination)> locations)
        {
            var appliedEdits = new Stack<(string Path, string Original)>();
            var moves = new Stack<(string Source, string Destination)>();
            var pathComparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            try
            {
                foreach (var edit in edits)
                {
                    WriteModelRenameJson(edit.Path, edit.Updated);
                    appliedEdits.Push((edit.Path, edit.Original));
                }

                foreach (var location in locations)
                {
                    var source = location.Source;
                    // When source and destination are the same path, as with a case-only rename on
                    // Windows, the folder first moves to a random name under the same root and
                    // then to the destination, so the new casing takes effect.
                    if (string.Equals(location.Source, location.Destination, pathComparison))
                    {
                        source = Path.Combine(location.Root, Guid.NewGuid().ToString("N"));
                        Directory.Move(location.Source, source);
                        moves.Push((location.Source, source));
                    }
                    Directory.Move(source, location.Destination);
                    moves.Push((source, location.Destination));
                }
            }
            catch
            {
                while (moves.Count > 0)
                {
                    var move = moves.Pop();
                    try { Directory.Move(move.Destination, move.Source); }
                    catch (Exception ex) { Logger.Error(ex, "Could not restore model folder {0}", move.Source); }
                }
                // Enumerating a Stack yields the newest write first, so files are restored in
                // reverse order.
                foreach (var edit in appliedEdits)
                {
                    try
                    {
                        if (edit.Original is null) System.IO.File.Delete(edit.Path);
                        else WriteModelRenameJson(edit.Path, edit.Original);
                    }
                    catch (Exception ex) { Logger.Error(ex, "Could not restore {0}", edit.Path); }
                }
                throw;
            }
        }

        /// <summary>
        /// Writes a uniquely named temp file beside the target and then swaps it in with
        /// File.Replace, or moves it when the target is new, so the target only changes by a
        /// whole-file swap. The finally block removes the temp file if a step fails before the
        /// swap.
        /// </summary>
        private static void WriteModelRenameJson(string path, string contents)
        {
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.File.WriteAllText(temporaryPath, contents);
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Replace(temporaryPath, path, null);
                }
                else
                {
                    System.IO.File.Move(temporaryPath, path);
                }
            }
            finally
            {
                if (System.IO.File.Exists(temporaryPath))
                {
                    System.IO.File.Delete(temporaryPath);
                }
            }
        }

        /// <summary>
        /// Renames a verified model folder. Here names are full folder names, prefix included, and
        /// they are used exactly as sent. The old name must pass the general checks and not end in
        /// a space; the new name must pass IsValidVerifiedModelName.
        /// </summary>
        [HttpPost("verified_model_name")]
        public IActionResult RenameVerifiedModel([FromBody] JObject payload)
        {
            var oldName = payload?["oldName"]?.ToString();
            var newName = payload?["newName"]?.ToString();
            if (!IsValidTrainingModelName(oldName) || oldName.EndsWith(" ", StringComparison.Ordinal) ||
                !IsValidVerifiedModelName(newName))
            {
                return BadRequest(new { error = "Enter a valid model folder name." });
            }

            UpdatePaths();
            lock (TrainingModelRenameLock)
            {
                try
                {
                    var root = Path.GetFullPath(Path.Combine(CUSTOM_MODELS_PATH, "verified_models"));
                    var source = Path.GetFullPath(Path.Combine(root, oldName));
                    var destination = Path.GetFullPath(Path.Combine(root, newName));
                    if (!Directory.Exists(source))
                    {
                        return NotFound(new { error = "The selected verified model was not found." });
                    }
                    // Both resolved paths must lie strictly inside the verified root, so a name
                    // such as .. that would leave it is rejected.
                    var rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                    if (!source.StartsWith(rootWithSeparator, comparison) ||
                        !destination.StartsWith(rootWithSeparator, comparison))
                    {
                        return BadRequest(new { error = "Enter a valid model folder name." });
                    }
                    // A folder without weights is answered the same way as a missing one.
                    if (!HasTrainingModelWeights(source))
                    {
                        return NotFound(new { error = "The selected verified model was not found." });
                    }
                    if (HasActiveTrainingJobForModelNames(oldName, newName))
                    {
                        return Conflict(new { error = "The model name cannot be changed while a matching training job is queued or running." });
                    }
                    // Ordinal comparison, so a case-only change goes on to the rename.
                    if (string.Equals(oldName, newName, StringComparison.Ordinal))
                    {
                        return Ok(new { success = true, modelName = oldName });
                    }

                    // When the two paths are the same, the destination already exists as the
                    // source itself, so it is not a conflict.
                    var samePath = string.Equals(source, destination, comparison);
                    if (!samePath && (Directory.Exists(destination) || System.IO.File.Exists(destination)))
                    {
                        return Conflict(new { error = "A model with that name already exists." });
                    }
                    var edits = new List<(string Path, string Original, string Updated)>();
                    var location = (Root: root, Source: source, Destination: destination);
                    // StageModelCatalogRename skips catalogs in the verified root, so only
                    // training_results.json files change here.
                    StageModelCatalogRename(edits, new[] { location }, oldName, newName,
                        results => UpdateVerifiedModelResult(results, oldName, newName, source, destination));
                    ApplyModelRename(edits, new[] { location });
                    return Ok(new { success = true, modelName = newName });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to rename verified model folder");
                    return StatusCode(StatusCodes.Status500InternalServerError,
                        new { error = "Could not save the model name." });
                }
            }
        }

        /// <summary>
        /// Adds to the general checks: no trailing space, none of the placeholder labels (case
        /// ignored), no JavaScript prototype member name, and no &amp;, + or #.
        /// </summary>
        private static bool IsValidVerifiedModelName(string name)
        {
            return IsValidTrainingModelName(name) &&
                   !name.EndsWith(" ", StringComparison.Ordinal) &&
                   !name.Equals("Select Model", StringComparison.OrdinalIgnoreCase) &&
                   !name.Equals("Select a model", StringComparison.OrdinalIgnoreCase) &&
                   !name.Equals("Select Model ...", StringComparison.OrdinalIgnoreCase) &&
                   !ObjectPrototypePropertyNames.Contains(name, StringComparer.Ordinal) &&
                   name.IndexOfAny(new[] { '&', '+', '#' }) < 0;
        }

        /// <summary>
        /// Starts the preflight in the background and answers at once; clients poll
        /// preflight_status and preflight_cache for the outcome. Errors inside the task are not
        /// reported here.
        /// </summary>
        [HttpPost("preflight")]
        public object StartTrainingPreflight([FromQuery] Guid projectId, [FromBody] JToken payload)
        {
            if (projectId == Guid.Empty)
            {
                return BadRequest(new { error = "projectId is required" });
            }

            UpdatePaths();
            Task.Run(() => _pythonService.RunTrainingPreflight(projectId.ToString(), payload));
            return new { success = true };
        }

        [HttpGet("preflight_status")]
        public IActionResult GetTrainingPreflightStatus([FromQuery] Guid projectId)
        {
            if (projectId == Guid.Empty)
            {
                return BadRequest(new { error = "projectId is required" });
            }

            UpdatePaths();
            // Until the preflight writes its status file, clients get a starting state with ratio
            // 0.
            return ReadJsonFileOrDefault(GetPreflightStatusPath(projectId), new { state = "starting", done = false, ratio = 0, message = "" },
                StatusCodes.Status200OK);
        }

        [HttpGet("preflight_cache")]
        public IActionResult GetTrainingPreflightCache([FromQuery] Guid projectId)
        {
            if (projectId == Guid.Empty)
            {
                return BadRequest(new { error = "projectId is required" });
            }

            UpdatePaths();
            // No fallback: a missing cache file gives 404.
            return ReadJsonFileOrDefault(GetPreflightCachePath(projectId), null, StatusCodes.Status404NotFound);
        }

        [HttpGet("training_timing")]
        public IActionResult GetTrainingTiming()
        {
            UpdatePaths();
            // A missing timing file gives an empty models list.
            return ReadJsonFileOrDefault(GetTrainingTimingPath(), new { models = Array.Empty<object>() }, StatusCodes.Status200OK);
        }

        /// <summary>
        /// Anonymous callback used by the training process. With data, it stores the final model
        /// details; without data, it forwards progress, output or an error to the SignalR group
        /// named by jobId.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("webhook")]
        public async Task<object> Webhook(string jobId, string output, string progress, string error, string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                // Trained models are reported only by the analysis server on this machine.
                if (!AboutController.IsLocalRequest(HttpContext))
                {
                    return Forbid();
                }
                // Uses its own context from DatabaseContext.Create instead of the injected one.
                using (var dbContext = DatabaseContext.Create())
                {
                    JObject parsedData = JObject.Parse(data);
                    // Train inserted this row with the job id as its key. Each field is copied
                    // from the posted data, and the float values are parsed with the invariant
                    // culture, so a decimal point parses on any server locale.
                    var trainedModel = dbContext.AIModels.FirstOrDefault(c => c.Id == Guid.Parse(jobId));

                    // Files is parsed and written back as JSON text, so its value must be a JSON
                    // object.
                    JObject files_json = JObject.Parse(parsedData["Files"].ToString());
                    
                    trainedModel.Model = parsedData["Model"].ToString();
                    trainedModel.WeightsName = parsedData["WeightsName"].ToString();
                    trainedModel.SourcePath = parsedData["SourcePath"].ToString();
                    trainedModel.TrainingObjectsCount = Int32.Parse(parsedData["TrainingObjectsCount"].ToString());
                    trainedModel.ValidationObjectsCount = Int32.Parse(parsedData["ValidationObjectsCount"].ToString());
                    trainedModel.ValidationLoss = float.Parse(parsedData["ValidationLoss"].ToString(), CultureInfo.InvariantCulture);
                    trainedModel.ValidationMeanIoU = float.Parse(parsedData["ValidationMeanIoU"].ToString(), CultureInfo.InvariantCulture);
                    trainedModel.Epochs = Int32.Parse(parsedData["Epochs"].ToString());
                    trainedModel.CustomerName = parsedData["CustomerName"].ToString();
                    trainedModel.Structure = parsedData["Structure"].ToString();
                    trainedModel.BaseWeights = parsedData["BaseWeights"].ToString();
                    trainedModel.Files = files_json.ToString();
                    trainedModel.Datetime = parsedData["Datetime"].ToString();
                    await dbContext.SaveChangesAsync();
                }

                return "";
            }

            // Progress and output are independent: a call with progress and no error also sends
            // its output, possibly empty, as StandardOutput.
            if (!string.IsNullOrEmpty(progress))
            {
                await _hubContext.Clients.Group(jobId).SendAsync("Progress", progress);                
            }

            if (string.IsNullOrEmpty(error))
            {
                await _hubContext.Clients.Group(jobId).SendAsync("StandardOutput", output);                
            }
            else
            {
                // An error replaces normal output: it is logged and sent as a Result with the
                // error text.
                Logger.Error(error);
                await _hubContext.Clients.Group(jobId).SendAsync("Result", new { error = error, output = "" });
            }

            return "";
        }

        /// <summary>
        /// Runs through Task.Run from Train. Any exception marks the scheduler job as failed and
        /// sends a Result with the exception message to the job's group.
        /// </summary>
        private async Task BackgroundAITraining(string jobId, AITrainPayload cfg, string webhookUrl)
        {
            try
            {
                await RunBackgroundAITraining(jobId, cfg, webhookUrl);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Background AI training failed for job {0}", jobId);
                _trainingScheduler.MarkJobFailed(jobId);
                await _hubContext.Clients.Group(jobId).SendAsync("Result", new { error = ex.Message, output = "" });
            }
        }

        /// <summary>
        /// Prepares the dataset folder, runs training through the Python service, and promotes the
        /// weights only when the status file confirms that this job succeeded.
        /// </summary>
        private async Task RunBackgroundAITraining(string jobId, AITrainPayload cfg, string webhookUrl)
        {
            // Parameters is parsed again from its text to get a JObject to read.
            var parameterString = cfg.Parameters.ToString();
            JObject cfg_params_json = JObject.Parse(parameterString);

            UpdatePaths();

            DATASET_PATH = Path.Combine(PROJECTS_PATH, cfg.ProjectId.ToString(), "dataset/");

            // advancedSettings.useExistingDataset must be present; if it is missing, this throws
            // and BackgroundAITraining reports the job as failed.
            var useExistingDataset = (bool)cfg_params_json["advancedSettings"]["useExistingDataset"];
            // Without reuse, the old dataset is deleted, so the run starts from empty folders.
            if (Directory.Exists(DATASET_PATH) && !useExistingDataset)
            {
                Directory.Delete(DATASET_PATH, true);
            }

            if (!useExistingDataset || !Directory.Exists(DATASET_PATH))
            {
                // Classification outside sliding_window mode gets one train and one valid folder
                // per selected structure label; labels A and B give train/A, train/B, valid/A and
                // valid/B. Creating them also creates the dataset folder, so the images/labels
                // layout below is then skipped.
                if (cfg_params_json["modelType"].ToString() == "classification")
                {
                    var classificationType = cfg_params_json["advancedSettings"]?["classificationType"]?.ToString();
                    if (classificationType != "sliding_window")
                    {
                        var selectedClassNames = cfg_params_json["selStructures"];
                        foreach (var item in selectedClassNames)
                        {
                            string classLabel = item["label"].ToString();
                            if (!Directory.Exists($"{DATASET_PATH}/train/{classLabel}"))
                            {
                                Directory.CreateDirectory($"{DATASET_PATH}/train/{classLabel}");
                            }

                            if (!Directory.Exists($"{DATASET_PATH}/valid/{classLabel}"))
                            {
                                Directory.CreateDirectory($"{DATASET_PATH}/valid/{classLabel}");
                            }
                        }
                    }
                }
                
                // Every other case, including classification with no selected labels, gets train
                // and valid folders, each with images and labels.
                if (!Directory.Exists(DATASET_PATH))
                {
                    Directory.CreateDirectory($"{DATASET_PATH}/train/images");
                    Directory.CreateDirectory($"{DATASET_PATH}/train/labels");
                    Directory.CreateDirectory($"{DATASET_PATH}/valid/images");
                    Directory.CreateDirectory($"{DATASET_PATH}/valid/labels");
                }
            }

            // Dataset-only runs stop after the Python call, with no model folder, no promotion and
            // no Result message.
            if ((bool)cfg_params_json["datasetOnly"])
            {
                Console.WriteLine("Creating only Dataset without training!");
                await _pythonService.TrainAIModel(jobId, cfg, webhookUrl);
                return;
            }

            if (!Directory.Exists(CUSTOM_MODELS_PATH))
            {
                Directory.CreateDirectory(CUSTOM_MODELS_PATH);
            }

            // Training writes into unverified_models/Custom - <modelName>, which is created before
            // the Python call.
            string unverifiedModelsPath = $"{CUSTOM_MODELS_PATH}/unverified_models/Custom - {cfg_params_json["metaData"]["modelName"]}";
            if (!Directory.Exists(unverifiedModelsPath))
            {
                Directory.CreateDirectory(unverifiedModelsPath);
            }

            await _pythonService.TrainAIModel(jobId, cfg, webhookUrl);
            // Promotion runs only if the status file names this job and reports success, so a
            // status left by an earlier job does not trigger it.
            var trainingStatus = LoadProjectTrainingStatus(Guid.Parse(cfg.ProjectId));
            if ((string)trainingStatus?["jobId"] == jobId &&
                (bool?)trainingStatus?["trainingSuccessful"] == true)
            {
                await PromoteCompletedTrainingArtifactsAsync(cfg_params_json, jobId);
            }

            // Sent after any promotion, with error false, whatever the status file said.
            await _hubContext.Clients.Group(jobId).SendAsync("Result", new { error = false, output = "" });
        }

        /// <summary>
        /// Moves one file, retrying up to 20 times with 250 ms pauses while the IOException's low
        /// 16 bits are 32 or 33. Other errors, or these on the last try, propagate. If the source
        /// is gone and the destination exists, the move counts as already done, so a repeated call
        /// after a partial run does nothing.
        /// </summary>
        private static async Task MoveTrainingArtifactAsync(string source, string destination)
        {
            const int attempts = 20;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                if (!System.IO.File.Exists(source) && System.IO.File.Exists(destination))
                {
                    return;
                }
                try
                {
                    System.IO.File.Move(source, destination);
                    return;
                }
                catch (IOException ex) when (attempt < attempts &&
                    (ex.HResult & 0xFFFF) is 32 or 33)
                {
                    await Task.Delay(250);
                }
            }
        }

        /// <summary>
        /// Moves the .beltador.json sidecar first and then the weights, each with the same retry.
        /// </summary>
        private static async Task MoveTrainingCheckpointAsync(string source, string destination)
        {
            var sidecar = Path.ChangeExtension(source, ".beltador.json");
            if (System.IO.File.Exists(sidecar))
                await MoveTrainingArtifactAsync(sidecar, Path.ChangeExtension(destination, ".beltador.json"));
            await MoveTrainingArtifactAsync(source, destination);
        }

        /// <summary>
        /// Publishes the checkpoints that monitoring saved for one job, found under
        /// monitor_checkpoints/&lt;job id without dashes, or legacy&gt;. Returns true if they were
        /// published now or earlier, and false if there is nothing to publish.
        /// </summary>
        private static async Task<bool> PublishMonitoredCheckpointsAsync(string modelRoot, string destination, string jobId)
        {
            var monitored = Path.Combine(modelRoot, "monitor_checkpoints");
            var attemptFolder = Guid.TryParse(jobId, out var jobGuid) ? jobGuid.ToString("N") : "legacy";
            var sourceDir = Path.Combine(monitored, attemptFolder);
            var historicalSource = Path.Combine(sourceDir, "best_model.pt");
            var reservation = Path.Combine(sourceDir, "reserved-version.txt");
            var published = Path.Combine(sourceDir, "published-version.txt");
            if (System.IO.File.Exists(published)) return true;
            if (!Directory.Exists(sourceDir)) return false;
            // Only names of the form best_model_ followed by lowercase letters, digits or
            // underscores count as epoch checkpoints.
            var epochSources = Directory.GetFiles(sourceDir, "best_model_*.pt")
                .Where(file => Regex.IsMatch(Path.GetFileName(file), @"^best_model_[a-z0-9_]+\.pt$"))
                .ToArray();
            var hasHistoricalSource = System.IO.File.Exists(historicalSource);
            // A reservation without files still counts: it means an interrupted run, and finishing
            // it renames it to published.
            if (!hasHistoricalSource && epochSources.Length == 0 && !System.IO.File.Exists(reservation)) return false;
            Directory.CreateDirectory(destination);
            // Versions already reserved or published by any job of this model are passed on, so
            // the next version skips them.
            var promoted = Directory.EnumerateFiles(monitored, "reserved-version.txt", SearchOption.AllDirectories)
                .Concat(Directory.EnumerateFiles(monitored, "published-version.txt", SearchOption.AllDirectories))
                .Select(System.IO.File.ReadAllText);
            // An existing reservation takes precedence, so a rerun reuses the version the
            // interrupted run chose.
            var version = System.IO.File.Exists(reservation) ? System.IO.File.ReadAllText(reservation) : AIService.NextCheckpointVersion(destination, promoted);
            if (!Regex.IsMatch(version, "^[0-9]{3,}$")) throw new IOException("Invalid training checkpoint version.");
            // The reservation is written to a .tmp file and then moved into place, so it only ever
            // appears with its full content.
            if (!System.IO.File.Exists(reservation))
            {
                var temporaryReservation = reservation + ".tmp";
                System.IO.File.WriteAllText(temporaryReservation, version);
                System.IO.File.Move(temporaryReservation, reservation);
            }
            // Epoch files go first and best_model.pt last. Each gets the version plus its own
            // suffix: with version 004, best_model_e12.pt becomes 004_e12.pt and best_model.pt
            // becomes 004.pt.
            var promotions = hasHistoricalSource ? epochSources.Concat(new[] { historicalSource }) : epochSources;
            foreach (var source in promotions)
            {
                var suffix = Path.GetFileNameWithoutExtension(source).Substring("best_model".Length);
                var durable = Path.Combine(destination, version + suffix + ".pt");
                await MoveTrainingCheckpointAsync(source, durable);
            }
            // Renaming the reservation to published marks the job as done; the check at the top
            // then turns later calls into no-ops.
            System.IO.File.Move(reservation, published);
            return true;
        }

        /// <summary>
        /// Holds the static semaphore for the whole promotion, so only one promotion runs at a time
        /// across all requests and background jobs.
        /// </summary>
        private async Task PromoteCompletedTrainingArtifactsAsync(JObject cfg_params_json, string jobId, bool stagedOnly = false)
        {
            await CheckpointPublication.WaitAsync();
            try { await PromoteTrainingArtifactsAsync(cfg_params_json, jobId, stagedOnly); }
            finally { CheckpointPublication.Release(); }
        }

        /// <summary>
        /// Works out the model root and destination, publishes monitored checkpoints if there are
        /// any, and otherwise falls back to renaming, by model type, the files that training left
        /// behind. stagedOnly stops after the monitored step.
        /// </summary>
        private async Task PromoteTrainingArtifactsAsync(JObject cfg_params_json, string jobId, bool stagedOnly)
        {
            if (cfg_params_json == null)
            {
                return;
            }

            UpdatePaths();
            var modelName = cfg_params_json["metaData"]?["modelName"]?.ToString();
            var modelType = cfg_params_json["modelType"]?.ToString();
            if (string.IsNullOrEmpty(modelName) || string.IsNullOrEmpty(modelType))
            {
                return;
            }

            var unverifiedModelsPath = $"{CUSTOM_MODELS_PATH}/unverified_models/Custom - {modelName}";
            if (!Directory.Exists(unverifiedModelsPath))
            {
                Directory.CreateDirectory(unverifiedModelsPath);
            }

            var verifiedModelsPath = $"{CUSTOM_MODELS_PATH}/verified_models/Custom - {modelName}";
            // metaData.newModel decides when present; otherwise a model with no verified folder
            // counts as new. New models publish into the unverified folder, all others into the
            // verified one.
            var newModel = cfg_params_json["metaData"]?["newModel"]?.Value<bool>() ?? !Directory.Exists(verifiedModelsPath);
            var modelRoot = newModel ? unverifiedModelsPath : verifiedModelsPath;

            // Only these three types have a subfolder; segmentation and any other type map to the
            // model root.
            string modelTypeSubfolder = modelType == "classification" ? "class"
                : modelType == "object detection" ? "od"
                : modelType == "instance segmentation" ? "instance_seg"
                : "";
            // Example: object detection on an existing verified model publishes into
            // verified_models/Custom - <name>/od, while a new model publishes straight into its
            // unverified folder.
            var destination = newModel ? modelRoot : Path.Combine(modelRoot, modelTypeSubfolder);
            if (await PublishMonitoredCheckpointsAsync(modelRoot, destination, jobId))
            {
                // New classification models also get a classification_model folder here, as they
                // do in the fallback below.
                if (newModel && modelType == "classification")
                    Directory.CreateDirectory(Path.Combine(modelRoot, "classification_model"));
                return;
            }
            // The fallbacks below choose between the unverified and verified folders by whether
            // the verified folder exists, not by newModel.
            if (stagedOnly) return;

            // Segmentation renames the first .pt whose name is not yet a versioned checkpoint to
            // the next version, in the unverified folder or in the verified root.
            if (modelType == "segmentation")
            {
                if (!Directory.Exists(verifiedModelsPath))
                {
                    var candidates = Directory.GetFiles(unverifiedModelsPath, "*.pt")
                        .Where(file => !AIService.VersionedCheckpoint.IsMatch(Path.GetFileName(file))).ToArray();
                    if (!candidates.Any()) return;
                    var version = AIService.NextCheckpointVersion(unverifiedModelsPath, null);
                    await MoveTrainingCheckpointAsync(candidates[0], Path.Combine(unverifiedModelsPath, version + ".pt"));
                }
                else
                {
                    var modelList = Directory.GetFiles(verifiedModelsPath, "*.pt").Select(Path.GetFileName);
                    var modelRename = "";
                    var modelSource = "";
                    foreach (var model in modelList)
                    {
                        if (!AIService.VersionedCheckpoint.IsMatch(model))
                        {
                            modelSource = model;
                            modelRename = AIService.NextCheckpointVersion(verifiedModelsPath, null) + ".pt";
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(modelSource) && !string.IsNullOrEmpty(modelRename))
                        System.IO.File.Move(verifiedModelsPath + "/" + modelSource, verifiedModelsPath + "/" + modelRename);
                }
            }
            else if (modelType == "classification")
            {
                // A new classification model needs 001.pt; if it is absent, the first .pt found is
                // moved to that name.
                if (!Directory.Exists(verifiedModelsPath))
                {
                    var canonical = Path.Combine(unverifiedModelsPath, "001.pt");
                    if (!System.IO.File.Exists(canonical))
                    {
                        var source = Directory.GetFiles(unverifiedModelsPath, "*.pt").FirstOrDefault();
                        if (source is null) return;
                        if (!string.Equals(source, canonical, StringComparison.OrdinalIgnoreCase))
                            await MoveTrainingArtifactAsync(source, canonical);
                    }
                    Directory.CreateDirectory(Path.Combine(unverifiedModelsPath, "classification_model"));
                }
                else
                {
                    // An existing classification model versions the first unversioned .pt inside
                    // its class subfolder.
                    var modelList = Directory.GetFiles(verifiedModelsPath + "/class", "*.pt").Select(Path.GetFileName);
                    var modelRename = "";
                    var modelSource = "";
                    foreach (var model in modelList)
                    {
                        if (!AIService.VersionedCheckpoint.IsMatch(model))
                        {
                            modelSource = model;
                            modelRename = AIService.NextCheckpointVersion(verifiedModelsPath + "/class", null) + ".pt";
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(modelSource) && !string.IsNullOrEmpty(modelRename))
                        await MoveTrainingArtifactAsync(verifiedModelsPath + "/class/" + modelSource, verifiedModelsPath + "/class/" + modelRename);
                }
            }
            else if (modelType == "object detection")
            {
                // Object detection expects best_model.pt in the verified root and moves it, with
                // its sidecar, to the next number under od.
                if (Directory.Exists(verifiedModelsPath))
                {
                    var targetName = AIService.NextCheckpointVersion(verifiedModelsPath + "/od", null) + ".pt";
                    await MoveTrainingCheckpointAsync(verifiedModelsPath + "/best_model.pt",
                        verifiedModelsPath + "/od/" + targetName);
                }
                else
                {
                    PromoteUnverifiedWeightsToVersionedFile(unverifiedModelsPath);
                }
            }
            else if (modelType == "instance segmentation")
            {
                if (!Directory.Exists(verifiedModelsPath))
                {
                    // Mask R-CNN output maskrcnn.pt becomes 001.pt and its maskrcnnlast.pt
                    // companion is deleted. Other outputs go through
                    // PromoteUnverifiedWeightsToVersionedFile, whose failures are only logged.
                    bool maskrcnn = System.IO.File.Exists(unverifiedModelsPath + "/maskrcnn.pt");
                    if (maskrcnn)
                    {
                        System.IO.File.Move(unverifiedModelsPath + "/maskrcnn.pt", unverifiedModelsPath + "/001.pt");
                        System.IO.File.Delete(unverifiedModelsPath + "/maskrcnnlast.pt");
                    }
                    else
                    {
                        try
                        {
                            if (!PromoteUnverifiedWeightsToVersionedFile(unverifiedModelsPath))
                            {
                                Logger.Error("AI training finished without a weights file in {0}", unverifiedModelsPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Failed to promote unverified instance-seg weights");
                        }
                    }
                }
                else
                {
                    // Verified models take maskrcnn.pt, or else best_model.pt with its sidecar, as
                    // the next number under instance_seg.
                    bool instanceseg_maskrcnn = System.IO.File.Exists(verifiedModelsPath + "/maskrcnn.pt");
                    if (instanceseg_maskrcnn)
                    {
                        var renameTarget = AIService.NextCheckpointVersion(verifiedModelsPath + "/instance_seg", null) + ".pt";
                        System.IO.File.Move(verifiedModelsPath + "/maskrcnn.pt", verifiedModelsPath + "/instance_seg/" + renameTarget);
                        System.IO.File.Delete(verifiedModelsPath + "/maskrcnnlast.pt");
                    }
                    else
                    {
                        var targetName = AIService.NextCheckpointVersion(verifiedModelsPath + "/instance_seg", null) + ".pt";
                        await MoveTrainingCheckpointAsync(verifiedModelsPath + "/best_model.pt",
                            verifiedModelsPath + "/instance_seg/" + targetName);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the saved training settings and unwraps formData, for promotion after a
        /// discontinued run. A missing file gives null; invalid JSON is logged and also gives null.
        /// </summary>
        private JObject LoadTrainingParametersForProject(Guid projectId)
        {
            try
            {
                var settingsPath = GetTrainingSettingsPath(projectId);
                if (!System.IO.File.Exists(settingsPath))
                {
                    return null;
                }

                var fullJson = JObject.Parse(System.IO.File.ReadAllText(settingsPath));
                return fullJson["formData"] as JObject ?? fullJson;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load training settings for {0}", projectId);
                return null;
            }
        }

        /// <summary>
        /// Gives null when the project has no training_status.json; invalid JSON throws to the
        /// caller.
        /// </summary>
        private JObject LoadProjectTrainingStatus(Guid projectId)
        {
            var statusPath = Path.Combine(PROJECTS_PATH, projectId.ToString(), "training_status.json");
            if (!System.IO.File.Exists(statusPath))
            {
                return null;
            }

            return JObject.Parse(System.IO.File.ReadAllText(statusPath));
        }

        private async Task StopBackgroundAITraining()
        {
            await _pythonService.StopTrainAIModel(false);
        }

        /// <summary>
        /// Anonymous, so CUDA availability can be read without signing in.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("cuda_status")]
        public async Task<object> CudaStatusAsync()
        {
            return await _pythonService.GetCudaStatus();
        }

        [HttpGet("gpu_usage")]
        public Task<object> GpuUsageAsync()
        {
            return _aiService.GetGpuUsage();
        }

        /// <summary>
        /// Creates the job id, stores an empty AIModel row under it for the webhook to fill,
        /// registers the job with the scheduler, and starts training in the background.
        /// </summary>
        [HttpPost("train")]
        public object Train([FromBody] AITrainPayload cfg)
        {
            var jobId = Guid.NewGuid().ToString("N");
            // Callback URL for the training process, built from the request's scheme and host.
            string webhookUrl = $"{Request.Scheme}://{Request.Host}{Url.Action("webhook")}";

            ZalreBex.Database.Models.AIModel trainingModel = new ZalreBex.Database.Models.AIModel()
            {
                Id = Guid.Parse(jobId)
            };

            _databaseContext.AIModels.Add(trainingModel);
            _databaseContext.SaveChanges();

            try
            {
                UpdatePaths();
                var currentUser = _userService.GetCurrentUser(User.Identity);
                Project projectContext = null;
                // An unparsable ProjectId leaves the project context null for the scheduler.
                if (Guid.TryParse(cfg.ProjectId, out var projectGuid))
                {
                    projectContext = _databaseContext.Projects.FirstOrDefault(p => p.Id == projectGuid);
                }

                // The scheduler may return the id of a job already queued for this project; that
                // id is then returned and no second run starts.
                var acceptedJobId = _trainingScheduler.RegisterJob(jobId, cfg, currentUser, projectContext);
                if (!string.Equals(acceptedJobId, jobId, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Training already queued for project {0}; not starting a second job", cfg.ProjectId);
                    return new { jobId = acceptedJobId, alreadyQueued = true };
                }
            }
            catch (Exception ex)
            {
                // A failed registration is only logged, and training still starts.
                Logger.Error(ex, "Failed to register AI training job {0}", jobId);
            }

            // The task is discarded; errors are handled inside BackgroundAITraining.
            _ = Task.Run(() => BackgroundAITraining(jobId, cfg, webhookUrl));

            return new { jobId };
        }

        [HttpGet("training_scheduler")]
        public object GetTrainingScheduler()
        {
            UpdatePaths();
            return _trainingScheduler.GetSchedulerState();
        }

        [HttpGet("stop_train")]
        public object StopTrain()
        {
            // Returns before the stop completes. This call passes false, while abort_dataset
            // passes true.
            _ = Task.Run(StopBackgroundAITraining);
            return new { success = true };
        }

        [HttpPost("abort_dataset")]
        public object AbortDatasetCreation()
        {
            _ = Task.Run(() => _pythonService.StopTrainAIModel(true));
            return new { success = true };
        }

        /// <summary>
        /// Asks the Python service to finalize a discontinued run. When it reports result true in
        /// offline mode, the weights are promoted with the job id from training_status.json, and
        /// alreadyFinished limits promotion to monitored checkpoints. Errors give 500 with the
        /// message.
        /// </summary>
        [HttpPost("finalize_discontinued")]
        public async Task<object> FinalizeDiscontinued([FromQuery] Guid projectId)
        {
            if (projectId == Guid.Empty)
            {
                return BadRequest(new { error = "projectId is required" });
            }

            UpdatePaths();
            try
            {
                var resultDoc = await _pythonService.FinalizeDiscontinuedTrain(projectId.ToString());
                var mode = resultDoc?["mode"]?.ToString();
                var promoted = resultDoc?["result"]?.Value<bool?>() == true;
                var alreadyFinished = resultDoc?["alreadyFinished"]?.Value<bool?>() == true;
                if (promoted && string.Equals(mode, "offline", StringComparison.OrdinalIgnoreCase))
                {
                    var settings = LoadTrainingParametersForProject(projectId);
                    if (settings != null)
                    {
                        var status = LoadProjectTrainingStatus(projectId);
                        await PromoteCompletedTrainingArtifactsAsync(
                            settings,
                            (string)status?["jobId"],
                            alreadyFinished);
                    }
                }
                // A null document from the service becomes {"result": false}.
                return resultDoc ?? new JObject { ["result"] = false };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to finalize discontinued training for {0}", projectId);
                return StatusCode(StatusCodes.Status500InternalServerError,
                    new { result = false, error = ex.Message });
            }
        }

        [HttpGet("custom_models")]
        public object GetAIModelDialogData()
        {
            return _aiService.GetCustomAIModel();
        }
        
        /// <summary>
        /// These model endpoints use CUSTOM_MODELS_PATH as set in the constructor, because they do
        /// not call UpdatePaths.
        /// </summary>
        [HttpGet("add_custom_models")]
        public AIValidationResponse AddCustomAIModels(string verifiedAIModel)
        {
            return _aiService.AddCustomAIModel(verifiedAIModel, CUSTOM_MODELS_PATH);
        }
        
        [HttpPost("delete_custom_models")]
        public AIValidationResponse DeleteCustomAIModels([FromBody] string selectedAIModel)
        {
            // The same service method deletes from unverified_models here and from verified_models
            // in delete_models.
            var unverifiedModelsPath = Path.Combine(CUSTOM_MODELS_PATH, "unverified_models");
            return _aiService.DeleteCustomAIModel(selectedAIModel, unverifiedModelsPath);
        }
        
        [HttpPost("delete_models")]
        public AIValidationResponse DeleteAIModels([FromBody] string selectedAIModel)
        {
            var verifiedModelsPath = Path.Combine(CUSTOM_MODELS_PATH, "verified_models");
            return _aiService.DeleteCustomAIModel(selectedAIModel, verifiedModelsPath);
        }

        [HttpPost("get_model_sourcepath")]
        public AIValidationResponse GetSelectedModelSourcepath([FromBody] string[] selectedAIModel)
        {
            return _aiService.GetSelectedModelSourcepath(selectedAIModel, CUSTOM_MODELS_PATH);
        }

        [HttpGet("model_metrics")]
        public async Task<IActionResult> GetModelMetrics([FromQuery] string modelName, [FromQuery] string version)
        {
            // A blank or missing modelName gives 400; version is passed on as given.
            if (string.IsNullOrWhiteSpace(modelName))
            {
                return BadRequest(new { error = "modelName is required" });
            }

            return Ok(await _aiService.GetModelMetrics(modelName, version, CUSTOM_MODELS_PATH));
        }
    }
}
