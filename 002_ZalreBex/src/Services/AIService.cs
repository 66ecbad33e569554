/*
 * Manages custom AI model files on disk and their catalog entries: it promotes trained checkpoints
 * from an unverified_models tree into a verified_models tree, deletes models, and reads back GPU
 * usage and training metrics. AddCustomAIModel drives promotion through
 * MoveCustomModelCheckpoints, MoveFileSafely, MoveDirectorySafely and DeleteDirectorySafely,
 * numbering checkpoints with NextCheckpointVersion and marking the model verified in
 * unverified_models/data.json. DeleteCustomAIModel finds verified weights through
 * ResolveVerifiedModelWeightsPath and GetWeightsNameCandidates. IsInsideFolder keeps names passed
 * in from pointing outside the folder they were joined to. Public methods report failures through
 * AIValidationResponse or a found flag rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Models;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Net.NetworkInformation;
using NLog;
using System.Security.Cryptography;
using System.Linq;

namespace ZalreBex.Services
{
    /// <summary>
    /// Keeps no state between calls except modelsFolder; every method builds its own paths from the
    /// arguments it receives.
    /// </summary>
    public class AIService : IAIService
    {
        /// <summary>
        /// Used only by DeleteDirectorySafely, to report folders it could not remove.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Written only by the unverified branch of DeleteCustomAIModel and read nowhere in this
        /// class, so it just holds the last folder that branch targeted.
        /// </summary>
        private string modelsFolder;

        /// <summary>
        /// Matches checkpoint file names that start with at least three digits, may have an
        /// underscore suffix of letters, digits or underscores, and end in .pt, ignoring case. For
        /// example, 007.pt and 012_best.pt match, while 07.pt, best_model.pt and 007-a.pt do not.
        /// </summary>
        internal static readonly System.Text.RegularExpressions.Regex VersionedCheckpoint =
            new System.Text.RegularExpressions.Regex(
                "^(?<number>[0-9]{3,})(?:_[a-z0-9_]+)?\\.pt$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns one more than the highest version number among the directory's versioned .pt
        /// names and the reserved strings, zero-padded to at least three digits. Example: with
        /// 001.pt, 004_last.pt and best.pt present and reserved holding "006", the numbers are 1, 4
        /// and 6, so the result is "007". An empty directory with no reserved values gives "001".
        /// Only the top directory is scanned, and it must exist.
        /// </summary>
        internal static string NextCheckpointVersion(
            string directory,
            System.Collections.Generic.IEnumerable<string> reserved = null)
        {
            // Only the file name is matched, so the folder part of the path never affects the
            // number.
            var values = System.IO.Directory.GetFiles(directory, "*.pt")
                .Select(file => VersionedCheckpoint.Match(System.IO.Path.GetFileName(file)))
                .Where(match => match.Success)
                .Select(match => match.Groups["number"].Value);
            // A null reserved list counts as empty. A value that is not an integer, or is too
            // large for int, counts as 0. DefaultIfEmpty keeps Max from throwing when nothing
            // matched.
            int next = (reserved ?? System.Linq.Enumerable.Empty<string>())
                .Concat(values)
                .Select(value => int.TryParse(value, out var number) ? number : 0)
                .DefaultIfEmpty(0)
                .Max() + 1;
            // D3 pads to three digits but never truncates, so version 1000 comes out as "1000".
            return next.ToString("D3", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tells whether path resolves to a location strictly below baseFolder once both are made
        /// absolute, which collapses any .. segments. A separator is forced onto the end of the
        /// root, so a sibling such as models2 is not taken as inside models. The base folder itself
        /// is not counted as inside either. An empty or null base means the current directory, and
        /// the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts ASCII digits only. An empty string returns true because the loop never runs;
        /// GetWeightsNameCandidates drops the empty results that follow from this.
        /// </summary>
        private bool IsDigitsOnly(string str)
        {
            foreach (char c in str)
            {
                if (c < '0' || c > '9')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds, in priority order, the file stems a requested weights version may be stored
        /// under, with blanks and case-insensitive duplicates removed. Example: "v007.pt" yields
        /// v007, then 007 without the v, then 7 with leading zeros dropped, then 007 again from the
        /// D3 form, which Distinct removes. Input "7" gives 7 and 007. A null or blank input gives
        /// an empty list.
        /// </summary>
        private System.Collections.Generic.List<string> GetWeightsNameCandidates(string weightsName)
        {
            var candidates = new System.Collections.Generic.List<string>();
            if (string.IsNullOrWhiteSpace(weightsName))
                return candidates;

            // normalize input like "v007", "7", "007", "007.pt"
            string raw = weightsName.Trim();
            // The extension is stripped so the caller can append .pt to every candidate without
            // doubling it.
            if (raw.EndsWith(".pt", StringComparison.OrdinalIgnoreCase))
                raw = raw.Substring(0, raw.Length - 3);

            if (!string.IsNullOrWhiteSpace(raw))
                candidates.Add(raw);

            string withoutV = raw;
            if (withoutV.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                withoutV = withoutV.Substring(1).Trim();
                if (!string.IsNullOrWhiteSpace(withoutV))
                    candidates.Add(withoutV);
            }

            // Numeric forms are added only when what remains is all digits, so a name like
            // best_model stays as its single raw candidate.
            if (IsDigitsOnly(withoutV))
            {
                // TrimStart on "000" yields an empty string, which the final filter removes; the
                // D3 form still supplies "000".
                candidates.Add(withoutV.TrimStart('0'));
                // TryParse fails on digit runs too large for int, so very long numbers get no
                // padded form.
                if (int.TryParse(withoutV, out int n))
                    candidates.Add(n.ToString("D3"));
            }

            return candidates
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Looks for an existing .pt file for the given model and version under modelPath/modelName
        /// and returns its full path. It returns null when the model folder is missing or lies
        /// outside modelPath, or when no candidate file exists. The model root is searched first,
        /// then the class, instance_seg and od subfolders that AddCustomAIModel stores checkpoints
        /// in. Within each folder the name candidates are tried in order, and the first existing
        /// file wins.
        /// </summary>
        private string ResolveVerifiedModelWeightsPath(string modelPath, string modelName, string weightsName)
        {
            string modelRoot = System.IO.Path.Combine(modelPath, modelName);
            // A modelName containing .. or an absolute path fails the containment check, so the
            // method returns null before any file lookup.
            if (!IsInsideFolder(modelPath, modelRoot) || !System.IO.Directory.Exists(modelRoot))
                return null;

            var names = GetWeightsNameCandidates(weightsName);
            if (names.Count == 0)
                return null;

            var subfolders = new[] { "", "class", "instance_seg", "od" };
            foreach (var subfolder in subfolders)
            {
                string basePath = string.IsNullOrEmpty(subfolder)
                    ? modelRoot
                    : System.IO.Path.Combine(modelRoot, subfolder);

                if (!System.IO.Directory.Exists(basePath))
                    continue;

                foreach (var name in names)
                {
                    var candidate = System.IO.Path.Combine(basePath, $"{name}.pt");
                    // Each candidate is checked against the model root again because the requested
                    // name is joined into the path unchanged.
                    if (IsInsideFolder(modelRoot, candidate) && System.IO.File.Exists(candidate))
                        return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Recreates sourceDir's whole folder tree under destDir and moves every file through
        /// MoveFileSafely, replacing files of the same name at the destination. It then removes the
        /// emptied source tree. A missing source does nothing.
        /// </summary>
        private void MoveDirectorySafely(string sourceDir, string destDir)
        {
            if (!System.IO.Directory.Exists(sourceDir))
                return;

            System.IO.Directory.CreateDirectory(destDir);

            // Folders are created first so that empty subfolders also appear at the destination,
            // not only those holding files.
            foreach (var dir in System.IO.Directory.GetDirectories(sourceDir, "*", System.IO.SearchOption.AllDirectories))
            {
                var relative = dir.Replace(sourceDir, destDir);
                if (!System.IO.Directory.Exists(relative))
                    System.IO.Directory.CreateDirectory(relative);
            }

            foreach (var file in System.IO.Directory.GetFiles(sourceDir, "*", System.IO.SearchOption.AllDirectories))
            {
                var relativeFile = file.Replace(sourceDir, destDir);
                var destParent = System.IO.Path.GetDirectoryName(relativeFile);
                if (!string.IsNullOrEmpty(destParent) && !System.IO.Directory.Exists(destParent))
                    System.IO.Directory.CreateDirectory(destParent);
                MoveFileSafely(file, relativeFile);
            }

            // Removal goes through DeleteDirectorySafely, so a source folder that stays locked is
            // logged and left behind instead of failing the move.
            DeleteDirectorySafely(sourceDir);
        }

        /// <summary>
        /// Moves one file, overwriting any file already at destPath and creating its parent folder.
        /// A null, blank or missing source throws FileNotFoundException. A move that hits
        /// IOException or UnauthorizedAccessException, such as from a file still held open, is
        /// retried up to ten times, with waits growing by 200 ms per attempt (200 up to 1800 ms,
        /// about 9 s in total). The exception from the tenth attempt is not caught by the filters
        /// and reaches the caller.
        /// </summary>
        private void MoveFileSafely(string sourcePath, string destPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new System.IO.FileNotFoundException("Model source path is empty.");

            if (!System.IO.File.Exists(sourcePath))
                throw new System.IO.FileNotFoundException("Model file was not found.", sourcePath);

            var destDir = System.IO.Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(destDir) && !System.IO.Directory.Exists(destDir))
                System.IO.Directory.CreateDirectory(destDir);

            const int maxAttempts = 10;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Deleting first lets the move replace an existing destination, since
                    // File.Move without an overwrite flag fails when the target exists.
                    if (System.IO.File.Exists(destPath))
                        System.IO.File.Delete(destPath);

                    System.IO.File.Move(sourcePath, destPath);
                    return;
                }
                catch (System.IO.IOException) when (attempt < maxAttempts)
                {
                    System.Threading.Thread.Sleep(200 * attempt);
                }
                catch (System.UnauthorizedAccessException) when (attempt < maxAttempts)
                {
                    System.Threading.Thread.Sleep(200 * attempt);
                }
            }

            // Final fallback: copy then delete source.
            if (System.IO.File.Exists(destPath))
                System.IO.File.Delete(destPath);
            System.IO.File.Copy(sourcePath, destPath, true);
            try
            {
                System.IO.File.Delete(sourcePath);
            }
            catch (System.IO.IOException) { }
            catch (System.UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Variant of MoveFileSafely for optional files: a blank or absent source is skipped
        /// silently instead of throwing.
        /// </summary>
        private void MoveFileIfExists(string sourcePath, string destPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !System.IO.File.Exists(sourcePath))
                return;

            MoveFileSafely(sourcePath, destPath);
        }

        /// <summary>
        /// Moves the .hsa.json metadata that belongs to a checkpoint renamed on promotion. The
        /// sidecar named after the old stem moves first, under the new stem; for example,
        /// best.hsa.json becomes 003.hsa.json when best.pt becomes 003.pt. Next,
        /// best_model.hsa.json moves under its own name, and then any other .hsa.json files move
        /// unchanged. A blank or missing source folder does nothing.
        /// </summary>
        private void MoveLegacySidecarMetadata(string sourceDir, string destDir, string sourceStem, string destStem)
        {
            if (string.IsNullOrWhiteSpace(sourceDir) || !System.IO.Directory.Exists(sourceDir))
                return;

            System.IO.Directory.CreateDirectory(destDir);

            MoveFileIfExists(
                System.IO.Path.Combine(sourceDir, $"{sourceStem}.hsa.json"),
                System.IO.Path.Combine(destDir, $"{destStem}.hsa.json"));

            MoveFileIfExists(
                System.IO.Path.Combine(sourceDir, "best_model.hsa.json"),
                System.IO.Path.Combine(destDir, "best_model.hsa.json"));

            // The wildcard list is taken after the first two moves, so those files are no longer
            // found here and the renamed sidecar does not arrive under its old name.
            foreach (var csv in System.IO.Directory.GetFiles(sourceDir, "*.hsa.json"))
            {
                var name = System.IO.Path.GetFileName(csv);
                MoveFileIfExists(csv, System.IO.Path.Combine(destDir, name));
            }
        }

        /// <summary>
        /// Moves a trained model's checkpoints and their metadata sidecars from the folder of
        /// source into destination. If source itself is not a versioned name (for example best.pt),
        /// only that file moves, renamed to legacyFileName, along with its sidecars via
        /// MoveLegacySidecarMetadata. Otherwise every versioned .pt file in the source folder moves
        /// under its own name.
        /// </summary>
        private void MoveCustomModelCheckpoints(
            string source,
            string destination,
            string legacyFileName)
        {
            string sourceDir = System.IO.Path.GetDirectoryName(source);
            // Versioned checkpoints in the source folder are listed once, in case-insensitive name
            // order, before anything is moved.
            var checkpoints = System.IO.Directory.GetFiles(sourceDir, "*.pt")
                .Where(file => VersionedCheckpoint.IsMatch(System.IO.Path.GetFileName(file)))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (!VersionedCheckpoint.IsMatch(System.IO.Path.GetFileName(source)))
            {
                MoveFileSafely(source, System.IO.Path.Combine(destination, legacyFileName));
                MoveLegacySidecarMetadata(sourceDir, destination, System.IO.Path.GetFileNameWithoutExtension(source), System.IO.Path.GetFileNameWithoutExtension(legacyFileName));
                return;
            }

            // When exactly one versioned checkpoint exists, a shared best_model.hsa.json becomes
            // its metadata (for example, 004.pt gets 004.hsa.json), unless that checkpoint already
            // has its own sidecar. With two or more checkpoints, this method leaves the shared
            // file in the source folder.
            string selectedMetadataFile = System.IO.Path.Combine(sourceDir, "best_model.hsa.json");
            if (System.IO.File.Exists(selectedMetadataFile) && checkpoints.Length == 1)
            {
                string targetMetadata = System.IO.Path.ChangeExtension(checkpoints[0], ".hsa.json");
                if (!System.IO.File.Exists(targetMetadata))
                    MoveFileSafely(selectedMetadataFile, targetMetadata);
            }

            // OrderBy on a bool puts false first, so checkpoints with an underscore suffix, such
            // as 005_last.pt, move before plain ones such as 005.pt. The sort is stable, so name
            // order holds within each group.
            foreach (string checkpoint in checkpoints.OrderBy(file => System.IO.Path.GetFileNameWithoutExtension(file).IndexOf('_') < 0))
            {
                string destinationFile = System.IO.Path.Combine(destination, System.IO.Path.GetFileName(checkpoint));
                // The sidecar moves before its checkpoint, and only if it exists.
                MoveFileIfExists(
                    System.IO.Path.ChangeExtension(checkpoint, ".hsa.json"),
                    System.IO.Path.ChangeExtension(destinationFile, ".hsa.json"));
                MoveFileSafely(checkpoint, destinationFile);
            }
        }

        /// <summary>
        /// Deletes a folder recursively, retrying up to five times with waits of 200, 400, 600 and
        /// 800 ms when files are locked or access is denied. After the fifth failure it logs a
        /// warning and returns without throwing, so the call alone does not tell whether the folder
        /// is gone. Other exception types propagate, and a blank or missing path does nothing.
        /// </summary>
        private void DeleteDirectorySafely(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path))
                return;

            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    System.IO.Directory.Delete(path, true);
                    return;
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
                {
                    if (attempt == 5)
                    {
                        Logger.Warn(ex, "Left leftover files in {0} (file still in use)", path);
                        return;
                    }

                    System.Threading.Thread.Sleep(200 * attempt);
                }
            }
        }

        /// <summary>
        /// Purges model rows whose ValidationLoss and Epochs are both zero, saving after each
        /// removal. It then returns the AIModels set as an unexecuted query on the same context, so
        /// the caller's filtering and enumeration run against the database after the purge.
        /// </summary>
        public IQueryable<ZalreBex.Database.Models.AIModel> GetCustomAIModel()
        {
            DatabaseContext db = DatabaseContext.Create();

            // ToList loads the rows first so that removing entities does not disturb the
            // enumeration.
            foreach (ZalreBex.Database.Models.AIModel model in db.AIModels.ToList())
            {
                if (model.ValidationLoss == 0 && model.Epochs == 0)
                {
                    db.AIModels.Remove(model);
                    db.SaveChanges();
                }
            }

            return db.AIModels;
        }

        /// <summary>
        /// Promotes a trained model into the verified tree. verifiedAIModel is JSON for
        /// ZalreBex.Models.AIModel: its Name picks the folder and catalog entry, and its SourcePath
        /// points at the trained checkpoint. The model type read from unverified_models/data.json
        /// picks the target: segmentation goes to the model root, classification to class, instance
        /// segmentation to instance_seg, and any other value to od. Afterwards the catalog entry is
        /// marked verified and the unverified folder is removed. Any exception comes back as the
        /// response text with Successful false, and moves already done by then stay done.
        /// </summary>
        public AIValidationResponse AddCustomAIModel(string verifiedAIModel, string customModelPath)
        {
            AIValidationResponse response = new AIValidationResponse();

            try
            {
                ZalreBex.Models.AIModel verifiedModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ZalreBex.Models.AIModel>(verifiedAIModel);

                string verifiedPath = customModelPath + "/verified_models/" + verifiedModel.Name;
                string unverifiedPath = customModelPath + "/unverified_models/" + verifiedModel.Name;

                if (!System.IO.Directory.Exists(verifiedPath))
                {
                    System.IO.Directory.CreateDirectory(verifiedPath);
                }

                // This version is computed from the model root and is used only by the
                // segmentation branch. The other branches number their own subfolder
                // independently; for example, a root holding 001.pt and 002.pt gives 003.pt here.
                string fileName = NextCheckpointVersion(verifiedPath) + ".pt";

                string jsonFilePath = customModelPath + "/unverified_models/data.json";
                string jsonContent = System.IO.File.ReadAllText(jsonFilePath);
                JArray jsonArray = JArray.Parse(jsonContent);

                // Catalog entries match on exact, case-sensitive name. Only the first matching
                // entry, and the first element of its versions array, are consulted.
                JObject model = jsonArray.OfType<JObject>()
                    .FirstOrDefault(model => model["name"]?.Value<string>() == verifiedModel.Name);
                string modelType = model?["versions"]?.FirstOrDefault()?["modeltype"]?.Value<string>();

                // A missing entry, missing versions or an empty modeltype all end here, before any
                // file is moved.
                if (string.IsNullOrEmpty(modelType))
                {
                    throw new InvalidDataException("The unverified model is missing from the catalog.");
                }

                // Training metrics are looked for in a metrics folder next to the source
                // checkpoint. GetDirectoryName returns null for a root or null path, which leaves
                // metricsFolder null and skips the metrics moves.
                var unverifiedMetrics = System.IO.Path.GetDirectoryName(verifiedModel.SourcePath);
                var metricsFolder = unverifiedMetrics != null
                    ? System.IO.Path.Combine(unverifiedMetrics, "metrics")
                    : null;

                // Type strings are compared exactly and case-sensitively, so any spelling not
                // listed below falls through to the od branch.
                if (modelType == "segmentation")
                {
                    MoveCustomModelCheckpoints(verifiedModel.SourcePath, verifiedPath, fileName);
                    if (!string.IsNullOrEmpty(metricsFolder) && System.IO.Directory.Exists(metricsFolder))
                    {
                        var destMetrics = System.IO.Path.Combine(verifiedPath, "metrics");
                        MoveDirectorySafely(metricsFolder, destMetrics);
                    }
                }
                else if (modelType == "classification")
                {
                    if (!System.IO.Directory.Exists(customModelPath + "/verified_models/" + verifiedModel.Name + "/class"))
                        System.IO.Directory.CreateDirectory(customModelPath + "/verified_models/" + verifiedModel.Name + "/class");

                    MoveCustomModelCheckpoints(
                        verifiedModel.SourcePath,
                        System.IO.Path.Combine(verifiedPath, "class"),
                        NextCheckpointVersion(System.IO.Path.Combine(verifiedPath, "class")) + ".pt");
                    if (!string.IsNullOrEmpty(metricsFolder) && System.IO.Directory.Exists(metricsFolder))
                    {
                        var destMetrics = System.IO.Path.Combine(verifiedPath, "class", "metrics");
                        MoveDirectorySafely(metricsFolder, destMetrics);
                    }
                }
                else if (modelType == "instance segmentation")
                {

                    if (!System.IO.Directory.Exists(customModelPath + "/verified_models/" + verifiedModel.Name + "/instance_seg"))
                        System.IO.Directory.CreateDirectory(customModelPath + "/verified_models/" + verifiedModel.Name + "/instance_seg");

                    MoveCustomModelCheckpoints(
                        verifiedModel.SourcePath,
                        System.IO.Path.Combine(verifiedPath, "instance_seg"),
                        NextCheckpointVersion(System.IO.Path.Combine(verifiedPath, "instance_seg")) + ".pt");
                    // Instance segmentation training also leaves config.py and None.log.json
                    // beside the checkpoint; each is moved into instance_seg when present.
                    if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(verifiedModel.SourcePath), "config.py")))
                        MoveFileSafely(
                            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(verifiedModel.SourcePath), "config.py"),
                            System.IO.Path.Combine(verifiedPath, "instance_seg/config.py"));
                    if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(verifiedModel.SourcePath), "None.log.json")))
                        MoveFileSafely(
                            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(verifiedModel.SourcePath), "None.log.json"),
                            System.IO.Path.Combine(verifiedPath, "instance_seg/None.log.json"));

                    if (!string.IsNullOrEmpty(metricsFolder) && System.IO.Directory.Exists(metricsFolder))
                    {
                        var destMetrics = System.IO.Path.Combine(verifiedPath, "instance_seg", "metrics");
                        MoveDirectorySafely(metricsFolder, destMetrics);
                    }
                }
                else
                {
                    // Default branch for every model type not matched above; it moves the same
                    // extra files as the instance segmentation branch, into od.
                    if (!System.IO.Directory.Exists(customModelPath + "/verified_models/" + verifiedModel.Name + "/od"))
                        System.IO.Directory.CreateDirectory(customModelPath + "/verified_models/" + verifiedModel.Name + "/od");

                    MoveCustomModelCheckpoints(
                        verifiedModel.SourcePath,
                        System.IO.Path.Combine(verifiedPath, "od"),
                        NextCheckpointVersion(System.IO.Path.Combine(verifiedPath, "od")) + ".pt");
                    MoveFileIfExists(
                        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(verifiedModel.SourcePath), "config.py"),
                        System.IO.Path.Combine(verifiedPath, "od/config.py"));
                    MoveFileIfExists(
                        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(verifiedModel.SourcePath), "None.log.json"),
                        System.IO.Path.Combine(verifiedPath, "od/None.log.json"));

                    if (!string.IsNullOrEmpty(metricsFolder) && System.IO.Directory.Exists(metricsFolder))
                    {
                        var destMetrics = System.IO.Path.Combine(verifiedPath, "od", "metrics");
                        MoveDirectorySafely(metricsFolder, destMetrics);
                    }
                }

                // update status in json catalog
                if (model != null)
                {
                    // The verified flag is written only after every move has succeeded. Any
                    // earlier exception skips the catalog update.
                    model["verified"] = true;
                }
                // The whole catalog is rewritten, indented, from the parsed array. Other entries
                // keep their content but not their original formatting.
                System.IO.File.WriteAllText(
                    jsonFilePath,
                    jsonArray.ToString(Newtonsoft.Json.Formatting.Indented));

                // Success is set before the unverified folder is removed because
                // DeleteDirectorySafely does not throw on locked files; leftovers are only logged.
                response.Successful = true;
                response.Information = "Successfully added Custom AI Model!";
                string unverifiedModelFolder = customModelPath + "/unverified_models/" + verifiedModel.Name;
                // This also removes anything the moves above did not take, such as a
                // best_model.hsa.json shared by several checkpoints.
                DeleteDirectorySafely(unverifiedModelFolder);
            }
            catch (Exception ex)
            {
                response.Successful = false;
                // The full exception text, including the stack trace, becomes the response
                // message.
                response.Information = ex.ToString();
            }

            return response;
        }

        /// <summary>
        /// Deletes a custom model in one of two ways, chosen by whether modelPath contains the text
        /// unverified. For the unverified tree, selectedAIModel is a plain folder name and the
        /// whole folder is removed. Otherwise selectedAIModel is JSON for ZalreBex.Models.AIModel,
        /// and only the checkpoint matching Name and WeightsName is deleted, together with its
        /// .hsa.json sidecar. The model folder goes too once no .pt file remains anywhere below it.
        /// </summary>
        public AIValidationResponse DeleteCustomAIModel(string selectedAIModel, string modelPath)
        {
            AIValidationResponse response = new AIValidationResponse();

            try
            {

                // A plain, case-sensitive substring test on the whole path.
                if (modelPath.Contains("unverified"))
                {
                    modelsFolder = System.IO.Path.Combine(modelPath, selectedAIModel);
                    // A name that resolves outside modelPath, or one that is empty and resolves to
                    // modelPath itself, is reported as not found.
                    if (!IsInsideFolder(modelPath, modelsFolder))
                    {
                        response.Information = $"AI Model not found: {selectedAIModel}";
                        response.Successful = false;
                        return response;
                    }
                    // A folder that is already missing still counts as a successful delete.
                    if (System.IO.Directory.Exists(modelsFolder))
                    {
                        System.IO.Directory.Delete(modelsFolder, true);
                    }
                    response.Information = "Successfully deleted Custom AI Model!";
                    response.Successful = true;
                }
                else
                {
                    ZalreBex.Models.AIModel aiModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ZalreBex.Models.AIModel>(selectedAIModel);

                    // Null comes back when nothing matches. File.Exists(null) is false, so that
                    // case reaches the not-found branch.
                    string filePath = ResolveVerifiedModelWeightsPath(modelPath, aiModel.Name, aiModel.WeightsName);

                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                        // File.Delete does nothing when the sidecar does not exist, so checkpoints
                        // without metadata still delete.
                        System.IO.File.Delete(System.IO.Path.ChangeExtension(filePath, ".hsa.json"));

                        // Versions stand side by side in the model's folder, which goes with the last one.
                        string modelFolder = System.IO.Path.Combine(modelPath, aiModel.Name);
                        // The search covers the class, instance_seg and od subfolders, so the
                        // folder stays while any version of any type remains.
                        if (!System.IO.Directory.EnumerateFiles(modelFolder, "*.pt", System.IO.SearchOption.AllDirectories).Any())
                            System.IO.Directory.Delete(modelFolder, true);

                        response.Information = $"Successfully deleted Custom AI Model: {aiModel.Name} V {aiModel.WeightsName}";
                        response.Successful = true;
                    }
                    else
                    {
                        response.Information = $"AI Model not found: {aiModel.Name} V {aiModel.WeightsName}";
                        response.Successful = false;
                    }
                }
            }
            catch (Exception ex)
            {
                response.Information = ex.ToString();
                response.Successful = false;
            }

            return response;
        }

        /// <summary>
        /// Fills the response for a selected model from an array holding a model name and a weights
        /// name. Names containing Hyper get Information set to Hyper; any other model gets the .h5
        /// path under verified_models. Both cases set Model, and set Weight with .h5 appended. An
        /// array shorter than two elements throws inside the try and is returned as a failure.
        /// </summary>
        public AIValidationResponse GetSelectedModelSourcepath(string[] selectedAIModel, string customModelPath)
        {
            AIValidationResponse response = new AIValidationResponse();

            try
            {
                // Contains is case-sensitive and matches Hyper anywhere in the name.
                if (selectedAIModel[0].Contains("Hyper"))
                {
                    response.Information = "Hyper";
                    response.Successful = true;
                    response.Model = selectedAIModel[0];
                    response.Weight = selectedAIModel[1] + ".h5";
                }
                else
                {
                    response.Information = $"{customModelPath}/verified_models/{selectedAIModel[0]}/{selectedAIModel[1]}.h5";
                    response.Successful = true;
                    response.Model = selectedAIModel[0];
                    response.Weight = selectedAIModel[1] + ".h5";
                }
            }
            catch (Exception ex)
            {
                response.Information = ex.ToString();
                response.Successful = false;
            }

            return response;
        }

        /// <summary>
        /// Reports per-GPU figures by running nvidia-smi synchronously, parsing its CSV output, and
        /// wrapping the result in a completed task. The result is always an object with a gpus
        /// list. The list is empty if the tool is absent, exits with a non-zero code, prints
        /// nothing, or anything throws.
        /// </summary>
        public Task<object> GetGpuUsage()
        {
            var gpus = new List<object>();
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "nvidia-smi",
                    Arguments = "--query-gpu=index,name,utilization.gpu,memory.used,memory.total --format=csv,noheader,nounits",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(psi);
                if (process == null)
                {
                    return Task.FromResult<object>(new { gpus });
                }

                // Both streams are read to the end before waiting for exit; the error text is not
                // used further.
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
                {
                    return Task.FromResult<object>(new { gpus });
                }

                var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    var fields = line.Split(',').Select(f => f.Trim()).ToArray();
                    if (fields.Length < 5)
                    {
                        continue;
                    }

                    var idRaw = fields[0];
                    // Fields are taken from both ends because the name may itself contain commas.
                    // Example: "1, Card A, B, 35, 2048, 8192" splits into six fields, so the name
                    // is fields 1 and 2 rejoined as "Card A, B", with utilization 35, used 2048
                    // and total 8192.
                    var name = string.Join(", ", fields.Skip(1).Take(fields.Length - 4)).Trim();
                    var totalRaw = fields[fields.Length - 1];
                    var usedRaw = fields[fields.Length - 2];
                    var usageRaw = fields[fields.Length - 3];

                    if (string.IsNullOrEmpty(name))
                    {
                        name = $"GPU {idRaw}";
                    }

                    // Unparseable numbers become 0 rather than dropping the GPU. Total memory is
                    // later rounded to one decimal place.
                    if (!double.TryParse(totalRaw, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var memoryTotal))
                    {
                        memoryTotal = 0;
                    }
                    if (!int.TryParse(usageRaw, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var usagePercent))
                    {
                        usagePercent = 0;
                    }
                    // usedPercent receives the memory.used column, which nvidia-smi reports as an
                    // amount of memory rather than a percentage.
                    if (!int.TryParse(usedRaw, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var usedPercent))
                    {
                        usedPercent = 0;
                    }

                    int id;
                    // A non-numeric index falls back to the GPU's position in the list so far.
                    if (!int.TryParse(idRaw, out id))
                    {
                        id = gpus.Count;
                    }

                    gpus.Add(new
                    {
                        id,
                        name,
                        isAvailable = true,
                        memoryTotal = Math.Round(memoryTotal, 1),
                        usagePercent,
                        usedPercent
                    });
                }
            }
            catch
            {
            }

            return Task.FromResult<object>(new { gpus });
        }

        /// <summary>
        /// Returns the parsed training_results.json of a verified model. It returns an object with
        /// found set to false when the inputs are blank, the model folder is missing or outside
        /// verified_models, no file is found, or the file cannot be read or parsed.
        /// </summary>
        public Task<object> GetModelMetrics(string modelName, string version, string customModelPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(customModelPath) || string.IsNullOrWhiteSpace(modelName))
                {
                    return Task.FromResult<object>(new { found = false });
                }

                var verifiedRoot = System.IO.Path.Combine(customModelPath, "verified_models", modelName);
                if (!IsInsideFolder(System.IO.Path.Combine(customModelPath, "verified_models"), verifiedRoot) ||
                    !System.IO.Directory.Exists(verifiedRoot))
                {
                    return Task.FromResult<object>(new { found = false });
                }

                // Fixed locations are tried in this order: the model root (segmentation), then od,
                // instance_seg and class, matching where AddCustomAIModel puts each type's
                // metrics. The first existing file wins.
                var candidatePaths = new[]
                {
                    System.IO.Path.Combine(verifiedRoot, "metrics", "training_results.json"),
                    System.IO.Path.Combine(verifiedRoot, "od", "metrics", "training_results.json"),
                    System.IO.Path.Combine(verifiedRoot, "instance_seg", "metrics", "training_results.json"),
                    System.IO.Path.Combine(verifiedRoot, "class", "metrics", "training_results.json")
                };

                var metricsPath = candidatePaths.FirstOrDefault(System.IO.File.Exists);
                if (metricsPath == null)
                {
                    // Fall back to any folder below the model root that looks like
                    // a metric output directory.
                    try
                    {
                        // The fallback searches all subfolders and accepts only a
                        // training_results.json whose parent folder is named metrics, compared
                        // without case.
                        metricsPath = System.IO.Directory.EnumerateFiles(verifiedRoot, "training_results.json",
                                System.IO.SearchOption.AllDirectories)
                            .FirstOrDefault(p =>
                                string.Equals(System.IO.Path.GetFileName(p), "training_results.json",
                                    StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(p) ?? ""), "metrics",
                                    StringComparison.OrdinalIgnoreCase));
                    }
                    catch
                    {
                        // Ignore directory probing errors and fall back to not found.
                    }
                }

                if (metricsPath == null || !System.IO.File.Exists(metricsPath))
                {
                    return Task.FromResult<object>(new { found = false });
                }

                var raw = System.IO.File.ReadAllText(metricsPath);
                try
                {
                    // Json.NET turns the text into a JObject or JArray, which is returned as it
                    // is. A file holding only null yields null, which is reported as not found.
                    var payload = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(raw);
                    return Task.FromResult<object>(payload ?? new { found = false });
                }
                catch
                {
                    return Task.FromResult<object>(new { found = false });
                }
            }
            catch
            {
                return Task.FromResult<object>(new { found = false });
            }
        }
    }
}
