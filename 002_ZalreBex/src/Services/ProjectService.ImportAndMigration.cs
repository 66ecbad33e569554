/*
 * Handles four jobs on the project store: removing one structure's annotations from every file of
 * a project, finding where a file now lives under a scanned directory tree, importing a zipped
 * bundle of projects under fresh GUIDs, and converting a legacy SQLite Annotations.db into
 * per-file JSON annotation files. An import writes the bundle to a temp file and reads index.json.
 * Each project's inner zip is extracted into its own new folder, its project.json Id is rewritten,
 * and the migration runs on that folder. The migration picks a table, normalises each row's
 * geometry to MultiPolygon coordinates and maps legacy structure ids onto project.json structures.
 * It writes one annotation per structure per file and deletes the database only after every file
 * is written.
 */
using ClosedXML.Excel;
using Coravel.Invocable;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static ZalreBex.Controllers.ProjectController;

namespace ZalreBex.Services
{
    public partial class ProjectService : IProjectService {

        /// <summary>
        /// Returns false when the project model is null or an exception escapes, and true
        /// otherwise, even when no file had an annotation JSON. Each existing annotation file is
        /// read, filtered, rewritten and its scene count entry refreshed, one file at a time.
        /// </summary>
        public bool DeleteAnnotationsByStructure(Guid projectId, int structureId, User user) {
            // Called before any path is built from PROJECTS_PATH.
            UpdatePaths();
            try {
                var projectRes = GetProject(projectId, user);
                var projectModel = projectRes.Item3;
                // A null model in the third tuple item ends the call with false before any file is
                // touched.
                if (projectModel == null) return false;

                foreach (var file in projectModel.Files) {
                    // PROJECTS_PATH is joined to the project id by plain formatting, not
                    // Path.Combine, so this relies on PROJECTS_PATH ending with a separator.
                    string annotationPath = string.Format("{0}{1}/Annotations/{2}.json", PROJECTS_PATH, projectId, file.Id);
                    if (System.IO.File.Exists(annotationPath)) {
                        List<ProjectModel.File.Annotation> annotations = new List<ProjectModel.File.Annotation>();
                        try {
                            string jsonContent = System.IO.File.ReadAllText(annotationPath);
                            // A null deserialisation result becomes an empty list, so the Where
                            // below never sees null.
                            annotations = JsonConvert.DeserializeObject<List<ProjectModel.File.Annotation>>(jsonContent) ?? new List<ProjectModel.File.Annotation>();
                        } catch (Exception) {
                            // Unreadable or malformed JSON is treated as an empty list, so such a
                            // file is rewritten below as an empty array.
                            annotations = new List<ProjectModel.File.Annotation>();
                        }

                        // structIndex is the structure's position in projectModel.Structures; it
                        // stays -1 when the id is absent or the list is null, and is then passed
                        // on as null.
                        int structIndex = -1;
                        try {
                            if (projectModel?.Structures != null) structIndex = projectModel.Structures.FindIndex(s => s.Id == structureId);
                        } catch { }

                        // Keeps only the annotations that AnnotationMatchesStructure rejects for
                        // this id and position.
                        var filtered = annotations.Where(a => !AnnotationMatchesStructure(a, structureId, structIndex < 0 ? null : structIndex)).ToList();

                        // The file is rewritten even when nothing was removed.
                        System.IO.File.WriteAllText(annotationPath, JsonConvert.SerializeObject(filtered));
                        // The scene count for this file is recalculated from the polygons that
                        // remain after filtering.
                        UpdateSceneCountAnnotationEntry(projectId, file.Id, CountAnnotationPolygons(filtered));
                    }
                }

                return true;
            } catch (Exception ex) {
                // Files handled before the failure keep their rewritten content; only the return
                // value reports the error.
                Logger.Error(ex, string.Format("Error deleting annotations for structure {0} in project {1}", structureId, projectId));
                return false;
            }
        }

        /// <summary>
        /// Collects full paths of all files under rootPath, depth first, adding a directory's files
        /// before descending into its subdirectories. A 60000 ms budget is checked as each
        /// directory is entered, so once it runs out the remaining directories are skipped and the
        /// partial list is returned. Directories that raise UnauthorizedAccessException are skipped
        /// silently; other exceptions, such as a missing root, propagate to the caller.
        /// </summary>
        public List<string> PreprocessDirectory(string rootPath) {
            var allFiles = new List<string>();
            var stopwatch = Stopwatch.StartNew();
            void ScanDirectory(string path) {
                // The check runs only on entry, so a directory already being listed is finished
                // even after the budget is spent.
                if (stopwatch.ElapsedMilliseconds >= 60000) return;

                try {
                    // GetFullPath makes every stored path absolute, which GetAccessibleFiles
                    // relies on when comparing path suffixes.
                    foreach (var file in Directory.EnumerateFiles(path))
                        allFiles.Add(Path.GetFullPath(file));

                    // An access error on a subdirectory is caught in its own recursive call, so
                    // its siblings are still scanned.
                    foreach (var directory in Directory.EnumerateDirectories(path))
                        ScanDirectory(directory);
                }
                catch (UnauthorizedAccessException) { }
            }

            ScanDirectory(rootPath);
            return allFiles;
        }

        /// <summary>
        /// Returns every path that ties for the longest common suffix with targetPath, computing
        /// the similarity once for Max and again for the filter. An empty list makes Max throw;
        /// GetAccessibleFiles only calls this with more than one path.
        /// </summary>
        private List<string> FindMostSimilarPaths(List<string> filePaths, string targetPath) {
            int maxSimilarity = filePaths.Max(path => GetSimilarityFromEnd(path, targetPath));
            return filePaths.Where(path => GetSimilarityFromEnd(path, targetPath) == maxSimilarity).ToList();
        }

        /// <summary>
        /// Counts identical trailing characters, compared ordinally and case-sensitively, stopping
        /// at the first mismatch or at the start of the shorter string. Example: "/a/b/img.tif" and
        /// "/x/b/img.tif" share "/b/img.tif", so the result is 10.
        /// </summary>
        private int GetSimilarityFromEnd(string path1, string path2) {
            int similarity = 0;
            for (int i = path1.Length - 1, j = path2.Length - 1; i >= 0 && j >= 0; i--, j--) {
                if (path1[i] != path2[j]) break;
                similarity++;
            }
            return similarity;
        }

        /// <summary>
        /// Narrows allPossiblePaths to the best match for sourcePath in three steps: exact file
        /// name, then longest shared path suffix, then file size. A relative sourcePath is resolved
        /// against the current directory. An empty list means no file carries that name.
        /// </summary>
        private List<string> GetAccessibleFiles(List<string> allPossiblePaths, string sourcePath) {
            string sourceFilePath = Path.GetFullPath(sourcePath);
            string targetFileName = Path.GetFileName(sourceFilePath);

            var filesWithSameName = new List<string>();
            foreach (var filePath in allPossiblePaths)
            {
                // Equals here is ordinal and case-sensitive, so "Img.tif" does not match
                // "img.tif".
                if (Path.GetFileName(filePath).Equals(targetFileName))
                    filesWithSameName.Add(filePath);
            }

            // Keeps only the candidates whose full path shares the most trailing characters with
            // the source path.
            if (filesWithSameName.Count > 1)
                filesWithSameName = FindMostSimilarPaths(filesWithSameName, sourceFilePath);

            // Size tie-break: candidates whose length differs from the first survivor's are kept.
            // The first survivor is always dropped here, since its length equals itself. Example:
            // sizes 10, 10 and 20 leave only the 20-byte file; sizes 10 and 10 leave none, and the
            // first file is restored below.
            if (filesWithSameName.Count > 1)
            {
                var firstFile = filesWithSameName.First();
                // FileInfo.Length reads the file from disk and throws if a candidate has been
                // removed since the scan.
                long firstFileLength = new FileInfo(firstFile).Length;
                filesWithSameName = filesWithSameName.Where(path => new FileInfo(path).Length != firstFileLength).ToList();

                if (filesWithSameName.Count == 0)
                    filesWithSameName.Add(firstFile);
            }

            // More than one path can remain only when several candidates differ in size from the
            // first; all of them are then returned.
            if (filesWithSameName.Count > 1)
                Console.WriteLine("Best file match not found, returning multiple paths for one file!");

            return filesWithSameName;
        }

        /// <summary>
        /// Expects a zip holding index.json, a list of Project, and one inner "&lt;old id&gt;.zip"
        /// per project. Each project gets a new GUID folder under PROJECTS_PATH, its project.json
        /// Id is rewritten to match, and any legacy Annotations.db is migrated. Temp files are
        /// removed only when no step throws.
        /// </summary>
        public FileMappingResult ImportProjects(byte[] zipBytes, User user) {
            UpdatePaths();

            string tempZipPath = GetTemporaryFileName();
            string tempExtractPath = GetTemporaryDirectory();

            // The bytes are written to disk first because ZipFile.ExtractToDirectory works from a
            // file path.
            System.IO.File.WriteAllBytes(tempZipPath, zipBytes);
            ZipFile.ExtractToDirectory(tempZipPath, tempExtractPath);
            List<Project> projects = JsonConvert.DeserializeObject<List<Project>>(System.IO.File.ReadAllText(Path.Combine(tempExtractPath, "index.json")));

            foreach (var project in projects)
            {
                Guid oldGuid = project.Id;
                Guid newGuid = Guid.NewGuid();

                // A fresh GUID per project means imported projects never share a folder with
                // existing ones, even when the same bundle is imported twice.
                string newFilePath = Path.Combine(PROJECTS_PATH, newGuid.ToString());
                string projectJsonPath = Path.Combine(newFilePath, "project.json");
                Directory.CreateDirectory(newFilePath);

                // The target folder was just created and is empty, so the extraction's refusal to
                // overwrite existing files does not arise; a missing inner zip throws and aborts
                // the import.
                ZipFile.ExtractToDirectory(Path.Combine(tempExtractPath, oldGuid.ToString() + ".zip"), newFilePath);

                if (System.IO.File.Exists(projectJsonPath))
                {
                    ProjectModel tempProjectModel = JsonConvert.DeserializeObject<ProjectModel>(System.IO.File.ReadAllText(projectJsonPath));
                    // Keeps the Id inside project.json equal to the new folder name.
                    tempProjectModel.Id = newGuid;
                    System.IO.File.WriteAllText(projectJsonPath, JsonConvert.SerializeObject(tempProjectModel, Formatting.Indented));
                }

                // Try migrate legacy Annotations.db -> JSON
                TryMigrateAnnotationsDbToJson(newFilePath);

                // The list handed to MapOldToNewFiles carries the new ids.
                project.Id = newGuid;
            }

            // Cleanup runs only on this success path; an exception earlier leaves the temp zip and
            // folder behind.
            System.IO.File.Delete(tempZipPath);
            Directory.Delete(tempExtractPath, recursive: true);

            return MapOldToNewFiles(projects);
        }

        private void TryMigrateAnnotationsDbToJson(string projectFolder) {
            bool dbDeleteAllowed = false;
            try {
                string dbPath = Path.Combine(projectFolder, "Annotations.db");
                // Without a database there is nothing to do and no folder is created.
                if (!System.IO.File.Exists(dbPath)) return;

                string annotationsFolder = Path.Combine(projectFolder, "Annotations");
                // The Annotations folder is created before any data is read, so it exists even if
                // the migration stops later.
                Directory.CreateDirectory(annotationsFolder);

                // Candidates for column names
                string[] fileIdCandidates = new[] { "FileId", "file_id", "FileGUID", "FileGuid", "ImageFileId", "FileID" };
                // Matching against these lists is case-insensitive; the order of the table's own
                // columns, not of the lists, decides which match is used.
                string[] geoJsonCandidates = new[] { "GeoJSON", "GeoJson", "Geometry", "geometry", "Annotation", "annotation", "Data", "data", "Payload", "payload", "Coordinates", "coordinates" };
                string[] structIdCandidates = new[] { "structID", "StructID", "StructureId", "structure_id", "StructId" };

                // Read legacy DB structure
                using (var conn = new SqliteConnection($"Data Source={dbPath}"))
                {
                    conn.Open();

                    // 1) Enumerate user tables
                    var tables = new List<string>();
                    using (var tcmd = conn.CreateCommand())
                    {
                        // sqlite_master lists schema objects; the name filter drops SQLite's
                        // internal tables.
                        tcmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                        using (var tr = tcmd.ExecuteReader())
                        {
                            while (tr.Read()) tables.Add(tr.GetString(0));
                        }
                    }
                    // An empty database returns early and is kept.
                    if (tables.Count == 0) return;

                    // 2) Build table -> columns cache and a schema scorer
                    var allSchemas = new Dictionary<string, List<(string name, string type)>>();
                    foreach (var t in tables)
                    {
                        var columns = new List<(string name, string type)>();
                        using (var ccmd = conn.CreateCommand())
                        {
                            ccmd.CommandText = $"PRAGMA table_info({QuoteIdentifier(t)})";
                            using (var cr = ccmd.ExecuteReader())
                            {
                                while (cr.Read())
                                {
                                    string colName = cr[1]?.ToString();
                                    string colType = cr[2]?.ToString() ?? string.Empty;
                                    if (!string.IsNullOrWhiteSpace(colName))
                                        columns.Add((colName, colType));
                                }
                            }
                        }
                        allSchemas[t] = columns;
                    }

                    // A table named ImageRois, or else Annotations, is chosen by name even if it
                    // has no geometry-like column. Otherwise each table with such a column is
                    // scored by how many of its first 25 rows hold a parsable JSON object or array
                    // in one of them. The first table reaching the highest score wins, and a score
                    // of 0 still beats the initial -1. The result is null when no table has a
                    // geometry-like column.
                    string SelectBestTable()
                    {
                        // Primary preference: 'ImageRois', then 'Annotations' (case-insensitive)
                        var byNameExact = tables.FirstOrDefault(t => t.Equals("ImageRois", StringComparison.OrdinalIgnoreCase));
                        if (byNameExact == null)
                        {
                            var ann = tables.FirstOrDefault(t => t.Equals("Annotations", StringComparison.OrdinalIgnoreCase));
                            if (ann != null) byNameExact = ann;
                        }
                        if (byNameExact != null) return byNameExact;

                        // Score by GeoJSON-looking columns and sampled row content
                        string winner = null;
                        int bestScore = -1;

                        foreach (var t in tables)
                        {
                            var tableCols = allSchemas[t];
                            var tableGeoCols = tableCols.Select(c => c.name).Where(n => geoJsonCandidates.Any(g => g.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
                            if (tableGeoCols.Count == 0) continue;

                            int score = 0;
                            using (var scmd = conn.CreateCommand())
                            {
                                // Sampling 25 rows bounds the cost of scoring large tables.
                                scmd.CommandText = $"SELECT * FROM {QuoteIdentifier(t)} LIMIT 25";
                                using (var sr = scmd.ExecuteReader())
                                {
                                    while (sr.Read())
                                    {
                                        foreach (var gc in tableGeoCols)
                                        {
                                            // A NULL cell reads as DBNull, whose ToString is
                                            // empty, so it is skipped by the whitespace check.
                                            var val = sr[gc]?.ToString();
                                            if (string.IsNullOrWhiteSpace(val)) continue;
                                            var s = val.TrimStart();
                                            if ((s.StartsWith("{") || s.StartsWith("[")) && IsJsonParsable(s))
                                            {
                                                score++;
                                                break; // one valid per row is enough
                                            }
                                        }
                                    }
                                }
                            }

                            // The strict comparison makes a tie go to the table listed earlier by
                            // sqlite_master.
                            if (score > bestScore) { bestScore = score; winner = t; }
                        }

                        return winner;
                    }

                    var tableName = SelectBestTable();
                    // With no table chosen, the method returns and the database is kept.
                    if (string.IsNullOrEmpty(tableName)) return;

                    var cols = allSchemas[tableName];
                    // The first column, in table order, whose name matches a candidate is used for
                    // the file id and for the structure id. All matching geometry columns are
                    // kept, in table order, since that is the order each row tries them.
                    string fileIdCol = cols.Select(c => c.name).FirstOrDefault(n => fileIdCandidates.Any(f => f.Equals(n, StringComparison.OrdinalIgnoreCase)));
                    var geoCols = cols.Select(c => c.name).Where(n => geoJsonCandidates.Any(g => g.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
                    string idStructCol = cols.Select(c => c.name).FirstOrDefault(n => structIdCandidates.Any(s => s.Equals(n, StringComparison.OrdinalIgnoreCase)));

                    // 3) Group rows by FileId with legacy sid if present
                    var annotationsByFile = new Dictionary<Guid, List<(int legacySid, JArray polys)>>();

                    using (var cmdSelect = conn.CreateCommand())
                    {
                        cmdSelect.CommandText = $"SELECT * FROM {QuoteIdentifier(tableName)}";
                        using (var reader = cmdSelect.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Guid targetFileGuid = Guid.Empty;
                                if (!string.IsNullOrEmpty(fileIdCol))
                                {
                                    var raw = reader[fileIdCol]?.ToString();
                                    System.Guid.TryParse(raw, out targetFileGuid);
                                }
                                // Rows without a parsable file GUID are skipped; if the table has
                                // no file id column, every row is skipped and each file ends up
                                // with empty annotations.
                                if (targetFileGuid == Guid.Empty) continue;

                                int? legacySid = null;
                                if (!string.IsNullOrEmpty(idStructCol))
                                {
                                    var raw = reader[idStructCol]?.ToString();
                                    // An unparsable or missing structure id stays null and is
                                    // stored as -1.
                                    if (int.TryParse(raw, out var n)) legacySid = n;
                                }

                                // Choose the first geoCol that is JSON-parsable
                                string geoText = null;
                                foreach (var gc in geoCols)
                                {
                                    var val = reader[gc]?.ToString();
                                    if (string.IsNullOrWhiteSpace(val)) continue;
                                    var s = val.TrimStart();
                                    // IsJsonParsable repeats the full parse, so only values that
                                    // really parse are taken.
                                    if ((s.StartsWith("{") || s.StartsWith("[")) && IsJsonParsable(s))
                                    {
                                        geoText = val; break;
                                    }
                                }
                                if (string.IsNullOrWhiteSpace(geoText)) continue;

                                JObject polyObj = null;
                                // Accept either a GeoJSON Polygon object, or a raw coordinates array
                                try { polyObj = JObject.Parse(geoText); }
                                catch
                                {
                                    try
                                    {
                                        var arr = JArray.Parse(geoText);
                                        polyObj = new JObject { ["type"] = "MultiPolygon", ["coordinates"] = arr, ["withHoles"] = true };
                                    }
                                    catch { continue; }
                                }
                                if (polyObj == null) continue;
                                if (polyObj["coordinates"] == null)
                                {
                                    // Alternate key names are copied in, so geometry stored under
                                    // another name is still read.
                                    var alt = polyObj["coordinate"] ?? polyObj["coords"] ?? polyObj["points"];
                                    if (alt != null) polyObj["coordinates"] = alt.DeepClone();
                                }

                                // The shape is worked out from nesting depth alone, ignoring any
                                // "type" field. A number at depth three means one polygon of
                                // rings, which is wrapped once. An array at depth three means a
                                // multipolygon, whose polygons are copied. A number at depth two
                                // means one bare ring, which is wrapped twice. Example:
                                // [[1,2],[3,4],[5,6]] becomes [[[[1,2],[3,4],[5,6]]]].
                                if (polyObj["coordinates"] is JArray coordsRaw)
                                {
                                    JArray multi = new JArray();
                                    if (coordsRaw.Count > 0 && coordsRaw[0] is JArray firstItem)
                                    {
                                        if (firstItem.Count > 0 && firstItem[0] is JArray ring0)
                                        {
                                            if (ring0.Count > 0 && (ring0[0].Type == JTokenType.Float || ring0[0].Type == JTokenType.Integer))
                                            {
                                                multi.Add(coordsRaw.DeepClone());
                                            }
                                            else if (ring0.Count > 0 && ring0[0] is JArray)
                                            {
                                                foreach (var poly in coordsRaw) multi.Add(poly.DeepClone());
                                            }
                                        }
                                        else if (firstItem.Count > 0 && (firstItem[0].Type == JTokenType.Float || firstItem[0].Type == JTokenType.Integer))
                                        {
                                            JArray singlePoly = new JArray();
                                            singlePoly.Add(coordsRaw.DeepClone());
                                            multi.Add(singlePoly);
                                        }
                                    }
                                    // Flat or empty coordinate arrays produce no polygons, and the
                                    // row is dropped. A row whose coordinates are not an array is
                                    // also dropped silently.
                                    if (multi.Count == 0) continue;

                                    if (!annotationsByFile.TryGetValue(targetFileGuid, out var entries))
                                    {
                                        entries = new List<(int, JArray)>();
                                        annotationsByFile[targetFileGuid] = entries;
                                    }
                                    // One file can collect many entries, including several with
                                    // the same legacy id; they are merged per structure when
                                    // written.
                                    entries.Add((legacySid ?? -1, multi));
                                }
                            }
                        }
                    }

                    // Map legacy structure ids to the project.json structures and write per-file annotations
                    try
                    {
                        string projectJsonPath = Path.Combine(projectFolder, "project.json");
                        // Without project.json no files are written and the database is kept,
                        // since dbDeleteAllowed stays false.
                        if (System.IO.File.Exists(projectJsonPath))
                        {
                            ProjectModel theProj = JsonConvert.DeserializeObject<ProjectModel>(System.IO.File.ReadAllText(projectJsonPath));
                            var structures = theProj?.Structures ?? new List<ProjectModel.Structure>();

                            // Count ALL legacy sids (including unassigned ones) for side-effect analysis
                            var allLegacySids = new HashSet<int>();
                            foreach (var kv in annotationsByFile)
                            {
                                foreach (var shape in kv.Value)
                                {
                                    allLegacySids.Add(shape.legacySid);
                                }
                            }

                            // Heuristics to map legacy sid -> project.json structure Id
                            var structIds = structures.Select(s => s.Id).ToList();

                            // Keyed by project structure Id, holding the legacy id whose shapes
                            // that structure receives.
                            var sidMap = new Dictionary<int, int>();
                            string mappingStrategy = "none";

                            // With no structures All is true, so the strategy is "direct" and each
                            // file gets an empty annotation list. Example: structure ids [5,7] and
                            // legacy ids {-1,5,7} map 5 to 5 and 7 to 7, and shapes with -1 are
                            // not written.
                            bool containsAllStructureIds = structIds.All(id => allLegacySids.Contains(id));

                            if (containsAllStructureIds)
                            {
                                // 1) Legacy sids equal real structure ids
                                foreach (var id in structIds) sidMap[id] = id;
                                mappingStrategy = "direct";
                            }
                            else
                            {
                                int minLegacy = allLegacySids.Count > 0 ? allLegacySids.Min() : 0;
                                int maxLegacy = allLegacySids.Count > 0 ? allLegacySids.Max() : -1;

                                // Applies only when the legacy ids are exactly 1 to n. Example:
                                // structures [10,20,30] and legacy ids {1,2,3} map 10 to 1, 20 to
                                // 2 and 30 to 3 in list order.
                                if (minLegacy == 1 && maxLegacy == structures.Count && allLegacySids.SetEquals(Enumerable.Range(1, structures.Count)))
                                {
                                    // 2) Legacy sids are 1-based indexes
                                    for (int i = 0; i < structures.Count; i++) sidMap[structures[i].Id] = i + 1;
                                    mappingStrategy = "ordinal-1-based";
                                }
                                else if (minLegacy == 0 && maxLegacy == structures.Count - 1 && allLegacySids.SetEquals(Enumerable.Range(0, structures.Count)))
                                {
                                    // 3) Legacy sids are 0-based indexes
                                    for (int i = 0; i < structures.Count; i++) sidMap[structures[i].Id] = i;
                                    mappingStrategy = "ordinal-0-based";
                                }
                                else
                                {
                                    // 4) Try label match using legacy Structures table if present
                                    var labelToLegacySid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                                    bool labelMapBuilt = false;
                                    try
                                    {
                                        using (var lcmd = conn.CreateCommand())
                                        {
                                            lcmd.CommandText = "SELECT * FROM Structures";
                                            using (var lr = lcmd.ExecuteReader())
                                            {
                                                // A column the table lacks reads as null, so the
                                                // chain falls through to the next name.
                                                string Column(string name) => Enumerable.Range(0, lr.FieldCount).Any(c => lr.GetName(c) == name) ? lr[name]?.ToString() : null;
                                                while (lr.Read())
                                                {
                                                    string label = Column("Label") ?? Column("Name") ?? Column("label") ?? Column("name");
                                                    var sidStr = lr["Id"]?.ToString();
                                                    if (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(sidStr) && int.TryParse(sidStr, out var sid))
                                                    {
                                                        if (!labelToLegacySid.ContainsKey(label)) labelToLegacySid[label] = sid;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { }

                                    if (labelToLegacySid.Count > 0)
                                    {
                                        foreach (var s in structures)
                                        {
                                            int legacy;
                                            if (!string.IsNullOrWhiteSpace(s.Label) && labelToLegacySid.TryGetValue(s.Label, out legacy))
                                            {
                                                sidMap[s.Id] = legacy;
                                            }
                                        }
                                        // Only count if we mapped all
                                        if (sidMap.Count == structures.Count)
                                        {
                                            mappingStrategy = "label";
                                            labelMapBuilt = true;
                                        }
                                    }

                                    if (!labelMapBuilt)
                                    {
                                        // 5) Positional fallback by sorted sid order
                                        var sorted = allLegacySids.OrderBy(x => x).ToList();
                                        for (int i = 0; i < structures.Count; i++)
                                        {
                                            int legacy = i < sorted.Count ? sorted[i] : int.MinValue; // use impossible sentinel if missing
                                            sidMap[structures[i].Id] = legacy;
                                        }
                                        // labelMapBuilt is always false inside this branch, so the
                                        // strategy becomes "positional-fallback".
                                        mappingStrategy = labelMapBuilt ? mappingStrategy : "positional-fallback";
                                    }
                                }
                            }

                            // Log the mapping result
                            Logger.Info($"Annotation migration mapping strategy: {mappingStrategy}; legacySids=[{string.Join(",", allLegacySids.OrderBy(x => x))}] structIds=[{string.Join(",", structIds)}]");

                            // Write JSON per project file
                            var fileObjs = theProj.Files ?? new List<ProjectModel.File>();
                            foreach (var f in fileObjs)
                            {
                                string annotationFilePath = Path.Combine(annotationsFolder, $"{f.Id.ToString()}.json");
                                var items = new List<ProjectModel.File.Annotation>();

                                // Every structure yields one annotation per file, even when empty,
                                // so each written list has one entry per structure, in structure
                                // order.
                                for (int si = 0; si < structures.Count; si++)
                                {
                                    var s = structures[si];
                                    // A structure left out of sidMap gets int.MinValue and so
                                    // collects no shapes.
                                    int matchLegacyId = sidMap.TryGetValue(s.Id, out var legacySid) ? legacySid : int.MinValue;

                                    JArray aggregate = new JArray();
                                    // We may have multiple shapes per sid for the same file; merge them all
                                    if (annotationsByFile.TryGetValue(f.Id, out var list))
                                    {
                                        foreach (var tup in list)
                                        {
                                            // Every shape with the matching legacy id is
                                            // concatenated into one MultiPolygon, so multiple
                                            // database rows become one annotation.
                                            if (tup.legacySid == matchLegacyId)
                                            {
                                                foreach (var part in tup.polys)
                                                {
                                                    aggregate.Add(part.DeepClone());
                                                }
                                            }
                                        }
                                    }

                                    var geoJson = new JObject
                                    {
                                        ["structID"] = s.Id,
                                        ["type"] = "MultiPolygon",
                                        ["coordinates"] = aggregate,
                                        ["withHoles"] = true,
                                        ["idframeArray"] = new JObject()
                                    };
                                    // structureId is added only when there is at least one
                                    // polygon.
                                    if (aggregate.Count > 0)
                                        geoJson["structureId"] = BuildStructureIdArray(aggregate, s.Id);

                                    // Id is the structure's position in the list, not its
                                    // structure Id; intensity is fixed at 1.
                                    items.Add(new ProjectModel.File.Annotation { Id = si, GeoJSON = geoJson, GeoJSONArray = null, Intensity = 1f });
                                }

                                // Any existing annotation file for this project file is
                                // overwritten.
                                System.IO.File.WriteAllText(annotationFilePath, JsonConvert.SerializeObject(items, Formatting.Indented));
                            }

                            // Reached only after every file was written; an exception before this
                            // point keeps the database.
                            dbDeleteAllowed = true;
                        }
                    }
                    catch (Exception jex)
                    {
                        // A failure here is logged and the database kept; any files already
                        // written remain on disk.
                        Logger.Error(jex, "Failed to compose per-file annotations from rows");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed deterministic migration of Annotations.db");
            }

            // The connection was disposed when the using block ended, which lets the file be
            // deleted.
            if (dbDeleteAllowed)
            {
                try
                {
                    string dbPath = Path.Combine(projectFolder, "Annotations.db");
                    if (System.IO.File.Exists(dbPath))
                    {
                        System.IO.File.Delete(dbPath);
                        Logger.Info("Annotations.db deleted after successful migration.");
                    }
                }
                catch (Exception delex)
                {
                    // A failed delete is only a warning; the JSON files already written stay in
                    // place.
                    Logger.Warn(delex, "Could not delete Annotations.db after migration.");
                }
            }
        }

        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// True only when the trimmed text starts with "{" and parses as an object, or starts with
        /// "[" and parses as an array. Blank text, other leading characters and parse errors all
        /// give false.
        /// </summary>
        private static bool IsJsonParsable(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                var t = text.Trim();
                if (t.StartsWith("{"))
                {
                    JObject.Parse(t);
                    return true;
                }
                if (t.StartsWith("["))
                {
                    JArray.Parse(t);
                    return true;
                }
                return false;
            }
            catch { return false; }
        }
    }
}
