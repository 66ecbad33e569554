/*
 * Exposes authenticated HTTP endpoints under api/project. Most of them resolve the current user,
 * forward to the project, Python and modules services, and return the results as anonymous JSON
 * objects or file downloads. The controller also serves training datasets straight from disk.
 * Requests for dataset images, labels and COCO-style annotations resolve names under
 * PROJECTS_PATH/{projectId}/dataset through a chain of fallbacks backed by two process-wide static
 * caches. Endpoints that touch storage call UpdatePaths first, so the storage and temp roots come
 * from a fresh read of appsettings.json rather than from the options injected at construction.
 * Most write endpoints turn an InvalidOperationException into a 400 carrying the exception
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Coravel;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;
using ZalreBex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NLog;

namespace ZalreBex.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user unless it carries its own AllowAnonymous
    /// attribute, as the report, chart, thumbnail, webhook and dataset endpoints do.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class ProjectController : ControllerBase
    {
        /// <summary>
        /// Chooses how CheckFileMappings finalizes once every file is uniquely mapped. Import
        /// finalizes a newly imported project set, and Update finalizes file changes to existing
        /// projects. Because the action takes it as a plain parameter, it is bound from the route
        /// or query string.
        /// </summary>
        public enum ProjectActionMode
        {
            Import,
            Update
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IUserService _userService;
        private readonly IProjectService _projectService;
        private readonly IModulesService _modulesService;
        private readonly IPythonService _pythonService;
        private readonly DatabaseContext _databaseContext;
        /// <summary>
        /// The settings object and the four root paths are not readonly because UpdatePaths
        /// replaces all of them. Endpoints that call UpdatePaths work with roots reread from
        /// appsettings.json, and the others keep the values set in the constructor.
        /// </summary>
        private AppSettings _appSettings;
        /// <summary>
        /// Storage root used to resolve and relativize image paths in GetProject, ImageThumbnail
        /// and WalkDir.
        /// </summary>
        private string BASE_DIR;
        /// <summary>
        /// Each temp subfolder ends in "projects/", "reports/" or "files/", so plain string
        /// concatenation such as $"{PROJECTS_PATH}{id}/report.xlsx" lands inside the folder without
        /// an extra separator.
        /// </summary>
        private string PROJECTS_PATH;
        private string REPORTS_PATH;
        private string FILES_PATH;

        /// <summary>
        /// Static, so it outlives the per-request controller instance. The key is the folder path
        /// plus "|" plus the kind, compared with the default case-sensitive comparer, unlike the
        /// two COCO dictionaries. Entries count as fresh for 30 seconds, are replaced on rebuild
        /// and are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FolderStemIndexCacheEntry> _datasetFolderStemIndexCache = new ConcurrentDictionary<string, FolderStemIndexCacheEntry>();
        /// <summary>
        /// Keyed by annotation file path, ignoring case. An entry is reused only within five
        /// minutes of its build and only while the file's last write time still equals the recorded
        /// one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CocoIndexCacheEntry> _cocoIndexCache = new ConcurrentDictionary<string, CocoIndexCacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds one lock object per annotation file. Concurrent first requests for the same file
        /// therefore parse it only once, while builds for different files can run in parallel. Lock
        /// objects are added and never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> _cocoIndexBuildLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Snapshot of one folder listing. It maps each lower-cased file stem to the full path of
        /// the file whose extension ranks best for the requested kind.
        /// </summary>
        private sealed class FolderStemIndexCacheEntry
        {
            public DateTime CreatedUtc { get; set; }
            public Dictionary<string, string> StemToPath { get; set; }
        }

        /// <summary>
        /// Parsed COCO annotation file, indexed for per-image lookups, plus a memo of the responses
        /// already built from it.
        /// </summary>
        private sealed class CocoIndexCacheEntry
        {
            public DateTime CreatedUtc { get; set; }
            /// <summary>
            /// Last write time of the file when the index was built. A differing current timestamp
            /// forces a rebuild even inside the five-minute window.
            /// </summary>
            public DateTime FileLastWriteUtc { get; set; }
            /// <summary>
            /// True when info.description contains "object detection" in any case.
            /// BuildCocoAnnotationResponse still switches an individual image to segmentation when
            /// any of its annotations carries polygons.
            /// </summary>
            public bool IsDetectionByDescription { get; set; }
            /// <summary>
            /// Each image is stored under its lower-cased file_name. It is also stored under its
            /// stem when no other entry already holds that stem, so "a.jpg" can be found as either
            /// "a.jpg" or "a".
            /// </summary>
            public Dictionary<string, CocoImage> ImageByFileNameLower { get; set; }
            public Dictionary<int, List<CocoAnnotation>> AnnotationsByImageId { get; set; }
            /// <summary>
            /// Caches the finished response per requested lower-cased name. Entries are added with
            /// TryAdd, so when two requests build the same name at once, the first stored object is
            /// kept and returned from then on.
            /// </summary>
            public ConcurrentDictionary<string, object> ResponseByFileNameLower { get; set; }
        }

        /// <summary>
        /// Tries the exact lower-cased name first, then its stem. Example: a request for
        /// "Img_01.PNG" arrives as "img_01.png"; if the file_name was "img_01.jpg" the exact lookup
        /// fails, but "img_01" was indexed at build time, so the jpg image is returned.
        /// </summary>
        private static CocoImage ResolveCocoImage(CocoIndexCacheEntry cache, string nameKeyLower)
        {
            if (cache?.ImageByFileNameLower == null || string.IsNullOrWhiteSpace(nameKeyLower))
            {
                return null;
            }
            if (cache.ImageByFileNameLower.TryGetValue(nameKeyLower, out var img) && img != null)
            {
                return img;
            }
            // GetFileNameWithoutExtension also drops any folder part, so a request for "sub/x.png"
            // falls back to the entry stored under "x".
            var stem = Path.GetFileNameWithoutExtension(nameKeyLower);
            if (string.IsNullOrEmpty(stem))
            {
                return null;
            }
            cache.ImageByFileNameLower.TryGetValue(stem, out img);
            return img;
        }

        /// <summary>
        /// Newtonsoft deserializes a JSON array or object held in an object-typed property into a
        /// JToken, so the first cast normally succeeds. Any other value goes through
        /// JToken.FromObject, and null stays null.
        /// </summary>
        private static JToken CocoSegToken(object raw)
        {
            if (raw == null) return null;
            return raw as JToken ?? raw as JArray ?? JToken.FromObject(raw);
        }

        /// <summary>
        /// A polygon counts only when the outer value is an array holding at least one inner array
        /// of six or more numbers, that is, three x,y pairs. An RLE-style object is not a JArray
        /// and yields false.
        /// </summary>
        private static bool CocoSegHasPolygons(object raw)
        {
            var token = CocoSegToken(raw);
            if (!(token is JArray outer)) return false;
            foreach (var polyTok in outer)
            {
                if (polyTok is JArray poly && poly.Count >= 6) return true;
            }
            return false;
        }

        /// <summary>
        /// Turns each flat [x1,y1,x2,y2,...] list into point pairs and appends one {category_id,
        /// points} object per list with at least two points. A trailing odd value is ignored
        /// because the loop needs j+1 &lt; Count. Example: [10,20,30,40,50] gives (10,20) and
        /// (30,40). A four-number list is kept here even though CocoSegHasPolygons requires six.
        /// ToObject&lt;double&gt; throws on non-numeric entries, and the caller catches that per
        /// annotation.
        /// </summary>
        private static void AppendCocoPolygons(List<object> polygons, object raw, int categoryId)
        {
            var token = CocoSegToken(raw);
            if (!(token is JArray outer)) return;
            foreach (var polyTok in outer)
            {
                if (!(polyTok is JArray poly)) continue;
                var points = new List<double[]>();
                for (var j = 0; j + 1 < poly.Count; j += 2)
                {
                    var ox = poly[j].ToObject<double>();
                    var oy = poly[j + 1].ToObject<double>();
                    points.Add(new[] { ox, oy });
                }
                if (points.Count > 1)
                {
                    polygons.Add(new { category_id = categoryId, points = points });
                }
            }
        }

        /// <summary>
        /// Builds the viewer payload for one requested image name. It returns a detection list of
        /// boxes or a segmentation list of polygons, both with the image's width and height, or
        /// just an empty polygons array when the name or image cannot be resolved. Successful
        /// results are memoized in the cache entry, so repeat requests for the same name skip this
        /// work until the index is rebuilt.
        /// </summary>
        private static object BuildCocoAnnotationResponse(CocoIndexCacheEntry cache, string nameKeyLower)
        {
            if (cache == null || cache.ImageByFileNameLower == null || string.IsNullOrWhiteSpace(nameKeyLower))
            {
                return new { polygons = Array.Empty<object>() };
            }

            // The memo is keyed by the requested name, not by the resolved image, so "a.png" and
            // "a" are cached separately even when both resolve to the same image.
            if (cache.ResponseByFileNameLower != null
                && cache.ResponseByFileNameLower.TryGetValue(nameKeyLower, out var cachedResp))
            {
                return cachedResp;
            }

            // Unresolved names return a fresh empty result every time, because only found images
            // are memoized.
            var img = ResolveCocoImage(cache, nameKeyLower);
            if (img == null)
            {
                return new { polygons = Array.Empty<object>() };
            }

            List<CocoAnnotation> anns;
            if (cache.AnnotationsByImageId != null
                && cache.AnnotationsByImageId.TryGetValue(img.id, out var mappedAnns))
            {
                anns = mappedAnns;
            }
            else
            {
                anns = new List<CocoAnnotation>();
            }

            // Detection mode is decided for the whole file by its description, then overridden per
            // image. If any annotation of this image has polygon data in segmentation or
            // segmentation_poly, the image is rendered as segmentation. If the check throws, the
            // decision reached so far stands.
            var isDet = cache.IsDetectionByDescription;
            if (isDet)
            {
                try
                {
                    foreach (var a in anns)
                    {
                        if (CocoSegHasPolygons(a?.segmentation) || CocoSegHasPolygons(a?.segmentation_poly)) { isDet = false; break; }
                    }
                }
                catch { }
            }

            if (isDet)
            {
                var dets = new List<object>();
                foreach (var ann in anns)
                {
                    // Annotations without at least four bbox values are skipped. The first four
                    // values are copied in order without conversion, and any extra values are
                    // dropped.
                    if (ann?.bbox == null || ann.bbox.Count < 4) continue;
                    dets.Add(new { category_id = ann.category_id, bbox = new[] { ann.bbox[0], ann.bbox[1], ann.bbox[2], ann.bbox[3] } });
                }
                // The kind field tells the client which of the two payload shapes it received.
                var detResp = new { width = img.width, height = img.height, kind = "detection", dets = dets };
                cache.ResponseByFileNameLower?.TryAdd(nameKeyLower, detResp);
                return detResp;
            }

            var polygons = new List<object>();
            foreach (var ann in anns)
            {
                try
                {
                    // segmentation_poly is read only when segmentation added no polygon, so one
                    // annotation never contributes from both fields. The try block isolates each
                    // annotation: a null annotation throws on category_id, and a malformed one
                    // throws in ToObject; either is skipped while the rest still render.
                    var countBefore = polygons.Count;
                    AppendCocoPolygons(polygons, ann?.segmentation, ann.category_id);
                    if (polygons.Count == countBefore)
                    {
                        AppendCocoPolygons(polygons, ann?.segmentation_poly, ann.category_id);
                    }
                }
                catch { }
            }

            var resp = new { width = img.width, height = img.height, kind = "segmentation", polygons = polygons };
            cache.ResponseByFileNameLower?.TryAdd(nameKeyLower, resp);
            return resp;
        }

        /// <summary>
        /// Returns the cached index while it is fresh; otherwise it parses the file under the
        /// per-file lock. It returns null for a blank or missing path, an unreadable or unparseable
        /// file, or a document lacking the images or annotations arrays. Null results are not
        /// cached, so every later call parses the file again.
        /// </summary>
        private static CocoIndexCacheEntry GetOrBuildCocoIndex(string annFile)
        {
            if (string.IsNullOrWhiteSpace(annFile) || !System.IO.File.Exists(annFile))
            {
                return null;
            }

            // The time is captured once before locking, so the freshness recheck inside the lock
            // and the CreatedUtc of a new entry use the same instant.
            var now = DateTime.UtcNow;
            var ttl = TimeSpan.FromMinutes(5);
            DateTime lastWriteUtc;
            try
            {
                // If the timestamp cannot be read, DateTime.MinValue is recorded. An entry built
                // that way stays valid only while later reads keep failing in the same way.
                lastWriteUtc = System.IO.File.GetLastWriteTimeUtc(annFile);
            }
            catch
            {
                lastWriteUtc = DateTime.MinValue;
            }

            // Fast path without locking. Example: an index built at time t is reused for a request
            // at t plus 4m59s if the timestamp is unchanged, but it is rebuilt at t plus 5m01s
            // even when the file is untouched.
            if (_cocoIndexCache.TryGetValue(annFile, out var existing)
                && existing != null
                && (now - existing.CreatedUtc) <= ttl
                && existing.FileLastWriteUtc == lastWriteUtc)
            {
                return existing;
            }

            var buildLock = _cocoIndexBuildLocks.GetOrAdd(annFile, _ => new object());
            lock (buildLock)
            {
                // Checks again after acquiring the lock, because another thread may have finished
                // building while this one was waiting.
                if (_cocoIndexCache.TryGetValue(annFile, out existing)
                    && existing != null
                    && (now - existing.CreatedUtc) <= ttl
                    && existing.FileLastWriteUtc == lastWriteUtc)
                {
                    return existing;
                }

                try
                {
                    var txt = System.IO.File.ReadAllText(annFile);
                    // The whole file is read into memory and deserialized into CocoRoot. Any parse
                    // error lands in the catch below and yields null.
                    var doc = JsonConvert.DeserializeObject<CocoRoot>(txt);
                    if (doc?.images == null || doc.annotations == null)
                    {
                        return null;
                    }

                    bool isDetectionByDescription = false;
                    try
                    {
                        // A missing info block or description becomes an empty string, which
                        // leaves the flag false.
                        var desc = doc.info?.description ?? "";
                        isDetectionByDescription = desc.IndexOf("object detection", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    catch
                    {
                    }

                    var imageByFileNameLower = new Dictionary<string, CocoImage>(StringComparer.OrdinalIgnoreCase);
                    foreach (var im in doc.images)
                    {
                        // Images without a file_name are not indexed, so requests can never reach
                        // them.
                        if (im == null || string.IsNullOrEmpty(im.file_name)) continue;
                        var full = im.file_name.ToLowerInvariant();
                        // Full names always overwrite earlier entries, while stem entries only
                        // fill gaps. A later image whose file_name has no extension, such as "a",
                        // can therefore replace the stem entry that "a.jpg" created earlier.
                        imageByFileNameLower[full] = im;

                        var stem = Path.GetFileNameWithoutExtension(full);
                        if (!string.IsNullOrEmpty(stem) && !imageByFileNameLower.ContainsKey(stem))
                        {
                            imageByFileNameLower[stem] = im;
                        }
                    }

                    // Annotations are grouped by image_id in document order. Annotations whose
                    // image_id matches no indexed image are kept but are never looked up.
                    var annsByImageId = new Dictionary<int, List<CocoAnnotation>>();
                    foreach (var ann in doc.annotations)
                    {
                        if (ann == null) continue;
                        if (!annsByImageId.TryGetValue(ann.image_id, out var list))
                        {
                            list = new List<CocoAnnotation>();
                            annsByImageId[ann.image_id] = list;
                        }
                        list.Add(ann);
                    }

                    var entry = new CocoIndexCacheEntry
                    {
                        CreatedUtc = now,
                        FileLastWriteUtc = lastWriteUtc,
                        IsDetectionByDescription = isDetectionByDescription,
                        ImageByFileNameLower = imageByFileNameLower,
                        AnnotationsByImageId = annsByImageId,
                        ResponseByFileNameLower = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    };
                    // The indexer replaces any stale entry, and the stale entry's response memo is
                    // discarded with it.
                    _cocoIndexCache[annFile] = entry;
                    return entry;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Finds a dataset file by stem when the exact name is missing, for example "tile_7.png"
        /// resolving to "tile_7.tif". Only the top level of the folder is indexed. It returns false
        /// for blank inputs, a missing folder, an empty stem, a stem that is not in the folder, or
        /// any exception while listing.
        /// </summary>
        private static bool TryResolveByStemCached(string baseFolderPath, string kind, string name, out string resolvedPath)
        {
            resolvedPath = null;
            if (string.IsNullOrWhiteSpace(baseFolderPath) || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            if (!Directory.Exists(baseFolderPath))
            {
                return false;
            }

            // The kind is normalized here as well, so the cache key and the extension preference
            // agree. Any value other than "label" uses the image preferences.
            kind = (kind ?? "image").ToLowerInvariant();
            var cacheKey = baseFolderPath + "|" + kind;
            var now = DateTime.UtcNow;
            var ttl = TimeSpan.FromSeconds(30);

            // A fresh hit answers without rescanning the folder. The File.Exists check rejects
            // files deleted since the listing, and an expired or missing entry falls through to a
            // rebuild.
            if (_datasetFolderStemIndexCache.TryGetValue(cacheKey, out var cached))
            {
                if (cached?.StemToPath != null && (now - cached.CreatedUtc) <= ttl)
                {
                    var stem = (Path.GetFileNameWithoutExtension(name) ?? string.Empty).ToLowerInvariant();
                    if (stem.Length == 0)
                    {
                        return false;
                    }
                    return cached.StemToPath.TryGetValue(stem, out resolvedPath) && System.IO.File.Exists(resolvedPath);
                }
            }

            try
            {
                // Array order is the preference order, and an earlier index wins. Example: an
                // image folder holding a.npy and a.tif maps "a" to a.tif, because ".tif" has index
                // 3 and ".npy" has index 6, whatever order the files are listed in. Labels
                // additionally accept .txt and .json, after the image extensions.
                var imageExts = new[] { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".npy" };
                var labelExts = new[] { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".txt", ".json" };
                var prefs = kind == "label" ? labelExts : imageExts;

                int Rank(string ext)
                {
                    var e = (ext ?? string.Empty).ToLowerInvariant();
                    var idx = Array.IndexOf(prefs, e);
                    // Extensions outside the list rank int.MaxValue, so such a file keeps its stem
                    // only if no listed extension shares it.
                    return idx >= 0 ? idx : int.MaxValue;
                }

                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var filePath in Directory.EnumerateFiles(baseFolderPath, "*", SearchOption.TopDirectoryOnly))
                {
                    var stem = (Path.GetFileNameWithoutExtension(filePath) ?? string.Empty).ToLowerInvariant();
                    if (stem.Length == 0)
                    {
                        continue;
                    }

                    if (!map.TryGetValue(stem, out var prev))
                    {
                        map[stem] = filePath;
                        continue;
                    }

                    var newExt = Path.GetExtension(filePath);
                    var oldExt = Path.GetExtension(prev);
                    // A strict comparison means equal ranks, such as two unlisted extensions, keep
                    // whichever file the file system listed first.
                    if (Rank(newExt) < Rank(oldExt))
                    {
                        map[stem] = filePath;
                    }
                }

                var entry = new FolderStemIndexCacheEntry
                {
                    CreatedUtc = now,
                    StemToPath = map
                };
                // The fresh index is stored before the lookup, so even a miss refreshes the folder
                // snapshot for the next 30 seconds. Concurrent rebuilds simply overwrite each
                // other.
                _datasetFolderStemIndexCache[cacheKey] = entry;

                var key = (Path.GetFileNameWithoutExtension(name) ?? string.Empty).ToLowerInvariant();
                if (key.Length == 0)
                {
                    return false;
                }

                return map.TryGetValue(key, out resolvedPath) && System.IO.File.Exists(resolvedPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a relative path that may include subfolders of the split, such as
        /// "images/sub/a.png". Both slash styles are converted to the platform separator, and
        /// rooted paths are rejected. The normalized full path must start with the root plus a
        /// separator, compared ignoring case, so ".." segments that climb out of the split are
        /// refused. The result must also be an existing file.
        /// </summary>
        private static bool TryResolveWithinSplitPath(string splitRoot, string requestedRelativePath, out string resolvedPath)
        {
            resolvedPath = null;
            if (string.IsNullOrWhiteSpace(splitRoot) || string.IsNullOrWhiteSpace(requestedRelativePath))
            {
                return false;
            }
            if (!Directory.Exists(splitRoot))
            {
                return false;
            }
            var cleaned = requestedRelativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(cleaned))
            {
                return false;
            }
            var rootFull = Path.GetFullPath(splitRoot);
            var combinedFull = Path.GetFullPath(Path.Combine(rootFull, cleaned));
            // Appending the separator stops a sibling folder such as "train2" from passing as
            // inside "train". A path equal to the root passes this check but then fails
            // File.Exists because it is a directory.
            if (!combinedFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !combinedFull.Equals(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!System.IO.File.Exists(combinedFull))
            {
                return false;
            }
            resolvedPath = combinedFull;
            return true;
        }

        /// <summary>
        /// True when AnalysisController.IsInsideDirectory places the path under either the projects
        /// root or the reports root.
        /// </summary>
        private bool IsInProjectsOrReports(string path)
        {
            return AnalysisController.IsInsideDirectory(PROJECTS_PATH, path) || AnalysisController.IsInsideDirectory(REPORTS_PATH, path);
        }

        /// <summary>
        /// Lets Webhook push job messages to SignalR groups named after the job id.
        /// </summary>
        private readonly IHubContext<JobProgressHub> _hubContext;

        public ProjectController(IUserService userService, IPythonService pythonService, IModulesService modulesService, IProjectService projectService, DatabaseContext databaseContext, IHubContext<JobProgressHub> hubContext, IOptions<AppSettings> configuration)
        {
            _projectService = projectService;
            _modulesService = modulesService;
            _userService = userService;
            _pythonService = pythonService;
            _databaseContext = databaseContext;
            _hubContext = hubContext;
            _appSettings = configuration.Value;

            // The roots are first derived from the injected options, and UpdatePaths recomputes
            // them the same way from a fresh settings load.
            BASE_DIR = _appSettings.StoragePath;
            PROJECTS_PATH = Path.Combine(_appSettings.TempPath, "projects/");
            REPORTS_PATH = Path.Combine(_appSettings.TempPath, "reports/");
            FILES_PATH = Path.Combine(_appSettings.TempPath, "files/");
        }

        private void InvalidateProjectCache(Guid projectId)
        {
        }

        /// <summary>
        /// Returns a 400 with success false and the exception message. Most write endpoints route
        /// every InvalidOperationException here, whether it comes from the module license check in
        /// ExportGallery or from the project service.
        /// </summary>
        private IActionResult ModuleLicenseBadRequest(InvalidOperationException ex)
        {
            return BadRequest(new { success = false, error = ex.Message });
        }

        private static AppSettings GetAppSettings()
        {
            // Reloads the settings from appsettings.json on every call instead of reusing the
            // injected options.
            return AppSettings.Load("appsettings.json");
        }

        /// <summary>
        /// Replaces _appSettings as well as the four roots. Later reads in the same request, such
        /// as TempPath in ImportPixelClassifier and SchedulerHasActiveJob, therefore also see the
        /// reloaded values.
        /// </summary>
        private void UpdatePaths()
        {
            _appSettings = GetAppSettings();
            BASE_DIR = _appSettings.StoragePath;
            PROJECTS_PATH = Path.Combine(_appSettings.TempPath, "projects/");
            FILES_PATH = Path.Combine(_appSettings.TempPath, "files/");
            REPORTS_PATH = Path.Combine(_appSettings.TempPath, "reports/");
        }

        [AllowAnonymous]
        [HttpGet("report")]
        public IActionResult DownloadReport([FromQuery] Guid id)
        {
            // The id is first looked up as a project. When no project exists, it is treated as a
            // merged report id under REPORTS_PATH/mergedReports/{id}, where an optional
            // reportName.txt supplies the download name and "merged" is the default.
            var project = _databaseContext.Projects.Include(c => c.ProjectFiles).FirstOrDefault(c => c.Id == id);
            var mimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            var projectPath = System.IO.Path.Combine(PROJECTS_PATH, id.ToString());
            string name = "";

            if (project == null)
            {
                projectPath = System.IO.Path.Combine(REPORTS_PATH, "mergedReports", id.ToString());
                if (System.IO.File.Exists(projectPath + "/reportName.txt"))
                {
                    name = System.IO.File.ReadAllText(projectPath + "/reportName.txt");
                }
                else
                {
                    name = "merged";
                }
            }
            else
            {
                // For a real project, the download name comes from
                // ProjectService.BuildJobReportBaseName using the current local time.
                name = ProjectService.BuildJobReportBaseName(project, DateTime.Now);
            }

            // An .xlsm report is preferred over .xlsx when both exist. Either is sent with the
            // xlsx spreadsheet MIME type and a name ending in the matching extension.
            if (System.IO.File.Exists(projectPath + "/report.xlsm"))
            {
                var reportPath = projectPath + "/report.xlsm";
                var reportName = name + ".xlsm";
                return File(System.IO.File.ReadAllBytes(reportPath), mimeType, reportName);
            }

            if (System.IO.File.Exists(projectPath + "/report.xlsx"))
            {
                var reportPath = projectPath + "/report.xlsx";
                var reportName = name + ".xlsx";
                return File(System.IO.File.ReadAllBytes(reportPath), mimeType, reportName);
            }

            // Without a report file, the response is a plain text message instead of a file.
            return Content("Error: report file not found");
        }

        [AllowAnonymous]
        [HttpGet("report_name")]
        public IActionResult GetReportName([FromQuery] Guid id)
        {
            // Applies the same naming rules as DownloadReport, so the client can show the download
            // name before fetching the file.
            var project = _databaseContext.Projects.Include(c => c.ProjectFiles).FirstOrDefault(c => c.Id == id);
            var projectPath = System.IO.Path.Combine(PROJECTS_PATH, id.ToString());
            string name;
            if (project == null)
            {
                projectPath = System.IO.Path.Combine(REPORTS_PATH, "mergedReports", id.ToString());
                if (System.IO.File.Exists(projectPath + "/reportName.txt"))
                {
                    name = System.IO.File.ReadAllText(projectPath + "/reportName.txt");
                }
                else
                {
                    name = "merged";
                }
            }
            else
            {
                name = ProjectService.BuildJobReportBaseName(project, DateTime.Now);
            }

            return Ok(name);
        }


        [AllowAnonymous]
        [HttpGet("report_chart")]
        public IActionResult GetReportChart([FromQuery] string path)
        {
            // Reloads the roots so the lookup below uses the current temp path.
            UpdatePaths();
            // Normalize provided path to relative with OS separators
            var secure = (path ?? "").Replace('\\', '/').TrimStart('/');
            // The relative path is tried under PROJECTS_PATH first, then the same path under
            // REPORTS_PATH. Relative paths from WalkProjectDir therefore work for both project
            // folders and the "mergedReports/..." entries.
            var projectsPath = System.IO.Path.Combine(PROJECTS_PATH, secure.Replace('/', Path.DirectorySeparatorChar));
            if (!System.IO.File.Exists(projectsPath))
            {
                // fall back to reports path
                var reportsPath = System.IO.Path.Combine(REPORTS_PATH, secure.Replace('/', Path.DirectorySeparatorChar));
                if (System.IO.File.Exists(reportsPath)) projectsPath = reportsPath;
            }
            // A file is sent only when it exists and IsInProjectsOrReports accepts the combined
            // path. It is always labelled image/jpeg, whatever its extension.
            if (System.IO.File.Exists(projectsPath) && IsInProjectsOrReports(projectsPath))
            {
                return File(System.IO.File.ReadAllBytes(projectsPath), "image/jpeg");
            }
            return null;
        }


        [HttpGet("report_data")]
        public object GetReport([FromQuery] Guid id)
        {
            // First throws when no project has this id. The report is then read from the fixed
            // report.xlsx location and returned as base64 inside JSON.
            var project = _databaseContext.Projects.Include(c => c.ProjectFiles).First(c => c.Id == id);
            var report_location = $"{PROJECTS_PATH}{id}/report.xlsx";
            var report = Convert.ToBase64String(System.IO.File.ReadAllBytes(report_location));

            return new { content = report };
        }

        [HttpGet("export_annotations_by_structure")]
        public IActionResult ExportAnnotationsByStructure([FromQuery] Guid id, [FromQuery] int structureId)
        {
            try
            {
                // The service builds the export stream for one structure, and File streams it back
                // with a timestamped name.
                var user = _userService.GetCurrentUser(User.Identity);
                var stream = _projectService.ExportAnnotationsByStructure(id, structureId, user);

                var fileName = $"annotations_structure_{structureId}_{DateTime.Now:yyyy_MM_dd_HH_mm_ss}.json";
                return File(stream, "application/json", fileName);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                // An InvalidOperationException becomes a 400 with its message. Every other
                // exception becomes a 500 with a message chosen by exception type.
                if (ex is InvalidOperationException)
                {
                    return BadRequest(new { error = ex.Message });
                }

                // The first matching type picks the message. Only the I/O case and the generic
                // fallback include the original exception text.
                var message =
                    ex is OutOfMemoryException ? "The server ran out of memory while exporting annotations." :
                    ex is IOException ? "Could not read annotations or write the temporary export: " + ex.Message :
                    ex is UnauthorizedAccessException ? "Permission denied while reading annotations or writing the temporary export." :
                    "The server could not prepare the annotation export: " + ex.Message;

                return StatusCode(500, new { error = message });
            }
        }

        [HttpPost("import_annotations_by_structure")]
        [DisableRequestSizeLimit]
        public async Task<object> ImportAnnotationsByStructure([FromQuery] Guid id, [FromQuery] int structureId)
        {
            string body;
            // Accepts either a multipart form, using only its first file, or a raw request body.
            // Either way the whole upload is read into one string. DisableRequestSizeLimit lets
            // large exports through.
            if (Request.HasFormContentType && Request.Form?.Files?.Count > 0)
            {
                using (var stream = Request.Form.Files[0].OpenReadStream())
                using (var reader = new StreamReader(stream))
                    body = await reader.ReadToEndAsync();
            }
            else
            {
                using (var reader = new StreamReader(Request.Body))
                    body = await reader.ReadToEndAsync();
            }
            var user = _userService.GetCurrentUser(User.Identity);
            // The service result is copied field by field. This action has no try block, so any
            // exception propagates, unlike the raw import below.
            var result = _projectService.ImportAnnotationsByStructure(id, structureId, body, user);
            return new
            {
                success = result.Success,
                error = result.Error,
                errorCode = result.ErrorCode,
                missingStructureIds = result.MissingStructureIds,
                missingTargets = result.MissingTargets,
                importedCount = result.ImportedCount
            };
        }

        [HttpPost("delete_annotations_by_structure")]
        public object DeleteAnnotationsByStructure([FromQuery] Guid id, [FromQuery] int structureId)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            var result = _projectService.DeleteAnnotationsByStructure(id, structureId, user);
            return new { success = result };
        }

        [HttpGet("export_all_annotations_raw")]
        public IActionResult ExportAllAnnotationsRaw([FromQuery] Guid id)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                var stream = _projectService.ExportAllAnnotationsRaw(id, user);

                var fileName = $"annotations_all_{DateTime.Now:yyyy_MM_dd_HH_mm_ss}.json";
                return File(stream, "application/json", fileName);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                // Unlike the per-structure export, an InvalidOperationException here becomes a 500
                // whose message is the exception's own text.
                var message =
                    ex is OutOfMemoryException ? "The server ran out of memory while exporting annotations." :
                    ex is IOException ? "Could not read annotations or write the temporary export: " + ex.Message :
                    ex is UnauthorizedAccessException ? "Permission denied while reading annotations or writing the temporary export." :
                    ex is InvalidOperationException ? ex.Message :
                    "The server could not prepare the annotation export: " + ex.Message;

                return StatusCode(500, new { error = message });
            }
        }

        [HttpPost("import_all_annotations_raw")]
        [DisableRequestSizeLimit]
        public async Task<object> ImportAllAnnotationsRaw([FromQuery] Guid id)
        {
            try
            {
                string body;
                // Accepts the same two upload shapes as the per-structure import: the first form
                // file, or the raw body.
                if (Request.HasFormContentType && Request.Form?.Files?.Count > 0)
                {
                    using (var stream = Request.Form.Files[0].OpenReadStream())
                    using (var reader = new StreamReader(stream))
                        body = await reader.ReadToEndAsync();
                }
                else
                {
                    using (var reader = new StreamReader(Request.Body))
                        body = await reader.ReadToEndAsync();
                }
                var user = _userService.GetCurrentUser(User.Identity);
                var result = _projectService.ImportAllAnnotationsRaw(id, body, user);
                return new
                {
                    success = result.Success,
                    error = result.Error,
                    errorCode = result.ErrorCode,
                    missingStructureIds = result.MissingStructureIds,
                    missingTargets = result.MissingTargets,
                    importedCount = result.ImportedCount
                };
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                // Every failure is reported in the normal success=false shape with errorCode
                // "AnnotationImportFailed", so the client handles it the same way as a validation
                // error from the service. missingTargets holds the single entry "-".
                var message =
                    ex is OutOfMemoryException ? "The server ran out of memory while importing annotations." :
                    ex is IOException ? "Could not read the uploaded annotation file: " + ex.Message :
                    ex is UnauthorizedAccessException ? "Permission denied while reading annotations or writing the import." :
                    ex is JsonSerializationException ? "The uploaded file is not valid project annotation JSON." :
                    ex is InvalidOperationException ? ex.Message :
                    "The server could not prepare the annotation import: " + ex.Message;

                return new
                {
                    success = false,
                    error = message,
                    errorCode = "AnnotationImportFailed",
                    missingStructureIds = new List<int>(),
                    missingTargets = new List<string> { "-" },
                    importedCount = 0
                };
            }
        }

        [HttpPost("import_all_project_annotations_geojson")]
        [DisableRequestSizeLimit]
        public async Task<object> ImportAllProjectAnnotationsGeoJson([FromQuery] Guid id)
        {
            try
            {
                var files = new List<GeoJsonImportFilePayload>();
                // Only non-empty files whose name ends in .geojson are kept; others are skipped
                // without notice. FileName is reduced to the last path segment, while RelativePath
                // keeps the client-supplied name, which may carry folder parts from a directory
                // upload.
                if (Request.Form?.Files?.Count > 0)
                {
                    foreach (var file in Request.Form.Files)
                    {
                        if (file == null || file.Length == 0) continue;
                        var fileName = Path.GetFileName(file.FileName ?? string.Empty);
                        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".geojson", StringComparison.OrdinalIgnoreCase)) continue;
                        using (var stream = file.OpenReadStream())
                        using (var reader = new StreamReader(stream))
                        {
                            var content = await reader.ReadToEndAsync();
                            files.Add(new GeoJsonImportFilePayload
                            {
                                FileName = fileName,
                                RelativePath = file.FileName,
                                Content = content
                            });
                        }
                    }
                }

                // When nothing usable was uploaded, the action answers NoGeoJsonFiles without
                // calling the service, using the same result shape as a real import.
                if (files.Count == 0)
                {
                    return new
                    {
                        success = false,
                        error = "No .geojson files found in selected directory.",
                        errorCode = "NoGeoJsonFiles",
                        importedCount = 0,
                        successfulImports = new List<ProjectGeoJsonImportReportRow>(),
                        projectFilesWithoutImport = new List<ProjectGeoJsonImportReportRow>(),
                        unmatchedGeoJsonFiles = new List<ProjectGeoJsonImportReportRow>()
                    };
                }

                var user = _userService.GetCurrentUser(User.Identity);
                var result = _projectService.ImportAllProjectAnnotationsGeoJson(id, files, user);
                // The three report lists let the client show which files imported, which project
                // files got nothing, and which GeoJSON files matched no project file.
                return new
                {
                    success = result.Success,
                    error = result.Error,
                    errorCode = result.ErrorCode,
                    importedCount = result.ImportedCount,
                    successfulImports = result.SuccessfulImports,
                    projectFilesWithoutImport = result.ProjectFilesWithoutImport,
                    unmatchedGeoJsonFiles = result.UnmatchedGeoJsonFiles
                };
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                var message =
                    ex is OutOfMemoryException ? "The server ran out of memory while importing GeoJSON annotations." :
                    ex is IOException ? "Could not read uploaded GeoJSON files: " + ex.Message :
                    ex is UnauthorizedAccessException ? "Permission denied while reading GeoJSON files or writing import output." :
                    ex is JsonSerializationException ? "One or more uploaded files are not valid GeoJSON FeatureCollection files." :
                    "The server could not prepare GeoJSON import: " + ex.Message;

                return new
                {
                    success = false,
                    error = message,
                    errorCode = "AnnotationImportFailed",
                    importedCount = 0,
                    successfulImports = new List<ProjectGeoJsonImportReportRow>(),
                    projectFilesWithoutImport = new List<ProjectGeoJsonImportReportRow>(),
                    unmatchedGeoJsonFiles = new List<ProjectGeoJsonImportReportRow>()
                };
            }
        }

        [HttpGet("get_model_metadata")]
        public async Task<object> GetAIModelMetadata(string model_path, bool online)
        {
            // Payload and Error are passed through unchanged, so the client checks the error field
            // itself.
            var result = await _pythonService.GetAIModelMetadata(model_path, online);
            return new { payload = result.Payload, error = result.Error };
        }

        [Authorize(Roles = Role.Admin)]
        [HttpPost("update_model_structure_indices")]
        public async Task<IActionResult> UpdateModelStructureIndices([FromBody] UpdateModelStructureIndicesRequest request)
        {
            // Restricted to admins. All three strings are required, and a missing StructureIndices
            // list is sent as an empty array.
            if (request == null || string.IsNullOrWhiteSpace(request.ModelPath) || string.IsNullOrWhiteSpace(request.ModelName) || string.IsNullOrWhiteSpace(request.VersionLabel))
            {
                return BadRequest(new { success = false, error = "Model path, model name and version label are required." });
            }

            var result = await _pythonService.UpdateAIModelStructureIndices(
                request.ModelPath,
                request.ModelName,
                request.VersionLabel,
                request.StructureIndices?.ToArray() ?? Array.Empty<int>());

            // The Python service reports failure through a non-blank Error string rather than an
            // exception, and that becomes a 400 here.
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                return BadRequest(new { success = false, error = result.Error });
            }

            return Ok(new { success = true, payload = result.Payload });
        }

        [HttpPost("update_model_inference_option")]
        public async Task<IActionResult> UpdateModelInferenceOption([FromBody] UpdateModelInferenceOptionRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.ModelPath) || string.IsNullOrWhiteSpace(request.ModelName) || string.IsNullOrWhiteSpace(request.VersionLabel))
            {
                return BadRequest(new { success = false, error = "Model path, model name and version label are required." });
            }

            // Same validation as the structure-index update, without the admin restriction. Option
            // names which inference setting the boolean Value applies to.
            var result = await _pythonService.UpdateAIModelInferenceOption(
                request.ModelPath,
                request.ModelName,
                request.VersionLabel,
                request.Option,
                request.Value);

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                return BadRequest(new { success = false, error = result.Error });
            }

            return Ok(new { success = true, payload = result.Payload });
        }

        [HttpPost("init_python_modules")]
        public void InitPythonModules()
        {
            _pythonService.InitPythonModules();
        }

        [HttpGet("list")]
        public object ListProjects([FromQuery] DateTime? lastProjectRefreshDate)
        {
            var user = _userService.GetCurrentUser(User.Identity);

            // The optional refresh date is passed to the service unchanged.
            return _projectService.ListProjects(user, lastProjectRefreshDate);
        }

        [HttpGet("get_message")]
        public object GetMessage(Guid id)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            return _projectService.GetMessage(id, user);
        }


        [HttpGet("object_polygon_bounds")]
        public async Task<object> GetObjectPolygonBounds(Guid id, Guid fileId, int structureId, int polygonIndex)
        {
            // The ids and polygon index are passed to the Python service unchanged.
            return await _pythonService.GetObjectPolygonBounds(id, fileId, structureId, polygonIndex);
        }

        [HttpPost("get_annotations")]
        [DisableRequestSizeLimit]
        public async Task<object> GetProjectAnnotations(Guid id, Guid fileId, [FromBody] QueryOptions queryOptions)
        {
            // The query options in the body are forwarded unchanged, and request size limits are
            // off because the payload can be large.
            return await _pythonService.GetAnnotations(id, fileId, queryOptions);
        }

        [HttpGet("annotation_counts")]
        public async Task<object> GetAnnotationCounts(Guid id)
        {
            // Stored scene counts are served when present. Otherwise the Python service counts the
            // whole project (null file id), and the saved result is returned so the next call is
            // served from storage.
            var cached = _projectService.TryReadSceneCounts(id);
            if (cached != null)
            {
                return cached;
            }

            var counts = await _pythonService.GetAnnotationCounts(id, null);
            return _projectService.SaveSceneCountsFromAnnotationCounts(id, counts);
        }

        [HttpGet("get_annotations_object")]
        public object GetProjectAnnotationsObject(Guid id, Guid fileId)
        {
            var res = _projectService.GetAnnotationsObject(id, fileId);
            return new { content = res };
        }

        [HttpGet("request")]
        public object RequestProject(Guid id)
        {
            var sw = Stopwatch.StartNew();
            var user = _userService.GetCurrentUser(User.Identity);
            // The project must belong to the current user, and First throws if it does not. Files
            // are included so their source paths can be checked.
            var project = _databaseContext.Projects.Include(c => c.ProjectFiles).ThenInclude(pf => pf.File).First(c => c.Id == id && c.Owner.Id == user.Id);
            var fileDetails = new List<FileMapping>();
            var exists = true;
            foreach (var imageFile in project.ProjectFiles)
            {
                // Each stored source path is checked on disk. If every file exists, the result is
                // built directly with all files marked uniquely mapped; if any is missing,
                // MapOldToNewFiles searches for new locations.
                var foundFile = System.IO.File.Exists(imageFile.File.SourcePath);
                exists &= foundFile;

                fileDetails.Add(new FileMapping
                {
                    File = imageFile.File,
                    NewPath = imageFile.File.SourcePath,
                    Found = foundFile,
                    DuplicatePath = false
                });
            }

            FileMappingResult result;
            if (exists)
            {
                result = new FileMappingResult()
                {
                    Projects = new List<Project>() { project },
                    FileMappings = fileDetails,
                    AllUniquelyMapped = true,
                    NewMappingsFound = false
                };
            }
            else
            {
                result = _projectService.MapOldToNewFiles(new List<Project>() { project }, fileDetails);
            }

            // Back-references from project files to projects, and from files to their project
            // files, are cleared so the returned graph does not loop back on itself when
            // serialized.
            foreach (var resProject in result.Projects)
            {
                foreach (var projectFile in resProject.ProjectFiles)
                {
                    projectFile.Project = null;
                }
            }

            result.FileMappings.ForEach(f => f.File.ProjectFiles.Clear());

            sw.Stop();
            Logger.Debug($"RequestProject id={id}, files={fileDetails.Count}, allExist={exists}, elapsed={sw.ElapsedMilliseconds}ms");
            return result;
        }

        [HttpGet("get")]
        public Task<object> GetProject(Guid id)
        {
            var sw = Stopwatch.StartNew();
            var user = _userService.GetCurrentUser(User.Identity);
            // From its use below, Item1 is the project entity, Item2 its image files and Item3 the
            // project data model.
            var project = _projectService.GetProject(id, user);

            // The roots are reloaded before computing relative paths against BASE_DIR.
            UpdatePaths();
            var imagesList = project.Item2.ToList();
            var processedImages = new List<object>(imagesList.Count);
            foreach (var img in imagesList)
            {
                var relPath = string.Empty;
                try
                {
                    if (!string.IsNullOrEmpty(img.SourcePath))
                    {
                        // A source path outside BASE_DIR yields a "../"-style relative path. If
                        // GetRelativePath throws, the absolute source path is used instead.
                        relPath = Path.GetRelativePath(BASE_DIR, img.SourcePath);
                    }
                }
                catch { relPath = img.SourcePath; }

                processedImages.Add(new
                {
                    id = img.Id,
                    state = new object(),
                    scene = img.Scene,
                    sceneName = img.SceneName,
                    fileName = img.FileName,
                    sourcePath = img.SourcePath,
                    relativePath = relPath
                });
            }

            var response = new
            {
                metadata = project.Item1.MetaData,
                id = project.Item1.Id,
                name = project.Item1.Name,
                readableId = project.Item1.ReadableId,
                type = project.Item1.Type,
                state = project.Item1.State,
                projectData = project.Item3,
                viewerConfig = LoadViewerConfig(project.Item1.Type),
                images = processedImages,
                hasStoredAnnotations = _projectService.HasStoredAnnotations(id, project.Item3),
                sessionCleanupSet = "false"
            };

            sw.Stop();
            Logger.Debug($"GetProject id={id}, files={processedImages.Count}, elapsed={sw.ElapsedMilliseconds}ms");
            // Nothing here awaits, so the synchronous result is wrapped in a completed task.
            return Task.FromResult<object>(response);
        }

        [HttpPost("saveProject")]
        public object SaveProject([FromBody] ProjectModel model)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                // Any collection the client left null is filled from the stored project data, so a
                // partial model does not wipe the parts it omitted. Only null is replaced; an
                // empty list sent by the client overwrites the stored one.
                var current = _projectService.GetProject(model.Id, user).Item3;
                if (current != null)
                {
                    model.Structures ??= current.Structures;
                    model.Tools ??= current.Tools;
                    model.TMatrices ??= current.TMatrices;
                    model.TFactors ??= current.TFactors;
                    model.TOffsets ??= current.TOffsets;
                    model.ResultProperties ??= current.ResultProperties;
                    model.ProjectProperties ??= current.ProjectProperties;
                    model.ProjectStringProperties ??= current.ProjectStringProperties;
                    model.ToolsInProject ??= current.ToolsInProject;
                    model.FormDataAICockpit ??= current.FormDataAICockpit;
                    model.SimpleParams ??= current.SimpleParams;
                }

                var success = _projectService.SaveProject(model, user);
                InvalidateProjectCache(model.Id);
                return new { success };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }


        [HttpPost("saveAnnotations")]
        public object SaveAnnotations([FromBody] byte[] data, Guid projectId, Guid fileId)
        {
            try
            {
                // The body bytes are decoded as UTF-8 JSON into a list of file annotation models.
                // Malformed JSON throws a Newtonsoft exception, which this action does not catch.
                var json = Encoding.UTF8.GetString(data);
                var annotations = JsonConvert.DeserializeObject<List<ProjectModel.File>>(json);
                var user = _userService.GetCurrentUser(User.Identity);

                var success = _projectService.SaveAnnotations(projectId, fileId, annotations, user);
                InvalidateProjectCache(projectId);
                return new { success };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("replace_annotation_layers")]
        public object ReplaceAnnotationLayers([FromBody] ReplaceAnnotationLayersRequest request)
        {
            try
            {
                // Both ids must be non-empty GUIDs. Null layer or annotation lists are sent to the
                // service as empty lists.
                if (request == null || request.ProjectId == Guid.Empty || request.FileId == Guid.Empty)
                {
                    return new { success = false, error = "projectId and fileId are required" };
                }

                var user = _userService.GetCurrentUser(User.Identity);
                var success = _projectService.ReplaceAnnotationLayers(
                    request.ProjectId,
                    request.FileId,
                    request.LayerIds ?? new List<int>(),
                    request.Annotations ?? new List<ProjectModel.File.Annotation>(),
                    user);

                InvalidateProjectCache(request.ProjectId);
                return new { success };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("delete_all_annotations")]
        public object DeleteAllAnnotations(Guid projectId)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                var success = _projectService.DeleteAllAnnotations(projectId, user);
                InvalidateProjectCache(projectId);
                return new { success };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("export_gallery")]
        public async Task<object> ExportGallery(Guid id, Guid fileId)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                // Checks the module license before the export starts, but only when the project is
                // found. The license path comes from the LicenseKey setting. The machine binding
                // is null on Windows and the request host name elsewhere. A failed check throws
                // InvalidOperationException, which returns a 400.
                var projectForModule = _projectService.GetProject(id, user)?.Item1;
                if (projectForModule != null)
                {
                    var licensePath = _appSettings?.LicenseKey;
                    var projectType = projectForModule.Type;
                    var machineBinding = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        ? null
                        : HttpContext?.Request?.Host.Host ?? "";
                    BELTADOR.Licensing.ProjectModuleLicenseGuard.EnsureProjectModuleWritable(licensePath, projectType, machineBinding);
                }
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }

            // The export runs only after the license check passes. The response carries the path
            // returned by the Python service and always reports success true.
            var result = await _pythonService.ExportGallery(id, fileId);
            return new { success = true, path = result };
        }

        [HttpPost("pending")]
        public object SetProjectsPending([FromBody] Guid[] projectIds)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);

                // The state string "pending" is passed straight to UpdateProjectState; "timed" and
                // "cancel" below follow the same pattern.
                _projectService.UpdateProjectState(projectIds, user, "pending");
                foreach (var projectId in projectIds)
                {
                    InvalidateProjectCache(projectId);
                }
                return new { success = true };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("pending_base_roi")]
        public object SetProjectsPendingBaseRoi([FromBody] Guid[] projectIds)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                // Marking projects pending for the base ROI has its own service method rather than
                // a state string.
                _projectService.SetProjectsPendingBaseRoi(projectIds, user);
                foreach (var projectId in projectIds)
                {
                    InvalidateProjectCache(projectId);
                }
                return new { success = true };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("timed")]
        public object SetProjectsTimed([FromBody] Guid[] projectIds)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);

                _projectService.UpdateProjectState(projectIds, user, "timed");
                foreach (var projectId in projectIds)
                {
                    InvalidateProjectCache(projectId);
                }
                return new { success = true };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("cancel")]
        public object SetProjectsAborted([FromBody] Guid projectId)
        {
            var user = _userService.GetCurrentUser(User.Identity);

            // Cancellation takes a single id from the body and, unlike the other state changes,
            // has no try block.
            _projectService.UpdateProjectState(new[] { projectId }, user, "cancel");
            InvalidateProjectCache(projectId);
            return new { success = true };
        }

        [HttpPost("rename")]
        public object ChangeProjectName(string[] inputs)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                // inputs[0] must be a project GUID and inputs[1] the new name. A malformed id
                // throws FormatException, which is not among the caught types.
                var projectId = Guid.Parse(inputs[0]);
                var name = inputs[1];

                _projectService.RenameProject(projectId, name, user);
                InvalidateProjectCache(projectId);
                return new { success = true };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("update_comment")]
        public object UpdateProjectComment(string[] inputs)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                var projectId = Guid.Parse(inputs[0]);
                // The comment is optional, and a missing second element passes null to the
                // service.
                var comment = inputs.Length > 1 ? inputs[1] : null;

                _projectService.UpdateProjectComment(projectId, comment, user);
                InvalidateProjectCache(projectId);
                return new { success = true };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("validate_module_change")]
        public object ValidateModuleChange([FromBody] ChangeProjectModuleRequest request)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            if (request == null)
            {
                return new ValidateModuleChangeResult { Success = false, Error = "Request body is required." };
            }

            // A null body gets a failed ValidateModuleChangeResult instead of an exception.
            // Otherwise the service's validation result is returned as is.
            return _projectService.ValidateModuleChange(request.ProjectId, request.TargetType, user);
        }

        [HttpPost("change_module")]
        public object ChangeProjectModule([FromBody] ChangeProjectModuleRequest request)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            // The service receives the whole request, and its result, including success and the
            // affected project id, is returned as is.
            var result = _projectService.ChangeProjectModule(request, user);
            if (result.Success)
            {
                InvalidateProjectCache(result.ProjectId);
                if (request != null && request.ProjectId != Guid.Empty)
                {
                    InvalidateProjectCache(request.ProjectId);
                }
            }
            return result;
        }

        [HttpPost("apply_structure_mapping")]
        public object ApplyStructureMapping([FromBody] ApplyStructureMappingRequest request)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            if (request == null)
            {
                return new ApplyStructureMappingResult { Success = false, Error = "Request body is required." };
            }

            // A null body is answered with a failed ApplyStructureMappingResult before the service
            // is called.
            var result = _projectService.ApplyStructureMapping(request, user);
            if (result.Success)
            {
                InvalidateProjectCache(request.ProjectId);
            }
            return result;
        }

        [HttpPost("set_change_date")]
        public object SetProjectChangeDate(string[] inputs)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            var projectId = Guid.Parse(inputs[0]);
            // The optional second input is parsed with RoundtripKind, so a trailing "Z" or an
            // offset keeps its DateTimeKind. A missing, unparseable or implausible value, as
            // judged by ProjectChangeDateHelper, becomes the current local time. The date actually
            // stored is echoed back.
            if (!DateTime.TryParse(inputs != null && inputs.Length > 1 ? inputs[1] : null, null, System.Globalization.DateTimeStyles.RoundtripKind, out var changeDate)
                || !ProjectChangeDateHelper.IsPlausibleChangeDate(changeDate))
            {
                changeDate = DateTime.Now;
            }

            _projectService.SetProjectChangeDateTime(projectId, changeDate, user);
            InvalidateProjectCache(projectId);

            return new { success = true, date = changeDate };
        }

        [HttpPost("reorder_queue")]
        public object ReorderPendingQueue([FromBody] Guid[] projectIds)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            // The array order is the new pending-queue order. A null array is passed on to the
            // service, and only the loop below is skipped for it.
            _projectService.SetPendingQueueOrder(projectIds, user);
            if (projectIds != null)
            {
                foreach (var projectId in projectIds)
                {
                    InvalidateProjectCache(projectId);
                }
            }
            return new { success = true };
        }

        [HttpPost("delete")]
        public object DeleteProject([FromBody] Guid[] projectIds)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            _projectService.DeleteProjects(projectIds, user);
            foreach (var projectId in projectIds)
            {
                InvalidateProjectCache(projectId);
            }
            return new { success = true };
        }

        [HttpPost("deleteGallery")]
        public object DeleteGalleryExport(string[] projectNames)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            // Gallery exports are addressed by project name, not by id.
            _projectService.DeleteGalleryExports(projectNames, user);
            return new { success = true };
        }

        [HttpPost("export")]
        public IActionResult ExportProject([FromBody] Guid[] projectIds, [FromQuery] string exportName = null)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                int? idPrefix = null;
                if (projectIds != null && projectIds.Length > 0)
                {
                    // Only the first selected project's readable id goes into the prefix. Example:
                    // readable id 42 and exportName "batch" give the download name "ID42_batch"
                    // plus the archive extension.
                    var readable = _projectService.GetProjectReadableIds(new[] { projectIds[0] }, user);
                    if (readable != null && readable.Count > 0)
                    {
                        idPrefix = readable[0];
                    }
                }

                var prefix = BuildProjectExportPrefix(idPrefix);
                var safeName = string.IsNullOrWhiteSpace(exportName) ? "export" : exportName;
                // Sanitizing can leave nothing, for example an exportName of "..." is trimmed
                // away, so the name falls back to "export".
                safeName = SanitizeFileNameSegment(safeName);
                if (string.IsNullOrWhiteSpace(safeName)) safeName = "export";
                var downloadName = prefix + safeName + ".beltador";
                return File(_projectService.ExportProjects(projectIds, user), "application/zip", downloadName);
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("export_results")]
        public IActionResult ExportProjectResults([FromBody] Guid[] projectIds)
        {
            var user = _userService.GetCurrentUser(User.Identity);

            try
            {
                // Both the archive bytes and the file name come from the service. An
                // InvalidOperationException becomes a 400 with its message; any other exception is
                // logged and becomes a 400 with a generic message.
                var export = _projectService.ExportProjectResults(projectIds, user);
                return File(export.ZipBytes, "application/zip", export.FileName);
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to export project results");
                return BadRequest(new { error = "Failed to export project results." });
            }
        }

        [HttpGet("export_config")]
        public IActionResult ExportProjectConfig(Guid id, [FromQuery] string exportName = null)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            // Same name handling as ExportProject, with "project_config" as the fallback and no id
            // prefix.
            var safeName = string.IsNullOrWhiteSpace(exportName) ? "project_config" : exportName;
            safeName = SanitizeFileNameSegment(safeName);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "project_config";
            var downloadName = safeName + ".hsacfg";
            var bytes = _projectService.ExportProjectConfig(id, user);
            return File(bytes, "application/json", downloadName);
        }

        /// <summary>
        /// An empty prefix is returned when no readable id was found, so the download name is then
        /// just the sanitized export name.
        /// </summary>
        private static string BuildProjectExportPrefix(int? readableId)
        {
            if (!readableId.HasValue)
            {
                return string.Empty;
            }

            return $"ID{readableId.Value}_";
        }

        /// <summary>
        /// Each invalid file-name character becomes an underscore, then surrounding whitespace and
        /// trailing dots and spaces are removed. Example: "a/b:c. " becomes "a_b:c" where only '/'
        /// and NUL are invalid, and "a_b_c" where ':' is invalid too.
        /// </summary>
        private static string SanitizeFileNameSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }
            return sb.ToString().Trim().TrimEnd('.', ' ');
        }

        [HttpPost("export_aimodel")]
        public object ExportAIModel([FromBody] ZalreBex.Models.AIModel aiModel)
        {
            // A missing model or blank name throws ArgumentException, which this action does not
            // catch.
            if (aiModel == null || string.IsNullOrWhiteSpace(aiModel.Name))
            {
                throw new ArgumentException("AI model name is required.", nameof(aiModel));
            }

            var downloadName = SanitizeFileNameSegment(aiModel.Name) + ".modelhsa";
            return File(_projectService.ExportAIModel(aiModel), "application/zip", downloadName);
        }

        [HttpPost("export_project_module_types")]
        public object ExportProjectModuleTypes([FromBody] string[] names)
        {
            // The zip always downloads as project_modules.zip, whatever names were selected.
            return File(_projectService.ExportProjectModuleTypes(names), "application/zip", "project_modules.zip");
        }

        [HttpPost("import")]
        [RequestSizeLimit(5000000000)]
        public object ImportProject([FromForm] IFormFile file)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            byte[] data;
            using (var ms = new MemoryStream())
            {
                // The whole upload, up to about five billion bytes, is copied into memory before
                // the bytes are handed to the service. A missing file throws here.
                file.CopyTo(ms);
                data = ms.ToArray();
            }

            return _projectService.ImportProjects(data, user);
        }

        [HttpPost("import_config")]
        [RequestSizeLimit(50000000)]
        public object ImportProjectConfig([FromForm] IFormFile file, [FromForm] Guid[] projectIds)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            // A missing file is answered in the normal result shape. The upload limit here is
            // 50,000,000 bytes.
            if (file == null)
            {
                return new { success = false, error = "No config file provided." };
            }

            byte[] data;
            using (var ms = new MemoryStream())
            {
                file.CopyTo(ms);
                data = ms.ToArray();
            }

            var result = _projectService.ImportProjectConfig(data, projectIds, user);
            return new { success = result.Success, error = result.Error, projects = result.Projects };
        }

        [HttpPost("checkFileMappings")]
        public IActionResult CheckFileMappings(ProjectActionMode mode, [FromBody] FileMappingResult input)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);

                // Fix inconsistent assignment of same source paths
                input.FileMappings.GroupBy(f => f.File.SourcePath).Where(x => x.Count() > 1).ToList().ForEach(group =>
                {
                    // All mappings that share an original source path take the first one's NewPath
                    // and Found, so one file cannot end up mapped two ways. The first is simply
                    // the first in input order, so if it is the unfound one, the whole group
                    // becomes unfound.
                    var first = group.ToList()[0];
                    foreach (var fileMapping in group)
                    {
                        fileMapping.NewPath = first.NewPath;
                        fileMapping.Found = first.Found;
                    }
                });

                // handle all projects again
                var result = _projectService.MapOldToNewFiles(input.Projects, input.FileMappings);
                // Partial import happens only in Import mode, with ImportFoundFilesOnly set and at
                // least one file not uniquely mapped. It keeps mappings that are found and not
                // duplicates, trims each project to those files, drops projects left empty, and
                // finalizes with the partial flag.
                if (!result.AllUniquelyMapped && mode == ProjectActionMode.Import && input.ImportFoundFilesOnly)
                {
                    // Remove unfound files
                    var foundFiles = result.FileMappings.Where(mapping => mapping.Found && !mapping.DuplicatePath).ToList();

                    // create sub project files
                    var foundFileIds = new HashSet<Guid>(foundFiles.Select(mapping => mapping.File.Id));
                    var projectsToImport = result.Projects
                        .Where(project => project.ProjectFiles.Any(projectFile => foundFileIds.Contains(projectFile.File.Id)))
                        .ToList();

                    // If no project keeps any found file, the remapped result is returned without
                    // importing anything.
                    if (projectsToImport.Count == 0)
                    {
                        return Ok(result);
                    }

                    foreach (var project in projectsToImport)
                    {
                        project.ProjectFiles = project.ProjectFiles
                            .Where(projectFile => foundFileIds.Contains(projectFile.File.Id))
                            .ToList();
                    }

                    result.Projects = projectsToImport;
                    result.FileMappings = foundFiles;

                    _projectService.FinalizeProjectImport(result, user, true);
                    result.ImportFoundFilesOnly = true;

                    return Ok(result);
                }
                else if (result.AllUniquelyMapped)
                {
                    switch (mode)
                    {
                        case ProjectActionMode.Import:
                            _projectService.FinalizeProjectImport(result, user);
                            break;
                        case ProjectActionMode.Update:
                            _projectService.FinalizeProjectUpdate(result, user);
                            break;
                    }

                    return Ok(result);
                }
                else
                {
                    // Otherwise the result goes back unfinalized, so the client can supply more
                    // mappings and call again.
                    return Ok(result);
                }
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
            catch (Exception ex)
            {
                // Any other exception becomes a 500 carrying its message.
                return StatusCode(500, new { error = ex.Message });
            }
        }

        [HttpPost("import_ai_model")]
        [RequestSizeLimit(5000000000)]
        public object ImportAIModel([FromForm] IFormFile file)
        {
            try
            {
                byte[] data;
                using (var ms = new MemoryStream())
                {
                    file.CopyTo(ms);
                    data = ms.ToArray();
                }

                // Any failure, including a missing file, is written to the console and reported as
                // success false and updated false.
                var updated = _projectService.ImportAIModels(data);
                return new { success = true, updated };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error with aimport_ai_model:");
                Console.WriteLine(ex);
                return new { success = false, updated = false };
            }
        }

        [HttpPost("import_pixel_classifier")]
        [RequestSizeLimit(5000000000)]
        public object ImportPixelClassifier([FromForm] IFormFile file)
        {
            // Reloads the settings so the classifier lands under the current TempPath.
            UpdatePaths();

            if (file == null || file.Length <= 0)
            {
                return BadRequest(new { success = false, error = "No classifier file uploaded." });
            }

            // GetFileName strips any folder part of the uploaded name, and only a .json extension,
            // in any case, is accepted.
            var fileName = Path.GetFileName(file.FileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return BadRequest(new { success = false, error = "Uploaded classifier file name is invalid." });
            }

            var extension = Path.GetExtension(fileName);
            if (!string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { success = false, error = "Only JSON pixel classifier files are supported." });
            }

            try
            {
                var destinationFolder = Path.Combine(_appSettings.TempPath, "pixel_classifier");
                Directory.CreateDirectory(destinationFolder);

                var destinationPath = Path.Combine(destinationFolder, fileName);
                // created records whether the file is new. FileMode.Create then overwrites an
                // existing file of the same name.
                var created = !System.IO.File.Exists(destinationPath);

                using (var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    file.CopyTo(output);
                }

                // relativePath is relative to TempPath, for example pixel_classifier/x.json, using
                // the platform separator.
                return new
                {
                    success = true,
                    created,
                    fileName,
                    relativePath = Path.GetRelativePath(_appSettings.TempPath, destinationPath)
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error importing pixel classifier");
                return StatusCode(500, new { success = false, error = "Failed to import pixel classifier." });
            }
        }

        [HttpPost("create_project_module_type_image")]
        public object CreateProjectModuleTypeImage(string name, [FromForm] IFormFile file)
        {
            var user = _userService.GetCurrentUser(User.Identity);

            byte[] data;
            using (var ms = new MemoryStream())
            {
                file.CopyTo(ms);
                data = ms.ToArray();
            }

            // The image bytes go to the service under the given module type name. A missing file
            // throws while copying.
            _projectService.CreateProjectModuleTypeImage(name, data);

            return new { success = true };
        }

        [HttpPost("save_screenshot")]
        public object SaveScreenshotImage(string fileName, string folderPath, [FromForm] IFormFile file)
        {
            byte[] data;
            using (var ms = new MemoryStream())
            {
                file.CopyTo(ms);
                data = ms.ToArray();
            }

            // The service decides where the screenshot is stored and returns its relative path.
            var relativePath = _projectService.SaveScreenshotImage(fileName, folderPath, data);

            return new { path = relativePath };
        }

        [HttpPost("create_project_module_type_json")]
        public object CreateProjectModuleTypeJsonFile(string name, [FromBody] object projectJson)
        {
            // The bound body is passed on as its ToString text, which the service stores as the
            // module type's JSON.
            _projectService.CreateProjectModuleTypeJsonFile(name, projectJson.ToString());

            return new { success = true };
        }

        [HttpPost("delete_project_module_type")]
        public object DeleteProjectModuleType(string name)
        {
            _projectService.DeleteProjectModuleType(name);

            return new { success = true };
        }

        [HttpPost("import_project_types")]
        public object ImportProjectTypes([FromForm] IFormFile file)
        {
            byte[] data;
            using (var ms = new MemoryStream())
            {
                file.CopyTo(ms);
                data = ms.ToArray();
            }

            // The uploaded archive bytes are handed to the service, and success is always reported
            // true once it returns.
            _projectService.ImportProjectTypes(data);

            return new { success = true };
        }

        [HttpPost("duplicate")]
        public object DuplicateProject([FromBody] Guid[] projectIds)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                // The duplicated projects returned by the service are sent back to the client.
                var projectList = _projectService.DuplicateProjects(projectIds, user);
                return new { success = true, projects = projectList };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("merge")]
        public object MergeProject([FromBody] Guid[] projectIds)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);

                var result = _projectService.MergeProjects(projectIds, user);
                // The service returns the merged project or null, and only the null check decides
                // the success flag.
                var success = result != null;

                if (success)
                {
                    InvalidateProjectCache(result.Id);
                }

                return new { success };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("merge/preview")]
        public async Task PreviewProjectMerge([FromBody] Guid[] projectIds)
        {
            var cancellationToken = HttpContext.RequestAborted;
            HttpContext.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
            Response.ContentType = "application/x-ndjson; charset=utf-8";
            Response.Headers["Cache-Control"] = "no-store";
            Response.Headers["X-Accel-Buffering"] = "no";

            var settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            async Task WriteMessage(object message)
            {
                await Response.WriteAsync(JsonConvert.SerializeObject(message, settings) + "\n", cancellationToken);
                await Response.Body.FlushAsync(cancellationToken);
            }

            // Example: when the service calls OnProgress(3, 10), the client receives the line
            // {"completed":3,"total":10}.
            Task OnProgress(int completed, int total)
                => WriteMessage(new { completed, total });

            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                var result = await _projectService.PreviewProjectMerge(projectIds, user, OnProgress, cancellationToken);
                await WriteMessage(new { result });
            }
            catch (InvalidOperationException ex)
            {
                // The 400 status can only be set before anything is written. Once progress lines
                // have gone out, the status stays 200 and the error arrives as the last line.
                if (!Response.HasStarted)
                {
                    Response.StatusCode = StatusCodes.Status400BadRequest;
                }
                await WriteMessage(new { error = ex.Message });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        [HttpPost("merge/confirm")]
        public IActionResult ConfirmProjectMerge([FromBody] ProjectMergeRequest request)
        {
            // Rejects a null body or invalid model state with a 400 before any merge work.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(new { success = false, error = "Invalid merge request." });
            }

            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                // The full request is passed as merge options alongside the project ids previewed
                // earlier.
                var result = _projectService.MergeProjects(request.ProjectIds, user, request);
                InvalidateProjectCache(result.Id);
                return Ok(new { success = true });
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("create")]
        public async Task<object> CreateProject([FromBody] ProjectCreationModel model)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                // Creation and file updates both return the project id the service reports.
                var projectId = await _projectService.CreateProject(model, user);
                InvalidateProjectCache(projectId);

                return new { success = true, projectId };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpPost("update_files")]
        public async Task<object> UpdateProjectFiles(Guid id, [FromBody] ProjectCreationModel model)
        {
            try
            {
                var user = _userService.GetCurrentUser(User.Identity);
                var projectId = await _projectService.UpdateProjectFiles(id, model, user);
                InvalidateProjectCache(projectId);

                return new { success = true, projectId };
            }
            catch (InvalidOperationException ex)
            {
                return ModuleLicenseBadRequest(ex);
            }
        }

        [HttpGet("load_viewer_config")]
        public object LoadViewerConfig(string name = "fluorescence_annotation")
        {
            var config = _modulesService.GetViewerConfig(name);
            return new { project_type = config.ProjectType, tools = config.Tools };
        }

        [HttpGet("get_project_types")]
        public ProjectTypesLoadResult GetProjectTypes()
        {
            return _modulesService.GetProjectTypes();
        }

        [AllowAnonymous]
        [HttpGet("image_thumbnail")]
        public async Task<IActionResult> ImageThumbnail(string path, int scene = 0)
        {
            UpdatePaths();
            // The path is resolved against BASE_DIR and normalized, and anything IsInsideDirectory
            // places outside the root gets a 404.
            var normalizedSourcePath = Path.GetFullPath(Path.Combine(BASE_DIR, path));
            if (!AnalysisController.IsInsideDirectory(BASE_DIR, normalizedSourcePath))
            {
                return NotFound();
            }
            var id = default(Guid);
            // Files are matched by their normalized full source path. An unknown file is
            // registered with a new id so its thumbnail has a folder under FILES_PATH.
            var existingFile = _databaseContext.Files.FirstOrDefault(c => c.SourcePath == normalizedSourcePath);
            if (existingFile != null)
            {
                id = existingFile.Id;
            }
            else
            {
                string[] scenes = null;
                // Only .lif files have their scene names read. The first scene name is stored, and
                // the new record always uses scene 0.
                if (Path.GetExtension(path).ToLower() == ".lif")
                {
                    scenes = await _pythonService.GetSceneNames(Path.Combine(BASE_DIR, path));
                }

                var file = new ImageFile()
                {
                    Id = Guid.NewGuid(),
                    FileName = Path.GetFileName(Path.Combine(BASE_DIR, path)),
                    SourcePath = normalizedSourcePath,
                    ProjectFiles = new List<ProjectFile>(),
                    Scene = 0,
                    SceneName = scenes != null ? scenes[0] : null,
                };

                _databaseContext.Files.Add(file);
                await _databaseContext.SaveChangesAsync();
                id = file.Id;
            }

            // A thumbnail already saved under FILES_PATH/{id} is served as is, whatever the scene
            // parameter says. The scene only matters when the Python service generates a new one.
            var expectedPath = $"{FILES_PATH}{id}/thumbnail.jpg";

            if (System.IO.File.Exists(expectedPath))
            {
                return File(System.IO.File.ReadAllBytes(expectedPath), "image/jpeg");
            }

            var thumbnail = await _pythonService.GetThumbnail(id, Path.Combine(BASE_DIR, path), scene);
            return File(thumbnail, "image/jpeg");
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB, then prints at
        /// most two decimals. Example: 1,572,864 bytes becomes 1536 KB, then 1.5 MB, shown as "1.5
        /// MB".
        /// </summary>
        private string GetReadableFileSize(FileInfo fileInfo)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double length = fileInfo.Length;
            int order = 0;

            while (length >= 1024 && order < sizes.Length - 1)
            {
                order++;
                length /= 1024;
            }

            // Format the size to show at most two decimal places
            return String.Format("{0:0.##} {1}", length, sizes[order]);
        }


        [HttpGet("walk_dir")]
        public List<object> WalkDir(string path = "")
        {
            // Lists one level of BASE_DIR, or of the given subpath: every subdirectory as
            // selectable, then only files in a supported image format. All paths are relative to
            // BASE_DIR.
            UpdatePaths();
            var list = new List<object>();
            var searchPath = !string.IsNullOrEmpty(path) ? Path.Combine(BASE_DIR, path) : BASE_DIR;
            var folders = Directory.GetDirectories(searchPath);
            foreach (var folder in folders)
            {
                list.Add(new { type = "directory", path = Path.GetRelativePath(BASE_DIR, folder), selectable = true });
            }

            var files = Directory.GetFiles(searchPath).Where(c => ImageFormats.IsSupportedFormat(c));
            foreach (var file in files)
            {
                // A file counts as imported only when the database knows its full path and
                // FILES_PATH/{id} contains a file named IMPORTED. This costs one database query
                // per listed file.
                var imageFile = _databaseContext.Files.FirstOrDefault(c => c.SourcePath == Path.GetFullPath(file));
                var importedFile = false;
                if (imageFile != null)
                {

                    if (Directory.Exists(Path.GetFullPath(Path.Combine(FILES_PATH, imageFile.Id.ToString()))))
                    {
                        var importedPath = Directory.GetFiles(Path.GetFullPath(Path.Combine(FILES_PATH, imageFile.Id.ToString())), "IMPORTED");
                        if (importedPath.Length > 0)
                        {
                            importedFile = true;
                        }
                    }
                }

                var relativePath = Path.GetRelativePath(BASE_DIR, file);
                FileInfo fi = new FileInfo(file);
                var fileSizeFormatted = GetReadableFileSize(fi);

                // In the date format, '/' and ':' are replaced by the current culture's
                // separators, so the text can vary with server locale.
                list.Add(new
                {
                    type = "file",
                    path = relativePath,
                    date = fi.CreationTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    fileSize = fileSizeFormatted,
                    imported = importedFile
                });
            }

            return list;
        }


        [HttpGet("walk_project_dir_files")]
        public List<object> WalkProjectDir(string path = "/")
        {
            // Leading and trailing slashes are trimmed from the path. It is looked up under
            // PROJECTS_PATH first; when that folder does not exist and the path is not empty, it
            // is looked up under REPORTS_PATH/mergedReports. An empty path lists the top of
            // PROJECTS_PATH itself.
            UpdatePaths();
            // Secure and normalize the provided relative path
            var secure = (path ?? "/").Replace('\\','/').Trim('/');
            var projectsPath = Path.Combine(PROJECTS_PATH, secure.Replace('/', Path.DirectorySeparatorChar));
            // If not found under projects, try merged reports
            if (!Directory.Exists(projectsPath) && !string.IsNullOrEmpty(secure))
            {
                var reportsPath = Path.Combine(REPORTS_PATH, "mergedReports", secure.Replace('/', Path.DirectorySeparatorChar));
                if (Directory.Exists(reportsPath)) projectsPath = reportsPath;
            }

            var list = new List<object>();
            // Lists only files, not subfolders, and only when the resolved folder passes
            // IsInProjectsOrReports.
            if (Directory.Exists(projectsPath) && IsInProjectsOrReports(projectsPath))
            {
                var records = Directory.GetFiles(projectsPath);
                foreach (var record in records)
                {
                    // Build relative path from the owning root (projects or reports)
                    string rel;
                    // Each path is made relative to whichever root the folder starts with, so
                    // merged-report entries come back as "mergedReports/..." and can be passed
                    // straight to GetReportChart.
                    if (projectsPath.StartsWith(PROJECTS_PATH, StringComparison.OrdinalIgnoreCase))
                        rel = Path.GetRelativePath(PROJECTS_PATH, record);
                    else if (projectsPath.StartsWith(REPORTS_PATH, StringComparison.OrdinalIgnoreCase))
                        rel = Path.GetRelativePath(REPORTS_PATH, record);
                    else
                        rel = Path.GetFileName(record);

                    // The EndsWith check is case-sensitive, so only files ending in lowercase
                    // ".json" have their text inlined in the listing.
                    if (record.EndsWith(".json"))
                    {
                        var fileContent = System.IO.File.ReadAllText(record);
                        list.Add(new { type = "file", path = rel, content = fileContent });
                    }
                    else
                    {
                        list.Add(new { type = "file", path = rel });
                    }
                }
            }

            return list;
        }

        [HttpGet("currentUser")]
        public User GetCurrentUser()
        {
            // An unknown user yields an empty User object rather than null.
            return _userService.GetCurrentUser(User.Identity) ?? new User();
        }

        [AllowAnonymous]
        [HttpGet("webhook")]
        public async Task<object> Webhook(string jobId, string output, string progress, string error, string data)
        {
            // Any value in data ends the call without broadcasting. Otherwise messages go to the
            // SignalR group named after jobId.
            if (!string.IsNullOrEmpty(data))
            {
                return "";
            }

            if (!string.IsNullOrEmpty(progress))
            {
                await _hubContext.Clients.Group(jobId).SendAsync("Progress", progress);
            }

            // Without an error, output is broadcast as StandardOutput even when empty. With an
            // error, the error is logged and sent as the Result payload with an empty error field.
            if (string.IsNullOrEmpty(error))
            {
                await _hubContext.Clients.Group(jobId).SendAsync("StandardOutput", output);
            }
            else
            {
                Logger.Error(error);
                await _hubContext.Clients.Group(jobId).SendAsync("Result", new { payload = error, error = "" });
            }


            return "";
        }

        private async Task BackgroundTileExport(string jobId, object tileExport, string webhookUrl)
        {
            // Runs after the HTTP response has been sent, reporting progress through the webhook
            // URL.
            await _pythonService.PerformTileExport(jobId, tileExport, webhookUrl);
        }

        [HttpPost("tileexport")]
        public object TileExportObject(object tileExport)
        {
            var jobGuid = Guid.NewGuid();
            var jobId = jobGuid.ToString("N");
            // The webhook URL is built from this request's scheme, host and the Webhook action's
            // route, so job updates call back into this same server.
            var webhookUrl = $"{Request.Scheme}://{Request.Host}{Url.Action("webhook")}";

            // The export starts in the background and the action returns at once. The 32-character
            // jobId is the group name that Webhook later broadcasts to.
            Task.Run(() => BackgroundTileExport(jobId, tileExport, webhookUrl));
            return new
            {
                jobId,
            };
        }

        [HttpPost("merge_project_results")]
        public object MergeProjectResults([FromBody] Guid[] projectIds)
        {
            var user = _userService.GetCurrentUser(User.Identity);
            try
            {
                // Any exception becomes a 200 JSON object carrying a fixed result text and the
                // exception message.
                return _projectService.MergeProjectResults(projectIds, user);
            }
            catch (Exception ex)
            {
                return new { result = "Error merging reports.", error = ex.Message };
            }
        }

        [HttpGet("training_status")]
        public Task<object> TrainingStatus(Guid projectId)
        {
            // Returns the service's training status task without awaiting it here.
            return _projectService.GetTrainingStatus(projectId);
        }

        [HttpGet("dataset_exists")]
        public IActionResult DatasetExists([FromQuery] Guid projectId)
        {
            UpdatePaths();
            // Only the dataset folder's existence is reported, not its contents.
            var projectFolder = Path.Combine(PROJECTS_PATH, projectId.ToString());
            var datasetPath = Path.Combine(projectFolder, "dataset");
            return Ok(new { exists = Directory.Exists(datasetPath) });
        }

        [HttpPost("delete_dataset")]
        public IActionResult DeleteDataset([FromQuery] Guid projectId)
        {
            if (projectId == Guid.Empty)
            {
                return BadRequest(new { success = false, error = "projectId is required" });
            }

            UpdatePaths();
            // Deletion is refused with 409 while IsProjectTrainingActive reports an active run.
            if (IsProjectTrainingActive(projectId))
            {
                return Conflict(new { success = false, error = "Dataset cannot be deleted while training is scheduled or running." });
            }
            var projectFolder = Path.GetFullPath(Path.Combine(PROJECTS_PATH, projectId.ToString()));
            var datasetPath = Path.GetFullPath(Path.Combine(projectFolder, "dataset"));
            // The normalized dataset path must stay directly under the project folder before
            // anything is deleted.
            if (!datasetPath.StartsWith(projectFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { success = false, error = "Invalid dataset path." });
            }

            if (!Directory.Exists(datasetPath))
            {
                // A dataset that does not exist is reported as deleted false rather than as an
                // error.
                return Ok(new { success = false, deleted = false });
            }

            try
            {
                DeleteDirectoryWithRetry(datasetPath);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to delete dataset for {0}", projectId);
                return StatusCode(500, new { success = false, error = "Could not delete the dataset folder." });
            }
        }

        /// <summary>
        /// Returns true when the scheduler lists an active job for the project. Failing that, the
        /// stored training status file decides: no status means inactive, and finished,
        /// discontinued or aborted, given as a flag or as the phase, means inactive. Any other
        /// status counts as active, for example {"phase":"epoch"} returns true.
        /// </summary>
        private bool IsProjectTrainingActive(Guid projectId)
        {
            if (SchedulerHasActiveJob(projectId))
            {
                return true;
            }

            var projectFolder = Path.Combine(PROJECTS_PATH, projectId.ToString());
            var status = ProjectService.ReadPreferredTrainingStatus(projectFolder);
            if (status == null)
            {
                return false;
            }

            if (status["trainingFinished"]?.Value<bool>() == true)
            {
                return false;
            }

            var phase = status["phase"]?.ToString() ?? "";
            if (status["discontinued"]?.Value<bool>() == true
                || string.Equals(phase, "discontinued", StringComparison.OrdinalIgnoreCase)
                || status["aborted"]?.Value<bool>() == true
                || string.Equals(phase, "aborted", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        private bool SchedulerHasActiveJob(Guid projectId)
        {
            // The scheduler file lives under TempPath/custom_models. Items match on projectId
            // ignoring case, but the status strings must match exactly.
            var schedulerPath = Path.Combine(_appSettings.TempPath, "custom_models", "training_scheduler.json");
            if (!System.IO.File.Exists(schedulerPath))
            {
                return false;
            }

            try
            {
                var scheduler = JObject.Parse(System.IO.File.ReadAllText(schedulerPath));
                if (!(scheduler["items"] is JArray items))
                {
                    return false;
                }

                foreach (var item in items.OfType<JObject>())
                {
                    if (!string.Equals(item["projectId"]?.ToString(), projectId.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var status = item["status"]?.ToString();
                    if (status == "preparing_dataset"
                        || status == "queued"
                        || status == "training")
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // If the scheduler cannot be read or parsed, a warning is logged and no active job
                // is assumed.
                Logger.Warn(ex, "Could not read the training scheduler while deleting a dataset");
            }

            return false;
        }

        /// <summary>
        /// Makes up to five recursive delete attempts. An I/O or access error waits 200, 400, 600
        /// and then 800 ms before the next attempt, and the fifth failure is rethrown. Other
        /// exception types propagate at once.
        /// </summary>
        private static void DeleteDirectoryWithRetry(string path)
        {
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    Directory.Delete(path, true);
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (attempt == 5)
                    {
                        throw;
                    }

                    System.Threading.Thread.Sleep(200 * attempt);
                }
            }
        }

        [HttpGet("list_dataset")]
        public IActionResult ListDataset([FromQuery] Guid projectId, [FromQuery] string split = "train", [FromQuery] string className = null, [FromQuery] string directory = null, [FromQuery] int? page = null, [FromQuery] int? pageSize = null)
        {
            UpdatePaths();
            if (string.IsNullOrWhiteSpace(split))
            {
                split = "train";
            }

            // "validation" is accepted as an alias and stored as "valid", the folder name the
            // service expects.
            split = split.ToLowerInvariant();
            if (split != "train" && split != "valid" && split != "validation")
            {
                return BadRequest(new { error = "split must be 'train' or 'valid'" });
            }

            if (split == "validation")
            {
                split = "valid";
            }

            try
            {
                var files = _projectService.ListDataset(projectId, split) ?? Array.Empty<string>();
                var relative = files;

                // className takes precedence over directory. Either one keeps only files whose
                // folder part equals the filter, ignoring case and slashes. Example: "/cats/"
                // matches "cats/a.png" but not "cats/sub/b.png".
                var classFilter = !string.IsNullOrWhiteSpace(className) ? className : directory;
                if (!string.IsNullOrWhiteSpace(classFilter))
                {
                    var normalizedClassName = (classFilter ?? string.Empty).Replace('\\', '/').Trim();
                    normalizedClassName = normalizedClassName.Trim('/');
                    relative = relative
                        .Where(f =>
                        {
                            var dirPart = (Path.GetDirectoryName(f) ?? string.Empty).Replace('\\', '/').Trim('/');
                            return string.Equals(dirPart, normalizedClassName, StringComparison.OrdinalIgnoreCase);
                        })
                        .ToArray();
                }

                var totalCount = relative.Length;
                // Paging applies only when page or pageSize is given, with defaults of 100 per
                // page and page 1, and non-positive values reset to those defaults. Example: page
                // 3 with pageSize 20 skips 40 and takes 20. total is always the filtered count
                // before paging.
                if (page.HasValue || pageSize.HasValue)
                {
                    var take = pageSize.GetValueOrDefault(100);
                    if (take <= 0) take = 100;
                    var p = page.GetValueOrDefault(1);
                    if (p <= 0) p = 1;
                    var skip = (p - 1) * take;
                    // This guard catches only a negative skip, such as a product that wraps below
                    // zero.
                    if (skip < 0) skip = 0;
                    var pageNames = relative.Skip(skip).Take(take).ToArray();
                    return Ok(new { names = pageNames, total = totalCount, page = p, pageSize = take });
                }

                return Ok(new { names = relative, total = totalCount });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = ex.Message });
            }
        }

        [HttpGet("list_dataset_classes")]
        [HttpGet("list_dataset_directories")]
        public IActionResult ListDatasetClasses([FromQuery] Guid projectId, [FromQuery] string split = "train")
        {
            UpdatePaths();
            if (string.IsNullOrWhiteSpace(split))
            {
                split = "train";
            }

            split = split.ToLowerInvariant();
            if (split == "validation")
            {
                split = "valid";
            }
            if (split != "train" && split != "valid")
            {
                return BadRequest(new { error = "split must be 'train' or 'valid'" });
            }

            try
            {
                var files = _projectService.ListDataset(projectId, split) ?? Array.Empty<string>();
                // Files are grouped by their folder part, ignoring case, and root-level files form
                // a group with an empty name. The same array is returned as both classes and
                // directories, so either route name works.
                var dirs = files
                    .Select(f => (Path.GetDirectoryName(f) ?? string.Empty).Replace('\\', '/').Trim('/'))
                    .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new { name = g.Key, count = g.Count() })
                    .OrderBy(g => g.name, StringComparer.OrdinalIgnoreCase);

                var payload = dirs.ToArray();
                return Ok(new { classes = payload, directories = payload });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = ex.Message });
            }
        }

        [AllowAnonymous]
        [HttpGet("dataset_file")]
        public IActionResult GetDatasetFile([FromQuery] Guid projectId, [FromQuery] string split, [FromQuery] string kind, [FromQuery] string name)
        {
            // Looks for the file in this order. First split/images or split/labels. Then, for
            // images only, the COCO train2017 or val2017 folder. Then, for images only, the name
            // as a subpath of the split. Last, a stem match in the images or labels folder.
            UpdatePaths();

            if (string.IsNullOrWhiteSpace(split))
            {
                split = "train";
            }

            split = split.ToLowerInvariant();
            if (split == "validation")
            {
                split = "valid";
            }

            if (split != "train" && split != "valid")
            {
                return BadRequest(new { error = "split must be 'train' or 'valid'" });
            }

            kind = (kind ?? "image").ToLowerInvariant();
            if (kind != "image" && kind != "label")
            {
                return BadRequest(new { error = "kind must be 'image' or 'label'" });
            }

            if (string.IsNullOrEmpty(name))
            {
                return BadRequest(new { error = "name is required" });
            }


            var datasetRoot = Path.Combine(PROJECTS_PATH, projectId.ToString(), "dataset");
            var folder = kind == "image" ? "images" : "labels";
            // A rooted name makes Path.Combine return that name unchanged, so only the
            // IsInsideDirectory check against datasetRoot below ties the served file to this
            // dataset.
            var filePath = Path.Combine(datasetRoot, split, folder, name);

            if (!System.IO.File.Exists(filePath) && kind == "image")
            {
                // The train split maps to train2017, and valid maps to val2017.
                var cocoSplitAltFolder = Path.Combine(datasetRoot, split == "train" ? "train2017" : "val2017");
                var altFilePath = Path.Combine(cocoSplitAltFolder, name);
                if (System.IO.File.Exists(altFilePath))
                {
                    filePath = altFilePath;
                }
            }

            if (!System.IO.File.Exists(filePath) && kind == "image")
            {
                var splitRoot = Path.Combine(datasetRoot, split);
                if (TryResolveWithinSplitPath(splitRoot, name, out var splitRelativeImagePath))
                {
                    filePath = splitRelativeImagePath;
                }
            }

            // The stem fallback serves both kinds. Example: a label requested as "a.png" but
            // stored as "a.txt" is still found, because only files that exist are indexed.
            if (!System.IO.File.Exists(filePath) && TryResolveByStemCached(Path.Combine(datasetRoot, split, folder), kind, name, out var resolvedPath))
            {
                filePath = resolvedPath;
            }

            if (!System.IO.File.Exists(filePath) || !AnalysisController.IsInsideDirectory(datasetRoot, filePath))
            {
                return NotFound();
            }

            // Handle .npy image files by converting them to PNG for browser preview
            if (kind == "image" && Path.GetExtension(filePath).Equals(".npy", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var pngBytes = _projectService.ConvertNpyToPng(filePath);
                    return File(pngBytes, "image/png");
                }
                catch (Exception ex)
                {
                    return StatusCode(500, new { error = "Failed to render npy image: " + ex.Message });
                }
            }

            // The content type comes from the file extension, falling back to octet-stream, and
            // PhysicalFile streams the file from disk.
            var provider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
            if (!provider.TryGetContentType(filePath, out var contentType))
            {
                contentType = "application/octet-stream";
            }
            return PhysicalFile(filePath, contentType);
        }

        [HttpGet("dataset_mode")]
        public IActionResult DatasetMode([FromQuery] Guid projectId)
        {
            UpdatePaths();
            var datasetRoot = Path.Combine(PROJECTS_PATH, projectId.ToString(), "dataset");
            var paired = Path.Combine(datasetRoot, "train", "images");
            var labels = Path.Combine(datasetRoot, "train", "labels");
            var cocoTrain = Path.Combine(datasetRoot, "train2017");
            var cocoVal = Path.Combine(datasetRoot, "val2017");
            var cocoAnn = Path.Combine(datasetRoot, "annotations");
            // Paired means train/images and train/labels both exist. COCO means train2017, val2017
            // and annotations all exist.
            var pairedExists = Directory.Exists(paired) && Directory.Exists(labels);
            var cocoExists = Directory.Exists(cocoTrain) && Directory.Exists(cocoVal) && Directory.Exists(cocoAnn);
            if (cocoExists)
            {
                var cocoValJsonExists = System.IO.File.Exists(Path.Combine(cocoAnn, "instances_val2017.json"));
                // With only the COCO layout, the mode is coco. When both layouts exist, coco wins
                // only if the val annotations file exists and the train annotations describe
                // object detection; otherwise paired wins. Example: both layouts plus a detection
                // description gives "coco".
                var isCoco = !pairedExists;
                if (!isCoco && cocoValJsonExists)
                {
                    // Reuses the shared annotation index. A missing or unparseable train file
                    // yields null and therefore not detection.
                    var cache = GetOrBuildCocoIndex(Path.Combine(cocoAnn, "instances_train2017.json"));
                    if ((cache?.IsDetectionByDescription ?? false))
                    {
                        return Ok(new { mode = "coco" });
                    }
                }
                if (isCoco)
                {
                    return Ok(new { mode = "coco" });
                }
            }
            if (pairedExists)
            {
                return Ok(new { mode = "paired" });
            }
            var trainClassification = Path.Combine(datasetRoot, "train");
            var validClassification = Path.Combine(datasetRoot, "valid");
            // With neither layout, any train or valid folder means classification; otherwise the
            // mode is unknown.
            if (Directory.Exists(trainClassification) || Directory.Exists(validClassification))
            {
                return Ok(new { mode = "classification" });
            }
            return Ok(new { mode = "unknown" });
        }

        [AllowAnonymous]
        [HttpGet("dataset_annotations")]
        public IActionResult GetDatasetAnnotations([FromQuery] Guid projectId, [FromQuery] string split, [FromQuery] string name)
        {
            UpdatePaths();
            if (string.IsNullOrWhiteSpace(split))
            {
                split = "train";
            }

            split = split.ToLowerInvariant();
            if (split == "validation")
            {
                split = "valid";
            }
            if (split != "train" && split != "valid")
            {
                return BadRequest(new { error = "split must be 'train' or 'valid'" });
            }
            if (string.IsNullOrEmpty(name))
            {
                return BadRequest(new { error = "name is required" });
            }

            var datasetRoot = Path.Combine(PROJECTS_PATH, projectId.ToString(), "dataset");
            // The split chooses between the train and val annotation files, using fixed COCO 2017
            // names.
            var annFile = Path.Combine(datasetRoot, "annotations", split == "train" ? "instances_train2017.json" : "instances_val2017.json");
            if (!System.IO.File.Exists(annFile))
            {
                return NotFound(new { error = "annotations json not found" });
            }

            try
            {
                var cache = GetOrBuildCocoIndex(annFile);
                // An index that cannot be built is answered as an empty polygon list with status
                // 200, not as an error.
                if (cache == null || cache.ImageByFileNameLower == null)
                {
                    return Ok(new { polygons = Array.Empty<object>() });
                }

                // The name is lower-cased once here, and that form is both the memo key and the
                // lookup key.
                var nameKeyLower = (name ?? string.Empty).ToLowerInvariant();
                if (nameKeyLower.Length == 0)
                {
                    return Ok(new { polygons = Array.Empty<object>() });
                }

                var resp = BuildCocoAnnotationResponse(cache, nameKeyLower);
                return Ok(resp);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = ex.Message });
            }
        }

        [AllowAnonymous]
        [HttpPost("dataset_annotations_batch")]
        public IActionResult GetDatasetAnnotationsBatch([FromQuery] Guid projectId, [FromQuery] string split, [FromBody] string[] names)
        {
            UpdatePaths();
            if (string.IsNullOrWhiteSpace(split))
            {
                split = "train";
            }

            split = split.ToLowerInvariant();
            if (split == "validation")
            {
                split = "valid";
            }
            if (split != "train" && split != "valid")
            {
                return BadRequest(new { error = "split must be 'train' or 'valid'" });
            }
            if (names == null || names.Length == 0)
            {
                return Ok(new { items = new Dictionary<string, object>() });
            }
            // At most 500 names per request, and an empty list returns empty items.
            if (names.Length > 500)
            {
                return BadRequest(new { error = "Too many names requested" });
            }

            var datasetRoot = Path.Combine(PROJECTS_PATH, projectId.ToString(), "dataset");
            var annFile = Path.Combine(datasetRoot, "annotations", split == "train" ? "instances_train2017.json" : "instances_val2017.json");
            if (!System.IO.File.Exists(annFile))
            {
                return NotFound(new { error = "annotations json not found" });
            }

            try
            {
                var cache = GetOrBuildCocoIndex(annFile);
                if (cache == null || cache.ImageByFileNameLower == null)
                {
                    return Ok(new { items = new Dictionary<string, object>() });
                }

                // Results are keyed by the names as sent. The dictionary ignores case, so names
                // differing only in case share one entry, and a null name becomes the key "" with
                // no polygons.
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var requestedName in names)
                {
                    var reqKey = requestedName ?? string.Empty;
                    var nameKeyLower = reqKey.ToLowerInvariant();
                    if (nameKeyLower.Length == 0)
                    {
                        dict[reqKey] = new { polygons = Array.Empty<object>() };
                        continue;
                    }
                    dict[reqKey] = BuildCocoAnnotationResponse(cache, nameKeyLower);
                }

                return Ok(new { items = dict });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// The lowercase snake_case property names match the COCO JSON keys, so Newtonsoft maps
        /// them without attributes.
        /// </summary>
        private class CocoInfo
        {
            public string description { get; set; }
        }

        private class CocoImage
        {
            public int id { get; set; }
            public string file_name { get; set; }
            public int width { get; set; }
            public int height { get; set; }
        }

        private class CocoAnnotation
        {
            public int id { get; set; }
            public int image_id { get; set; }
            public int category_id { get; set; }
            /// <summary>
            /// Both segmentation fields are typed object because their JSON can be polygon arrays
            /// or other shapes. Only arrays are read, and segmentation_poly is consulted when
            /// segmentation gives no polygon.
            /// </summary>
            public object segmentation { get; set; }
            public object segmentation_poly { get; set; }
            /// <summary>
            /// Only the first four values are used, and shorter lists are skipped for detection
            /// output.
            /// </summary>
            public List<double> bbox { get; set; }
        }

        private class CocoRoot
        {
            public CocoInfo info { get; set; }
            public List<CocoImage> images { get; set; }
            public List<CocoAnnotation> annotations { get; set; }
        }

        public sealed class UpdateModelStructureIndicesRequest
        {
            public string ModelPath { get; set; }
            public string ModelName { get; set; }
            public string VersionLabel { get; set; }
            public List<int> StructureIndices { get; set; }
        }

        public sealed class UpdateModelInferenceOptionRequest
        {
            public string ModelPath { get; set; }
            public string ModelName { get; set; }
            public string VersionLabel { get; set; }
            public string Option { get; set; }
            /// <summary>
            /// The boolean sent for the inference option named in Option.
            /// </summary>
            public bool Value { get; set; }
        }

        public sealed class ReplaceAnnotationLayersRequest
        {
            public Guid ProjectId { get; set; }
            public Guid FileId { get; set; }
            public List<int> LayerIds { get; set; }
            /// <summary>
            /// Sent with LayerIds to ReplaceAnnotationLayers. A null list is replaced by an empty
            /// one before the call.
            /// </summary>
            public List<ProjectModel.File.Annotation> Annotations { get; set; }
        }
    }
}
