/*
 * Reads and records model-training history for one project folder. The current run is described by
 * training_status.json, and completed runs are copied as JSON records into training_runs, named by
 * start ticks and job id so that name order is time order. ReadRuns merges the current status with
 * that history, newest first, skipping the record for the current job. ReadSummary and ReadDetails
 * shape the runs for callers, alongside the AI model selections read from project.json. Every file
 * read goes through ReadFields, which streams only the wanted top-level keys and returns null on
 * read or parse errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalreBex.Services
{
    internal static class ProjectModelRecords
    {
        internal const string HistoryFolder = "training_runs";
        internal const string StatusFile = "training_status.json";
        /// <summary>
        /// Top-level status keys copied into a run record; the detail and history lists extend this
        /// one, so adding a key here adds it to all four.
        /// </summary>
        private static readonly string[] RunFields = { "projectId", "jobId", "modelName", "modelType", "trainingFinished", "trainingSuccessful", "datasetOnly", "startedAt", "maxEpochs" };
        private static readonly string[] RunDetailFields = RunFields.Concat(new[] { "reproducibility", "custom_data" }).ToArray();
        private static readonly string[] HistoryFields = RunFields.Concat(new[] { "version" }).ToArray();
        private static readonly string[] HistoryDetailFields = HistoryFields.Concat(new[] { "settings" }).ToArray();

        /// <summary>
        /// One model choice from the AI cockpit form: model name, version and the structure label
        /// it belongs to.
        /// </summary>
        private sealed class ModelSelection
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string Structure { get; set; }
        }

        internal static object ReadSummary(string projectPath, string modelRoot, bool trained, bool selected)
        {
            // FirstOrDefault stops the lazy ReadRuns enumeration after the first run, so later
            // history files are never opened.
            var latest = trained ? ReadRuns(projectPath, modelRoot).FirstOrDefault() : null;
            // Anonymous types compare by value, so Distinct removes repeats by name and version;
            // for example, the same model picked for two structures counts once. Only the first
            // choice is returned, together with the distinct count.
            var selections = selected ? ReadSelections(projectPath).Select(choice => new { choice.Name, choice.Version }).Distinct().ToArray() : null;
            return new
            {
                TrainedModel = latest == null ? null : new { Name = Text(latest["modelName"]), Version = Text(latest["version"]) },
                SelectedModels = selections?.Take(1).ToArray(),
                SelectedModelCount = selections?.Length
            };
        }

        /// <summary>
        /// Without trained, returns every selection, including structure labels and repeats;
        /// otherwise returns every completed run, using its stored settings or, failing that,
        /// settings rebuilt from reproducibility or custom_data.
        /// </summary>
        internal static object ReadDetails(string projectPath, string modelRoot, bool trained)
        {
            if (!trained)
                return new { SelectedModels = ReadSelections(projectPath) };

            var runs = ReadRuns(projectPath, modelRoot, true)
                .Select(run => new
                {
                    Name = Text(run["modelName"]),
                    Version = Text(run["version"]),
                    StartedAt = Text(run["startedAt"]),
                    ModelType = Text(run["modelType"]),
                    Settings = run["settings"] as JObject ?? ReadRunSettings(run)
                })
                .ToArray();
            return new { Runs = runs };
        }

        internal static void RecordTrainingRun(string projectPath, Guid projectId, JObject status, JObject parameters, string version)
        {
            // The jobId must parse as a GUID because it is part of the record's file name.
            if (!IsCompletedRun(status, projectPath) || !Guid.TryParse(Text(status["jobId"]), out var jobId))
                return;
            var folder = Path.Combine(projectPath, HistoryFolder);
            Directory.CreateDirectory(folder);
            var path = GetHistoryPath(folder, status, jobId);
            // The path depends only on startedAt and jobId, so an existing file means this run is
            // already recorded.
            if (File.Exists(path))
                return;

            var run = new JObject();
            foreach (var field in RunFields)
            {
                var value = status[field];
                if (value != null)
                    run[field] = value.DeepClone();
            }
            // projectId is always overwritten with the caller's id, whatever the status held.
            run["projectId"] = projectId.ToString();
            run["version"] = version;
            // Settings combine the status's effective settings with the requested advanced
            // settings and base model version from the parameters; the key is left out when none
            // exists.
            var settings = ReadRunSettings(status) ?? new JObject();
            if (parameters?["advancedSettings"] is JObject requested)
                settings["Requested settings"] = requested.DeepClone();
            var baseVersion = Text(parameters?["metaData"]?["versionName"]);
            if (baseVersion != null)
                settings["Base model version"] = baseVersion;
            if (settings.HasValues)
                run["settings"] = settings;
            // The record is written to a .tmp file first and then moved, so it appears under its
            // .json name only once it is complete.
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, run.ToString(Formatting.None));
            File.Move(tempPath, path);
        }

        /// <summary>
        /// Copies the run currently described by training_status.json into history, reading the
        /// detail fields so its settings are kept, and looks up its version from the
        /// published-version file.
        /// </summary>
        internal static void PreservePreviousRun(string projectPath, string modelRoot, Guid projectId)
        {
            var run = ReadFields(Path.Combine(projectPath, StatusFile), RunDetailFields);
            if (IsCompletedRun(run, projectPath))
                RecordTrainingRun(projectPath, projectId, run, null, ReadPublishedVersion(modelRoot, run));
        }

        /// <summary>
        /// A missing or unreadable folder yields an empty list rather than an error.
        /// </summary>
        private static string[] ReadHistoryPaths(string folder)
        {
            try
            {
                return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : Array.Empty<string>();
            }
            catch (IOException) { return Array.Empty<string>(); }
            catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
        }

        private static string ReadPublishedVersion(string modelRoot, JObject run)
        {
            var name = Text(run["modelName"]);
            // Names containing invalid file-name characters are rejected, so the model name cannot
            // change the path's shape.
            if (name == null || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Guid.TryParse(Text(run["jobId"]), out var jobId))
                return null;
            // The "Custom - " prefix is added only once; for example, "Cells" and "Custom - Cells"
            // both map to folder "Custom - Cells", then to monitor_checkpoints/<jobId as 32 hex
            // digits>/published-version.txt.
            var folderName = name.StartsWith("Custom - ", StringComparison.OrdinalIgnoreCase) ? name : "Custom - " + name;
            foreach (var model in new[] { "unverified_models", "verified_models" })
            {
                var path = Path.Combine(modelRoot, model, folderName, "monitor_checkpoints", jobId.ToString("N"), "published-version.txt");
                try
                {
                    if (!File.Exists(path))
                        continue;
                    var value = File.ReadAllText(path).Trim();
                    // Only all-digit text of at least three characters counts as a version;
                    // anything else falls through to the next model folder.
                    if (value.Length >= 3 && value.All(c => c >= '0' && c <= '9'))
                        return value;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return null;
        }

        private static JObject ReadMatchingRun(string folder, JObject status, string[] fields)
        {
            var path = FindRunRecordPath(folder, status);
            return path == null ? null : ReadFields(path, fields);
        }

        /// <summary>
        /// Returns null when jobId is missing or not a GUID.
        /// </summary>
        internal static string FindRunRecordPath(string folder, JObject status)
        {
            return Guid.TryParse(Text(status?["jobId"]), out var jobId) ? GetHistoryPath(folder, status, jobId) : null;
        }

        private static IEnumerable<JObject> ReadRuns(string projectPath, string modelRoot, bool details = false)
        {
            var status = ReadFields(Path.Combine(projectPath, StatusFile), details ? RunDetailFields : RunFields);
            var folder = Path.Combine(projectPath, HistoryFolder);
            var fields = details ? HistoryDetailFields : HistoryFields;
            // The current status counts only when it is a completed run; its history copy is
            // preferred when complete because it also carries version and settings.
            bool countedCurrent = IsCompletedRun(status, projectPath);
            if (countedCurrent)
            {
                var matchingRun = ReadMatchingRun(folder, status, fields);
                var current = IsCompletedRun(matchingRun, projectPath) ? matchingRun : status;
                // modelName always comes from the status file, replacing the name in the history
                // copy.
                current["modelName"] = status["modelName"].DeepClone();
                if (Text(current["version"]) == null)
                    current["version"] = ReadPublishedVersion(modelRoot, current);
                yield return current;
                // Summary mode stops after the current run.
                if (!details)
                    yield break;
            }
            // File names start with zero-padded ticks, so descending name order is newest first.
            foreach (var path in ReadHistoryPaths(folder).OrderByDescending(Path.GetFileName))
            {
                var run = ReadFields(path, fields);
                // The history record of the current job is skipped because it was already yielded.
                if (IsCompletedRun(run, projectPath) && (!countedCurrent || Text(status["jobId"]) != Text(run["jobId"])))
                    yield return run;
            }
        }

        /// <summary>
        /// The file name is the startedAt UTC ticks padded to 19 digits, a dash and the 32-digit
        /// job id; an unparsable startedAt gives ticks 0, that is 19 zeros, which sorts as oldest.
        /// </summary>
        private static string GetHistoryPath(string folder, JObject run, Guid jobId)
        {
            long ticks = DateTimeOffset.TryParse(Text(run["startedAt"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var start)
                ? start.UtcDateTime.Ticks : 0;
            return Path.Combine(folder, $"{ticks:D19}-{jobId:N}.json");
        }

        /// <summary>
        /// A run counts only when trainingFinished and trainingSuccessful are real JSON booleans
        /// set to true, datasetOnly is not true, and modelName has text; a string "true" does not
        /// pass.
        /// </summary>
        private static bool IsCompletedRun(JObject status, string projectPath)
        {
            var projectId = Text(status?["projectId"]);
            return status != null
                && status["trainingFinished"]?.Type == JTokenType.Boolean
                && status["trainingFinished"].Value<bool>()
                && status["trainingSuccessful"]?.Type == JTokenType.Boolean
                && status["trainingSuccessful"].Value<bool>()
                && !(status["datasetOnly"]?.Type == JTokenType.Boolean && status["datasetOnly"].Value<bool>())
                && Text(status["modelName"]) != null
                && (projectId == null || (Guid.TryParse(projectId, out var owningProject) && owningProject == Guid.Parse(Path.GetFileName(projectPath))));
        }

        /// <summary>
        /// Prefers reproducibility.training_params; otherwise uses custom_data minus its two
        /// metrics entries, returning null when nothing remains.
        /// </summary>
        private static JObject ReadRunSettings(JObject status)
        {
            var parameters = (status["reproducibility"] as JObject)?["training_params"] as JObject;
            if (parameters != null && parameters.HasValues)
                return new JObject { ["Effective settings"] = parameters.DeepClone() };
            if (!(status["custom_data"] is JObject metadata) || !metadata.HasValues)
                return null;
            var saved = (JObject)metadata.DeepClone();
            saved.Remove("train_metrics");
            saved.Remove("validation_metrics");
            return saved.HasValues ? new JObject { ["Saved model metadata"] = saved } : null;
        }

        private static List<ModelSelection> ReadSelections(string projectPath)
        {
            var selections = new List<ModelSelection>();
            var project = ReadFields(Path.Combine(projectPath, "project.json"), "FormDataAICockpit");
            var rawForm = project?["FormDataAICockpit"];
            JObject form;
            try
            {
                // FormDataAICockpit may be stored as an object or as JSON text; a missing value
                // parses as an empty object and unparsable text yields no selections.
                form = rawForm as JObject ?? JObject.Parse(Text(rawForm) ?? "{}");
            }
            catch (JsonException)
            {
                return selections;
            }
            // Each object-valued property is one structure, labelled by fullStructure.label in any
            // letter case or else by the property name.
            foreach (var property in form.Properties().Where(p => p.Value is JObject))
            {
                var settings = (JObject)property.Value;
                var structure = Text((settings["fullStructure"] as JObject)?.GetValue("label", StringComparison.OrdinalIgnoreCase)) ?? property.Name;
                var selectedModel = Text(settings["selectedModel"]);
                if (selectedModel != null)
                {
                    // The primary model's version comes from its own entry under models first,
                    // then from the structure-level selectedVersion.
                    var parameters = (settings["models"] as JObject)?[selectedModel] as JObject;
                    selections.Add(new ModelSelection
                    {
                        Name = selectedModel,
                        Version = Text(parameters?["selectedVersion"]) ?? Text(settings["selectedVersion"]),
                        Structure = structure
                    });
                }
                var secondaryModel = Text(settings["selectedSecondaryModel"]);
                if (secondaryModel != null)
                    selections.Add(new ModelSelection
                    {
                        Name = secondaryModel,
                        Version = Text(settings["selectedSecondaryVersion"]),
                        Structure = structure
                    });
            }
            return selections;
        }

        /// <summary>
        /// Only strings and integers count, and blank text gives null; for example, integer 5 gives
        /// "5" while a boolean gives null.
        /// </summary>
        private static string Text(JToken value)
        {
            if (value?.Type != JTokenType.String && value?.Type != JTokenType.Integer)
                return null;
            var text = value.ToString();
            return !string.IsNullOrWhiteSpace(text) ? text : null;
        }

        /// <summary>
        /// Streams the top-level object and keeps only the listed keys, matched in any letter case
        /// but stored under the listed spelling, skipping other values unparsed. Returns null for a
        /// missing file, a non-object root, truncated input, or I/O, access or JSON errors.
        /// </summary>
        private static JObject ReadFields(string path, params string[] fields)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                // Shared read, write and delete access lets the file be read while another process
                // writes or replaces it, and DateParseHandling.None keeps date strings as the
                // original text for Text and DateTimeOffset.TryParse.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new JsonTextReader(new StreamReader(stream)) { DateParseHandling = DateParseHandling.None })
                {
                    if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                        return null;
                    var result = new JObject();
                    while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
                    {
                        var name = (string)reader.Value;
                        var field = fields.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
                        if (!reader.Read())
                            return null;
                        if (field == null)
                            reader.Skip();
                        else
                        {
                            result[field] = JToken.ReadFrom(reader);
                            // Reading stops once every listed key has been found, so the rest of a
                            // large file is never parsed.
                            if (result.Count == fields.Length)
                                break;
                        }
                    }
                    return result;
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (JsonException) { return null; }
        }
    }
}
