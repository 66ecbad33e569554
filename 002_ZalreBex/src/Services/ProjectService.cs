/*
 * Exports and imports a project's per-file annotation JSON, which lives under the projects temp
 * folder as Annotations/{fileId}.json, and checks before any of it that the project's module type
 * is writable under the configured license. The export streams every file's annotations, or only
 * one structure's coordinates, into one JSON document in a self-deleting temp file. The raw import
 * routes each top-level entry to a project file by id, or by a unique name and scene. The GeoJSON
 * import matches uploads to project files by normalized file name. Each public entry point first
 * runs the license check for the project, then UpdatePaths, then GetProject, because every
 * annotation path is built from PROJECTS_PATH.
 */
using ZalreBex.Database;
using ZalreBex.Database.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using static ZalreBex.Models.ProjectModel;
using ZalreBex.Helpers;
using Microsoft.Extensions.Options;
using ZalreBex.Models;
using Microsoft.AspNetCore.Http;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;
using NLog;
using SkiaSharp;
using static ZalreBex.Services.GalleryService;
using System.Net.Mime;
using BELTADOR.Licensing;
using System.Runtime.InteropServices;

namespace ZalreBex.Services
{
    public partial class ProjectService : IProjectService
    {
        /// <summary>
        /// Not readonly, unlike the other injected dependencies, so the settings object can be
        /// replaced after construction.
        /// </summary>
        private AppSettings _appSettings;
        private readonly DatabaseContext _databaseContext;
        private readonly IPythonService _pythonService;
        private readonly IGalleryService _galleryService;
        private readonly IHttpContextAccessor? _httpContextAccessor;
        /// <summary>
        /// APP_DIR and CUSTOM_MODELS_PATH are readonly and fixed in the constructor; the other path
        /// fields are not readonly and can be reassigned later.
        /// </summary>
        private readonly string APP_DIR;
        private string BASE_DIR;
        private string PROJECTS_PATH;
        private string REPORTS_PATH;
        private string GALLERY_OUTPUT_PATH;
        private readonly string CUSTOM_MODELS_PATH;
        /// <summary>
        /// Static, so shared by every ProjectService instance and every request for the life of the
        /// process.
        /// </summary>
        private static JObject? LiveTrainerCache;
        private static bool LiveTrainerPythonReachable = false;

        /// <summary>
        /// Derives all working paths from AppSettings once at construction; the httpContextAccessor
        /// is optional, and without it the license host name falls back to an empty string.
        /// </summary>
        public ProjectService(
            IOptions<AppSettings> configuration,
            DatabaseContext databaseContext,
            IPythonService pythonService,
            IGalleryService galleryService,
            IHttpContextAccessor? httpContextAccessor = null)
        {
            _appSettings = configuration.Value;
            _databaseContext = databaseContext;
            _pythonService = pythonService;
            _galleryService = galleryService;
            _httpContextAccessor = httpContextAccessor;
            APP_DIR = _appSettings.AppPath;
            BASE_DIR = _appSettings.StoragePath;
            // The trailing slash matters: annotation paths are built by plain concatenation such
            // as $"{PROJECTS_PATH}{projectId}/Annotations/...", with no Path.Combine.
            PROJECTS_PATH = Path.Combine(_appSettings.TempPath, "projects/");
            REPORTS_PATH = Path.Combine(_appSettings.TempPath, "reports/");
            CUSTOM_MODELS_PATH = Path.Combine(_appSettings.TempPath, "custom_models/");
            GALLERY_OUTPUT_PATH = _appSettings.GalleryOutputPath;
        }

        /// <summary>
        /// Returns null on Windows, and otherwise the request's host name; when no HTTP context
        /// exists the result is an empty string rather than null, so the license guard gets one of
        /// three distinct inputs.
        /// </summary>
        private string? GetLicenseHostName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return null;

            return _httpContextAccessor?.HttpContext?.Request?.Host.Host ?? "";
        }

        /// <summary>
        /// The guard signals a refusal by throwing; this wrapper adds the configured license key
        /// and host name to the call.
        /// </summary>
        private void EnsureModuleWritable(string projectType)
        {
            ProjectModuleLicenseGuard.EnsureProjectModuleWritable(_appSettings?.LicenseKey, projectType, GetLicenseHostName());
        }

        /// <summary>
        /// Looks the project up by id and by owner together, so a project owned by another user
        /// gives the same "Project not found." error as a missing one, before any license check
        /// runs.
        /// </summary>
        private void EnsureModuleWritableForProject(Guid projectId, User user)
        {
            var project = _databaseContext.Projects.FirstOrDefault(c => c.Id == projectId && c.Owner.Id == user.Id);
            if (project is null)
            {
                throw new InvalidOperationException("Project not found.");
            }

            EnsureModuleWritable(project.Type);
        }

        /// <summary>
        /// Turns the license check into a bool: only InvalidOperationException means "not
        /// writable", and any other exception from the guard still propagates to the caller.
        /// </summary>
        private bool IsModuleWritable(string projectType)
        {
            try
            {
                EnsureModuleWritable(projectType);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds an indented UTF-8 JSON object whose only key is "__meta__"; for example, a
        /// message of "  none  " becomes Reason "none", and a blank message uses the default text.
        /// </summary>
        private static byte[] BuildEmptyAnnotationExportPayload(string message)
        {
            var payload = new Dictionary<string, object?>
            {
                ["__meta__"] = new
                {
                    ReasonCode = "NoAnnotations",
                    Reason = string.IsNullOrWhiteSpace(message) ? "No annotations found to export." : message.Trim()
                }
            };

            return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload, Formatting.Indented));
        }

        /// <summary>
        /// Passing a null structure id selects the full export, keyed by file id with fileName,
        /// scene and the raw annotations for each file.
        /// </summary>
        public Stream ExportAllAnnotationsRaw(Guid projectId, User user)
        {
            return CreateAnnotationExport(projectId, user, null);
        }

        /// <summary>
        /// With a structure id, each key is "{FileName}_S{Scene+1}" and holds only the matching
        /// annotations' GeoJSON coordinates; for example, file "a.tif" at scene 0 becomes
        /// "a.tif_S1". The returned stream is owned by the caller, and disposing it deletes the
        /// temp file.
        /// </summary>
        private Stream CreateAnnotationExport(Guid projectId, User user, int? structureId)
        {
            EnsureModuleWritableForProject(projectId, user);
            UpdatePaths();

            var (_, _, project) = GetProject(projectId, user);
            if (project?.Files is null || project.Files.Count == 0)
            {
                throw new InvalidOperationException("No files available. Save the project before exporting annotations.");
            }

            // -1 marks the unfiltered export; otherwise both the structure's id and its list
            // position are passed to AnnotationMatchesStructure.
            var structureIndex = structureId is null
                ? -1
                : project.Structures.FindIndex(s => s.Id == structureId.Value);
            if (structureId is not null && structureIndex < 0)
            {
                throw new InvalidOperationException("The selected structure no longer exists. Reload the project.");
            }

            // CreateNew with a random name avoids reusing an existing file, and DeleteOnClose
            // removes the file from disk as soon as the stream is disposed, on success or failure.
            var tempFile = new FileStream(
                Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()),
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                65536,
                FileOptions.DeleteOnClose | FileOptions.SequentialScan);

            try
            {
                // leaveOpen and CloseOutput = false keep tempFile open after the writers are
                // disposed, so it can be rewound and returned.
                using (var tempWriter = new StreamWriter(tempFile, new UTF8Encoding(false), 65536, true))
                using (var writer = new JsonTextWriter(tempWriter) { CloseOutput = false })
                {
                    writer.WriteStartObject();

                    // Files are written in project order; a file with no annotation JSON on disk
                    // still gets its key with an empty array.
                    foreach (var file in project.Files)
                    {
                        writer.WritePropertyName(structureId is null ? file.Id.ToString() : $"{file.FileName}_S{file.Scene + 1}");
                        if (structureId is null)
                        {
                            writer.WriteStartObject();
                            writer.WritePropertyName("fileName");
                            writer.WriteValue(file.FileName);
                            writer.WritePropertyName("scene");
                            writer.WriteValue(file.Scene);
                            writer.WritePropertyName("annotations");
                        }
                        writer.WriteStartArray();

                        var path = $"{PROJECTS_PATH}{projectId}/Annotations/{file.Id}.json";
                        try
                        {
                            if (System.IO.File.Exists(path))
                            {
                                using var stream = System.IO.File.OpenText(path);
                                using var annotationReader = new JsonTextReader(stream);
                                annotationReader.DateParseHandling = DateParseHandling.None;
                                // The stored file must be a single JSON array; any other first
                                // token is reported as a JSON error for that file.
                                if (!annotationReader.Read() || annotationReader.TokenType != JsonToken.StartArray)
                                    throw new JsonReaderException("Expected an annotation array.");
                                // Reads one element at a time instead of loading the whole file;
                                // the loop also stops if Read returns false, which is how a
                                // truncated array is detected below.
                                while (annotationReader.Read() && annotationReader.TokenType != JsonToken.EndArray)
                                {
                                    // ReadFrom consumes the whole current element, leaving the
                                    // reader on its last token, so the next Read moves to the
                                    // following element or to the closing bracket.
                                    var token = JToken.ReadFrom(annotationReader);
                                    if (structureId is null)
                                    {
                                        token.WriteTo(writer);
                                        continue;
                                    }

                                    // Only the filtered export deserializes each annotation; an
                                    // annotation with no GeoJSON or no "coordinates" writes
                                    // nothing even when it matches.
                                    var annotation = token.ToObject<ProjectModel.File.Annotation>();
                                    if (AnnotationMatchesStructure(annotation, structureId.Value, structureIndex))
                                    {
                                        annotation?.GeoJSON?["coordinates"]?.WriteTo(writer);
                                    }
                                }

                                // Rejects an array that never closed, and any token after the
                                // closing bracket.
                                if (annotationReader.TokenType != JsonToken.EndArray || annotationReader.Read())
                                    throw new JsonReaderException("Incomplete annotation array or unexpected trailing content.");
                            }
                        }
                        catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // JSON, IO and access errors are rewrapped with the file name and a
                            // 1-based scene, so the caller can tell which file broke the export;
                            // other exceptions propagate unchanged.
                            throw new InvalidOperationException($"Could not export {file.FileName}, scene {file.Scene + 1}: {ex.Message}", ex);
                        }

                        writer.WriteEndArray();
                        if (structureId is null)
                            writer.WriteEndObject();
                    }

                    writer.WriteEndObject();
                    writer.Flush();
                }
                // Rewinds the stream so the caller reads from the first byte instead of the end of
                // what was written.
                tempFile.Position = 0;
                return tempFile;
            }
            catch
            {
                // Disposing the stream here also deletes the temp file, because of DeleteOnClose.
                tempFile.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The payload is the shape produced by the full export: an object keyed by file id, each
        /// value holding fileName, scene and an annotations array.
        /// </summary>
        public AnnotationImportResult ImportAllAnnotationsRaw(Guid projectId, string jsonPayload, User user)
        {
            // These two calls sit outside the try, so a license refusal or a missing project
            // throws instead of becoming an AnnotationImportResult.
            EnsureModuleWritableForProject(projectId, user);
            UpdatePaths();

            try
            {
                var (_, _, project) = GetProject(projectId, user);
                if (project is null || project.Files is null || project.Files.Count == 0)
                {
                    return new AnnotationImportResult
                    {
                        Success = false,
                        Error = "Please save the project before importing annotations for all files.",
                        ErrorCode = "ProjectNotSaved"
                    };
                }

                // A parse failure here throws a JsonException (JsonReaderException derives from
                // it), which is returned as InvalidJson.
                var root = JObject.Parse(jsonPayload);
                var structureIdsInProject = new HashSet<int>((project?.Structures ?? new List<ProjectModel.Structure>()).Select(s => s.Id));

                var referencedStructureIds = new HashSet<int>();
                // First pass, with no writes: collects every structure id the payload refers to,
                // so the import is rejected as a whole before any file is overwritten.
                foreach (var prop in root.Properties())
                {
                    if (prop.Value is not JObject fileObj) continue;
                    var annotations = fileObj["annotations"] as JArray ?? new JArray();
                    foreach (var ann in annotations)
                    {
                        try
                        {
                            var geoToken = ann["GeoJSON"];
                            if (geoToken == null) continue;
                            var sid = geoToken["structID"];
                            if (sid != null)
                            {
                                // structID is taken as an integer or a numeric string, so 7 and
                                // "7" both count as 7; other forms are ignored, and the empty
                                // catch below skips any malformed entry.
                                if (sid.Type == JTokenType.Integer)
                                    referencedStructureIds.Add(sid.Value<int>());
                                else if (sid.Type == JTokenType.String && int.TryParse(sid.Value<string>(), out var parsed))
                                    referencedStructureIds.Add(parsed);
                            }

                            var structureIdToken = geoToken["structureId"];
                            if (structureIdToken != null)
                            {
                                foreach (var parsed in FlattenInts(structureIdToken))
                                    referencedStructureIds.Add(parsed);
                            }
                        }
                        catch { }
                    }
                }

                // Example: project structures {1, 2} and references {2, 5, 3} give
                // MissingStructureIds [3, 5], and nothing is written.
                var missingStructureIds = referencedStructureIds
                    .Where(v => !structureIdsInProject.Contains(v))
                    .Distinct()
                    .OrderBy(v => v)
                    .ToList();
                if (missingStructureIds.Count > 0)
                {
                    return new AnnotationImportResult
                    {
                        Success = false,
                        MissingStructureIds = missingStructureIds,
                        ErrorCode = "MissingStructures"
                    };
                }

                var files = project?.Files ?? new List<ProjectModel.File>();
                // Two project files with the same name and scene are found by their ids only.
                var filesById = files.ToDictionary(f => f.Id.ToString(), f => f);
                // Key example: "slide.tif__0". Groups with more than one file are dropped, so only
                // unique name and scene pairs can be resolved here.
                var filesByNameAndScene = files.GroupBy(f => $"{f.FileName}__{f.Scene}").Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());

                int importedCount = 0;
                var missingTargets = new List<string>();

                // Second pass: entries whose value is not an object are skipped silently and are
                // not reported as missing.
                foreach (var prop in root.Properties())
                {
                    var targetKey = prop.Name;
                    if (prop.Value is not JObject payload) continue;
                    var annotations = payload["annotations"] as JArray ?? new JArray();

                    var fileName = payload.Value<string>("fileName");
                    var scene = payload.Value<int?>("scene");

                    ProjectModel.File? targetFile = null;
                    // A key that matches a file id wins; fileName and scene are used only when the
                    // key is not a known id and both are present.
                    if (filesById.TryGetValue(targetKey, out var found))
                    {
                        targetFile = found;
                    }
                    else if (!string.IsNullOrEmpty(fileName) && scene != null)
                    {
                        filesByNameAndScene.TryGetValue($"{fileName}__{scene.Value}", out targetFile);
                    }

                    if (targetFile is null)
                    {
                        missingTargets.Add(targetKey);
                        continue;
                    }
                    // Overwrites the file's whole annotation array with the compact JSON of the
                    // payload; the Annotations directory is not created here, so a failed write
                    // lands in MissingTargets.
                    var path = $"{PROJECTS_PATH}{projectId}/Annotations/{targetFile.Id}.json";
                    try
                    {
                        System.IO.File.WriteAllText(path, annotations.ToString(Formatting.None));
                        importedCount++;
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Failed to write annotations for file {targetFile.Id}", e);
                        missingTargets.Add(targetKey);
                    }
                }

                // Success requires every entry to have resolved and been written, but files
                // already written stay written even when Success is false.
                return new AnnotationImportResult
                {
                    Success = missingTargets.Count == 0,
                    ImportedCount = importedCount,
                    MissingTargets = missingTargets
                };
            }
            catch (JsonException jex)
            {
                // Only parse errors get the InvalidJson code; any other exception returns its
                // message with no ErrorCode.
                Logger.Error("Invalid JSON in ImportAllAnnotationsRaw", jex);
                return new AnnotationImportResult
                {
                    Success = false,
                    Error = "Invalid JSON",
                    ErrorCode = "InvalidJson"
                };
            }
            catch (Exception e)
            {
                Logger.Error("Error in ImportAllAnnotationsRaw", e);
                return new AnnotationImportResult
                {
                    Success = false,
                    Error = e.Message
                };
            }
        }

        /// <summary>
        /// Uploads are matched to project files by base name, without extension or case, and
        /// converted through the project's structure lookups. Success is true whenever processing
        /// finishes, even if no file imported, and per-file outcomes go into the report lists.
        /// </summary>
        public ProjectGeoJsonImportResult ImportAllProjectAnnotationsGeoJson(Guid projectId, List<GeoJsonImportFilePayload> geoJsonFiles, User user)
        {
            EnsureModuleWritableForProject(projectId, user);
            UpdatePaths();

            try
            {
                // A null or empty upload list is rejected before the project is even loaded.
                if (geoJsonFiles is null || geoJsonFiles.Count == 0)
                {
                    return new ProjectGeoJsonImportResult
                    {
                        Success = false,
                        Error = "No GeoJSON files were uploaded.",
                        ErrorCode = "EmptyPayload"
                    };
                }

                var (_, _, project) = GetProject(projectId, user);
                if (project is null || project.Files is null || project.Files.Count == 0)
                {
                    return new ProjectGeoJsonImportResult
                    {
                        Success = false,
                        Error = "Please save the project before importing annotations for all files.",
                        ErrorCode = "ProjectNotSaved"
                    };
                }

                var projectStructures = project.Structures ?? new List<ProjectModel.Structure>();
                var structuresById = new Dictionary<int, ProjectModel.Structure>();
                var structureIndexById = new Dictionary<int, int>();
                var structuresByName = new Dictionary<string, ProjectModel.Structure>(StringComparer.OrdinalIgnoreCase);

                // Null structures are skipped. For a repeated id, structuresById keeps the first
                // structure while structureIndexById records the last position.
                for (var i = 0; i < projectStructures.Count; i++)
                {
                    var structure = projectStructures[i];
                    if (structure is null)
                    {
                        continue;
                    }

                    structureIndexById[structure.Id] = i;
                    if (!structuresById.ContainsKey(structure.Id))
                    {
                        structuresById[structure.Id] = structure;
                    }
                }

                // Labels are normalized to trimmed lowercase; the first structure with a given
                // label wins, and blank labels are never keyed.
                foreach (var structure in projectStructures)
                {
                    var key = NormalizeGeoJsonStructureKey(structure?.Label);
                    if (!string.IsNullOrWhiteSpace(key) && !structuresByName.ContainsKey(key))
                    {
                        structuresByName[key] = structure!;
                    }
                }

                // geoJsonEntries keeps upload order for the final unmatched report, while
                // geoJsonByFileKey groups several uploads under one file key, for example one
                // upload per structure.
                var geoJsonEntries = new List<KeyValuePair<string, GeoJsonImportFilePayload>>();
                var geoJsonByFileKey = new Dictionary<string, List<GeoJsonImportFilePayload>>(StringComparer.OrdinalIgnoreCase);
                foreach (var geoJson in geoJsonFiles)
                {
                    if (geoJson is null)
                    {
                        continue;
                    }

                    // Example: " Slide01.GeoJSON " gives "slide01"; uploads whose name normalizes
                    // to empty are dropped.
                    var fileKey = NormalizeGeoJsonFileKey(geoJson.FileName);
                    if (string.IsNullOrWhiteSpace(fileKey))
                    {
                        continue;
                    }

                    geoJsonEntries.Add(new KeyValuePair<string, GeoJsonImportFilePayload>(fileKey, geoJson));
                    if (!geoJsonByFileKey.ContainsKey(fileKey))
                    {
                        geoJsonByFileKey[fileKey] = new List<GeoJsonImportFilePayload>();
                    }
                    geoJsonByFileKey[fileKey].Add(geoJson);
                }

                if (geoJsonEntries.Count == 0)
                {
                    return new ProjectGeoJsonImportResult
                    {
                        Success = false,
                        Error = "No valid .geojson files were found in the upload.",
                        ErrorCode = "NoGeoJsonFiles"
                    };
                }

                // Compared by reference: a payload counts as used only once it has contributed at
                // least one annotation to some project file.
                var usedGeoJsonPayloads = new HashSet<GeoJsonImportFilePayload>();
                var successfulImports = new List<ProjectGeoJsonImportReportRow>();
                var unsuccessfulImports = new List<ProjectGeoJsonImportReportRow>();

                // Several project files that share a normalized name each receive the same matched
                // uploads.
                foreach (var projectFile in project.Files)
                {
                    var projectFileName = projectFile?.FileName ?? "<unknown>";
                    // A null project file gives an empty key, which never exists in
                    // geoJsonByFileKey, so it always takes the no-match branch; that is what makes
                    // projectFile! safe further down.
                    var fileKey = NormalizeGeoJsonFileKey(projectFile?.FileName);
                    geoJsonByFileKey.TryGetValue(fileKey, out var matchedStructureGeoJsons);
                    var matchedGeoJson = matchedStructureGeoJsons?.FirstOrDefault();
                    if (matchedStructureGeoJsons is null || matchedStructureGeoJsons.Count == 0)
                    {
                        unsuccessfulImports.Add(new ProjectGeoJsonImportReportRow
                        {
                            FileName = projectFileName,
                            GeoJsonFile = BuildGeoJsonDisplayPath(matchedGeoJson),
                            Reason = "No GeoJSON file with matching file name."
                        });
                        continue;
                    }

                    var consolidated = new List<ProjectModel.File.Annotation>();
                    var usedStructureGeoJsons = new List<GeoJsonImportFilePayload>();
                    var parseFailureCount = 0;
                    var lastRejectionReason = "No Polygon/MultiPolygon annotations found.";

                    // Every upload for this file is converted, and the converted annotations are
                    // merged into one list; an exception counts as a parse failure instead of
                    // aborting the file.
                    foreach (var structureGeoJson in matchedStructureGeoJsons)
                    {
                        try
                        {
                            var localRejectionReason = string.Empty;
                            var converted = ConvertGeoJsonToAnnotations(
                                structureGeoJson.Content,
                                structuresById,
                                structuresByName,
                                structureIndexById,
                                out localRejectionReason
                            );

                            if (converted.Count > 0)
                            {
                                consolidated.AddRange(converted);
                                usedStructureGeoJsons.Add(structureGeoJson);
                                usedGeoJsonPayloads.Add(structureGeoJson);
                            }

                            if (!string.IsNullOrWhiteSpace(localRejectionReason))
                            {
                                lastRejectionReason = localRejectionReason;
                            }
                        }
                        catch
                        {
                            parseFailureCount++;
                        }
                    }

                    if (consolidated.Count == 0)
                    {
                        // "GeoJSON parse failed." is reported only when every matched upload
                        // threw; for example, with one throw and one empty conversion, the last
                        // rejection reason is reported instead.
                        var rejection = parseFailureCount > 0 && parseFailureCount == matchedStructureGeoJsons.Count
                            ? "GeoJSON parse failed."
                            : lastRejectionReason;
                        unsuccessfulImports.Add(new ProjectGeoJsonImportReportRow
                        {
                            FileName = projectFileName,
                            GeoJsonFile = BuildGeoJsonDisplayPath(matchedGeoJson),
                            Reason = rejection
                        });
                        continue;
                    }

                    // The report shows the first contributing upload; with three contributing
                    // uploads it reads "name (+2 more)".
                    var writableGeoJson = usedStructureGeoJsons.FirstOrDefault() ?? matchedGeoJson;
                    var writableGeoJsonDisplay = BuildGeoJsonDisplayPath(writableGeoJson);
                    if (usedStructureGeoJsons.Count > 1)
                    {
                        writableGeoJsonDisplay += " (+" + (usedStructureGeoJsons.Count - 1) + " more)";
                    }

                    var consolidatedForFile = ConsolidateAnnotationsByStructure(consolidated);
                    if (consolidatedForFile.Count == 0)
                    {
                        unsuccessfulImports.Add(new ProjectGeoJsonImportReportRow
                        {
                            FileName = projectFileName,
                            GeoJsonFile = writableGeoJsonDisplay,
                            Reason = "No valid annotations could be consolidated."
                        });
                        continue;
                    }

                    // The existing annotation file is replaced whole with the consolidated list;
                    // the directory is created first because it may not exist yet.
                    var outputPath = $"{PROJECTS_PATH}{projectId}/Annotations/{projectFile!.Id}.json";
                    try
                    {
                        var outputDir = Path.GetDirectoryName(outputPath);
                        if (!string.IsNullOrWhiteSpace(outputDir))
                        {
                            Directory.CreateDirectory(outputDir);
                        }
                        System.IO.File.WriteAllText(
                            outputPath,
                            JsonConvert.SerializeObject(consolidatedForFile)
                        );
                        successfulImports.Add(new ProjectGeoJsonImportReportRow
                        {
                            FileName = projectFileName,
                            GeoJsonFile = writableGeoJsonDisplay
                        });
                    }
                    catch
                    {
                        unsuccessfulImports.Add(new ProjectGeoJsonImportReportRow
                        {
                            FileName = projectFileName,
                            GeoJsonFile = writableGeoJsonDisplay,
                            Reason = "Failed to write annotations file."
                        });
                    }
                }

                // Lists every upload that never contributed annotations, including uploads whose
                // name matched a file but produced nothing; uploads that contributed to a file
                // whose write then failed are not listed here.
                var unmatchedGeoJsonFiles = new List<ProjectGeoJsonImportReportRow>();
                foreach (var geoJsonEntry in geoJsonEntries)
                {
                    if (!usedGeoJsonPayloads.Contains(geoJsonEntry.Value))
                    {
                        unmatchedGeoJsonFiles.Add(new ProjectGeoJsonImportReportRow
                        {
                            FileName = "-",
                            GeoJsonFile = BuildGeoJsonDisplayPath(geoJsonEntry.Value),
                            Reason = "No matching project file."
                        });
                    }
                }

                return new ProjectGeoJsonImportResult
                {
                    Success = true,
                    ImportedCount = successfulImports.Count,
                    SuccessfulImports = successfulImports,
                    ProjectFilesWithoutImport = unsuccessfulImports,
                    UnmatchedGeoJsonFiles = unmatchedGeoJsonFiles
                };
            }
            catch (JsonException jex)
            {
                Logger.Error("Invalid JSON in ImportAllProjectAnnotationsGeoJson", jex);
                return new ProjectGeoJsonImportResult
                {
                    Success = false,
                    Error = "Invalid JSON",
                    ErrorCode = "InvalidJson"
                };
            }
            catch (Exception e)
            {
                Logger.Error("Error in ImportAllProjectAnnotationsGeoJson", e);
                return new ProjectGeoJsonImportResult
                {
                    Success = false,
                    Error = e.Message
                };
            }
        }


        /// <summary>
        /// Strips only the last extension, then trims and lowercases: "a.ome.tif" gives "a.ome" and
        /// "Slide .geojson" gives "slide".
        /// </summary>
        private static string NormalizeGeoJsonFileKey(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            var trimmed = name.Trim();
            var lastDot = trimmed.LastIndexOf('.');
            // lastDot > 0 keeps names that only start with a dot whole, so ".geojson" stays
            // ".geojson" instead of becoming empty.
            if (lastDot > 0)
            {
                trimmed = trimmed.Substring(0, lastDot);
            }

            return trimmed.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Gives structure labels and classification names the same trimmed-lowercase form, so
        /// matching is case-insensitive; blank input gives an empty string.
        /// </summary>
        private static string NormalizeGeoJsonStructureKey(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            return name.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Reads a feature's structure name from properties.classification, either as a string or
        /// as an object's "name", and falls back to properties.name; with no properties object the
        /// result is an empty string.
        /// </summary>
        private static string GetGeoJsonClassificationKey(JToken featureToken)
        {
            var properties = featureToken?["properties"] as JObject;
            if (properties is null)
            {
                return string.Empty;
            }

            var classification = properties["classification"];
            if (classification != null)
            {
                if (classification.Type == JTokenType.String)
                {
                    return NormalizeGeoJsonStructureKey(classification.Value<string>());
                }

                // Example: {"classification":{"name":"Tumor"}} gives "tumor"; an object with a
                // blank name, or a classification of any other token type, falls through to
                // properties.name.
                if (classification.Type == JTokenType.Object)
                {
                    var name = classification["name"]?.Value<string>();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        return NormalizeGeoJsonStructureKey(name);
                    }
                }
            }

            return NormalizeGeoJsonStructureKey(properties["name"]?.Value<string>());
        }
    }
}
