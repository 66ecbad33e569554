/*
 * Serves slide imagery to the web client. Tiles, thumbnails and slide attachments are read from a
 * per-file folder under FILES_PATH when they are already on disk. Otherwise they are fetched from
 * the service at BASE_URL on the local host and passed through unchanged. Before a tile or
 * metadata request, a file whose extension is in ImageFormats.BIOFORM_EXTENSIONS is imported
 * through _pythonService unless both its IMPORTED marker and its top tile 0_0_0_0.jpg exist, which
 * fills the cache before it is read. Each endpoint that touches files first calls UpdatePaths, and
 * the 3D, scan and running-status endpoints only relay calls to the same service.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ZalreBex.Database;
using ZalreBex.Filters;
using ZalreBex.Helpers;
using ZalreBex.Models;
using ZalreBex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System.Web;
using NLog;

namespace ZalreBex.Controllers
{
    [Route("api/rendering")]
    [ApiController]
    public class RenderingController : ControllerBase
    {
        private readonly DatabaseContext _databaseContext;
        private readonly IPythonService _pythonService;
        /// <summary>
        /// Not readonly, because UpdatePaths replaces it with a fresh copy read from disk on every
        /// file request.
        /// </summary>
        private AppSettings _appSettings;
        /// <summary>
        /// Always ends in "files/", because Path.Combine keeps the trailing slash. Several
        /// endpoints rely on that when they build paths by plain concatenation, such as FILES_PATH
        /// + id + "/thumbnail.jpg".
        /// </summary>
        private string FILES_PATH;
        /// <summary>
        /// Storage root: RenderOriginalImage serves a path only when
        /// AnalysisController.IsInsideDirectory accepts it against this directory.
        /// </summary>
        private string BASE_DIR;
        private const string BASE_URL = "http://127.0.0.1:8051";
        private readonly IHubContext<JobProgressHub> _hubContext;
        /// <summary>
        /// Static, so every controller instance writes through one logger.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private const float RegionSize = 1024;

        /// <summary>
        /// Builds a new configuration from appsettings.json in the process's current directory
        /// instead of using the injected options, so the result reflects the file as it is on disk
        /// at the moment of the call. The file is added as required, so Build throws if it is
        /// absent from that directory.
        /// </summary>
        private static AppSettings GetAppSettings()
        {
            IConfigurationBuilder builder = new ConfigurationBuilder()
                .SetBasePath(Environment.CurrentDirectory)
                .AddJsonFile("appsettings.json");
            IConfigurationRoot configurationRoot = builder.Build();
            IConfigurationSection appSettings = configurationRoot.GetSection("AppSettings");
            return appSettings.Get<AppSettings>();
        }

        /// <summary>
        /// The paths set here come from the injected options and serve only as starting values.
        /// Every file endpoint overwrites them through UpdatePaths before using them.
        /// </summary>
        public RenderingController(IOptions<AppSettings> configuration, IPythonService pythonService, IHubContext<JobProgressHub> hubContext, DatabaseContext databaseContext)
        {
            _hubContext = hubContext;
            _databaseContext = databaseContext;
            _pythonService = pythonService;
            _appSettings = configuration.Value;
            BASE_DIR = _appSettings.StoragePath;
            FILES_PATH = Path.Combine(_appSettings.TempPath, "files/");
        }

        /// <summary>
        /// Must run before FILES_PATH or BASE_DIR is used in a request, so that a storage or temp
        /// path changed in the settings file takes effect without a restart.
        /// </summary>
        private void UpdatePaths()
        {
            _appSettings = GetAppSettings();
            BASE_DIR = _appSettings.StoragePath;
            FILES_PATH = Path.Combine(_appSettings.TempPath, "files/");
        }

        // ---------- Public Endpoints ----------

        [HttpGet("load_image")]
        public async Task<IActionResult> LoadImage(Guid id, string jobId)
        {
            UpdatePaths();
            var file = _databaseContext.Files.FirstOrDefault(c => c.Id == id);
            if (file == null) return NotFound(new { Error = "File not found." });
            var webpath = string.Format(
                      "{0}://{1}{2}",
                      Request.Scheme,
                      Request.Host,
                      Url.Action("webhook"));

            // A file counts as imported only when both the marker and the level-0 top tile exist.
            // With the marker present but the tile missing, hasImportedOutputs is false and a new
            // import starts.
            var importedMarkerPath = Path.Combine(FILES_PATH, id.ToString(), "IMPORTED");
            var topTilePath = Path.Combine(FILES_PATH, id.ToString(), "region", "0_0_0_0.jpg");
            var hasImportedMarker = System.IO.File.Exists(importedMarkerPath);
            var hasTopTile = System.IO.File.Exists(topTilePath);
            var hasImportedOutputs = hasImportedMarker && hasTopTile;

            if (!hasImportedOutputs)
            {
                // FileInfo.Extension includes the leading dot, and it is lower-cased before the
                // membership test.
                var ext = new FileInfo(file.SourcePath).Extension.ToLower();
                if (ImageFormats.BIOFORM_EXTENSIONS.Contains(ext))
                {
                    Logger.Warn("Trigger import in load_image: id={0}, source={1}, markerExists={2}, topTileExists={3}, markerPath={4}, topTilePath={5}",
                        id, file.SourcePath, hasImportedMarker, hasTopTile, importedMarkerPath, topTilePath);
                    // Import progress is sent to the SignalR group named by jobId. The import is
                    // awaited before metadata is requested.
                    await _pythonService.ImportImage(id, file.SourcePath, 0, _hubContext.Clients.Group(jobId));
                }
            }

            // Only the metadata call is inside the try: any failure there becomes a 500 carrying
            // the exception message, while an exception from the import step above is not
            // converted here.
            try
            {
                var task = await _pythonService.GetMetaData(id, file.SourcePath, file.Scene);
                return Ok(task);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = ex.Message });
            }

        }

        [AllowAnonymous]
        [HttpGet("webhook")]
        public async Task<object> Webhook(string jobId, string output, string error)
        {
            await Task.CompletedTask;
            return "hello";
        }

        [HttpGet("render_region")]
        public async Task<IActionResult> RenderRegion(string id = "001", int page = 0, int level = 0, int x = 0, int y = 0, bool raw = false)
        {
            UpdatePaths();
            // The id is used in paths only after it parses as a GUID, so fn_region never carries
            // arbitrary text from id.
            if (!Guid.TryParse(id, out var fileId))
            {
                return NotFound();
            }
            var subfolder = raw ? "region_raw" : "region";
            // Cache key for one tile. For example, page 0, level 2, x 3, y 1 with raw false gives
            // FILES_PATH + id + "/region/0_2_3_1.jpg", and raw true uses region_raw instead.
            string fn_region = $"{FILES_PATH}{id}/{subfolder}/{page}_{level}_{x}_{y}.jpg";
            // The cache is checked before the database lookup, so a tile already on disk is served
            // even when no file record is found.
            if (System.IO.File.Exists(fn_region))
            {
                // The content type follows the raw flag, not the file extension: raw tiles go out
                // as image/png although the cached name ends in .jpg.
                var rawContentTypeLocal = raw ? "image/png" : "image/jpeg";
                return File(System.IO.File.ReadAllBytes(fn_region), rawContentTypeLocal);
            }

            var file = _databaseContext.Files.FirstOrDefault(c => c.Id.Equals(fileId));
            if (file == null)
            {
                return NotFound();
            }
            var ext = new FileInfo(file.SourcePath).Extension.ToLower();
            if (ImageFormats.BIOFORM_EXTENSIONS.Contains(ext))
            {
                var projectPathRaw = Path.Combine(FILES_PATH, id);
                var importedMarkerPath = Path.Combine(projectPathRaw, "IMPORTED");
                var topTilePath = Path.Combine(projectPathRaw, "region", "0_0_0_0.jpg");
                var hasImportedMarker = System.IO.File.Exists(importedMarkerPath);
                var hasTopTile = System.IO.File.Exists(topTilePath);
                var hasImportedOutputs = hasImportedMarker && hasTopTile;
                // For a bioformat file, a missing import is run here without a progress group
                // (null), and then the tile is looked up again.
                if (!hasImportedOutputs)
                {
                    Logger.Warn("Trigger import in render_region: id={0}, source={1}, page={2}, level={3}, x={4}, y={5}, raw={6}, markerExists={7}, topTileExists={8}, markerPath={9}, topTilePath={10}",
                        id, file.SourcePath, page, level, x, y, raw, hasImportedMarker, hasTopTile, importedMarkerPath, topTilePath);
                    // Cannot throw, since TryParse on the same id succeeded above.
                    await _pythonService.ImportImage(Guid.Parse(id), file.SourcePath, 0, null);
                }

                // If the import did not produce this particular tile, the request falls through to
                // the render service below.
                if (System.IO.File.Exists(fn_region))
                {
                    var rawContentType = raw ? "image/png" : "image/jpeg";
                    return File(System.IO.File.ReadAllBytes(fn_region), rawContentType);
                }
            }

            // The source path is URL-encoded because it travels as the fn query value. The other
            // query values are numbers, a boolean or the GUID-checked id.
            var fullPath = HttpUtility.UrlEncode(file.SourcePath);
            int scene = file.Scene;

            using (var httpClient = new HttpClient())
            {
                // ServicePointManager.SecurityProtocol is a process-wide static setting, so this
                // assignment affects every outgoing connection, not only this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("GET"), $"{BASE_URL}/api/v1/render_region?id={id}&fn={fullPath}&scene={scene}&page={page}&level={level}&x={x}&y={y}&raw={(raw ? "true" : "false")}"))
                {
                    var response = await httpClient.SendAsync(request);
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    // The service's media type is used when it sends one. Otherwise the fallback
                    // is PNG for raw tiles and JPEG for the rest, matching the cache branch above.
                    var contentType = response.Content.Headers.ContentType?.MediaType ?? (raw ? "image/png" : "image/jpeg");
                    return File(bytes, contentType);
                }
            }
        }

        [HttpGet("render_thumbnail")]
        public async Task<IActionResult> RenderThumbnail(string id = "001")
        {
            UpdatePaths();
            if (!Guid.TryParse(id, out var fileId))
            {
                return NotFound();
            }
            // Thumbnails are cached as a single thumbnail.jpg per file folder. Unlike tiles, no
            // import is triggered on a miss; the request goes straight to the render service.
            string thumbnail_fn = FILES_PATH + id + "/thumbnail.jpg";
            if (System.IO.File.Exists(thumbnail_fn))
            {
                return File(System.IO.File.ReadAllBytes(thumbnail_fn), "image/jpeg");
            }

            var file = _databaseContext.Files.FirstOrDefault(c => c.Id.Equals(fileId));
            if (file == null)
            {
                return NotFound();
            }
            var fullPath = HttpUtility.UrlEncode(file.SourcePath);
            int scene = file.Scene;

            using (var httpClient = new HttpClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("GET"), $"{BASE_URL}/api/v1/render_thumbnail?id={id}&fn={fullPath}&scene={scene}"))
                {
                    var response = await httpClient.SendAsync(request);
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    return File(bytes, "image/jpeg");
                }
            }

        }

        /// <summary>
        /// Lets the client learn in one call which thumbnails are already on disk. A null or empty
        /// body returns an empty array instead of failing.
        /// </summary>
        [HttpPost("cached_thumbnails")]
        public IActionResult CachedThumbnails([FromBody] string[] ids)
        {
            UpdatePaths();
            if (ids == null || ids.Length == 0)
            {
                return Ok(Array.Empty<string>());
            }

            // Blank ids are dropped before File.Exists, and Distinct collapses repeats. For
            // example, ["a", "", "a", "b"] with only a's thumbnail cached gives ["a"].
            var cachedIds = ids
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Where(id => System.IO.File.Exists(FILES_PATH + id + "/thumbnail.jpg"))
                .Distinct()
                .ToArray();

            return Ok(cachedIds);
        }

        [HttpGet("render_slide_attachment")]
        public async Task<IActionResult> RenderSlideAttachment(string id = "001", string attachmentType = "label")
        {
            UpdatePaths();
            // The attachment type becomes the file name, so attachmentType "label" maps to
            // FILES_PATH + id + "/label.jpg".
            string attachment_fn = FILES_PATH + id + "/" + attachmentType + ".jpg";
            // Both checks must pass before any disk or database access: id must parse as a GUID,
            // and IsInsideDirectory must accept the attachment path against the file's own folder.
            if (!Guid.TryParse(id, out var fileId) || !AnalysisController.IsInsideDirectory(FILES_PATH + id, attachment_fn))
            {
                return NotFound();
            }
            if (System.IO.File.Exists(attachment_fn))
            {
                return File(System.IO.File.ReadAllBytes(attachment_fn), "image/jpeg");
            }

            var file = _databaseContext.Files.FirstOrDefault(c => c.Id.Equals(fileId));
            if (file == null)
            {
                return NotFound();
            }
            var fullPath = HttpUtility.UrlEncode(file.SourcePath);
            int scene = file.Scene;

            using (var httpClient = new HttpClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("GET"), BASE_URL + "/api/v1/render_slide_attachment?id=" + id + "&fn=" + fullPath + "&attachmentType=" + attachmentType))
                {
                    var response = await httpClient.SendAsync(request);
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    return File(bytes, "image/jpeg");
                }
            }
        }

        [HttpGet("render_original_image")]
        public async Task<IActionResult> RenderOriginalImage(string sourcePath)
        {
            UpdatePaths();
            // The file is served only when it exists and IsInsideDirectory accepts it against
            // BASE_DIR. It is always labelled image/jpeg, whatever its actual format.
            if (System.IO.File.Exists(sourcePath) && AnalysisController.IsInsideDirectory(BASE_DIR, sourcePath))
            {
                return File(System.IO.File.ReadAllBytes(sourcePath), "image/jpeg");
            }
            await Task.CompletedTask;
            return null;
        }

        [HttpGet("get3dObjects")]
        public async Task<IActionResult> Get3dObjects(string file_id, string project_id, string zRange, string showPointCloud)
        {
            Object3dGenerationResult result = new Object3dGenerationResult();

            using (var httpClient = new HttpClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("GET"), BASE_URL + "/api/v1/generate_3dobject?file_id=" + file_id + "&project_id=" + project_id + "&zRange=" + zRange + "&showPointCloud=" + showPointCloud))
                {
                    // Raised to ten minutes for 3D generation. HttpClient.Timeout can only be
                    // changed before the client sends its first request, which is why it is set
                    // before SendAsync.
                    httpClient.Timeout = TimeSpan.FromMinutes(10);
                    var response = await httpClient.SendAsync(request);
                    // A non-success status throws HttpRequestException instead of returning the
                    // service's body as a model.
                    response.EnsureSuccessStatusCode();
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    // The bytes are returned as a file download named download.glb.
                    return File(bytes, "object/glb", "download.glb");
                }
            }
        }

        [HttpGet("get3DAllObjectsExists")]
        public async Task<string> Get3DAllObjectsExists(string file_id, string project_id)
        {
            using (var httpClient = new HttpClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("GET"), BASE_URL + "/api/v1/check_3dobject?file_id=" + file_id + "&project_id=" + project_id))
                {
                    // The service's answer string is returned as is. A non-success status throws.
                    var response = await httpClient.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

        [HttpGet("is_running")]
        public async Task<string> IsRunning()
        {
            using (var httpClient = new HttpClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                using (var request = new HttpRequestMessage(new HttpMethod("GET"), BASE_URL + "/api/v1/is_running"))
                {
                    // Only HttpRequestException, from a refused connection or from a non-success
                    // status raised by EnsureSuccessStatusCode, is turned into the string "False".
                    // Any other exception propagates.
                    try
                    {
                        var response = await httpClient.SendAsync(request);
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStringAsync();
                    }
                    catch (HttpRequestException)
                    {
                        return "False";
                    }
                }
            }
        }

        [HttpGet("scan")]
        public async Task<string> Scan()
        {
            using (var httpClient = new HttpClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                using (var request = new HttpRequestMessage(new HttpMethod("GET"), BASE_URL + "/api/v1/scan"))
                {
                    // Relays the service's scan result as text. A non-success status throws
                    // HttpRequestException.
                    var response = await httpClient.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

    }
}
