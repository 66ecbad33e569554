/*
 * Serves an "about" API: version and release notes, lists of documents and log files, log
 * downloads and previews, licence status, OS and a few settings, and relays two local-only
 * commands to a Python service. Log files are read from two fixed relative folders; only the
 * Python one is created at construction. Licence and settings endpoints reread appsettings.json
 * from disk rather than trusting the injected snapshot, and write changes back through the
 * writable options. The licence check can itself rewrite the stored key once expiry is detected.
 */
using ZalreBex.Database;
using ZalreBex.Database.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using System.Text;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using NLog;
using BELTADOR.Licensing;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using IWritableOptions = ZalreBex.IWritableOptions<ZalreBex.Helpers.AppSettings>;
using ZalreBex.Helpers;
using ZalreBex.Services;
namespace ZalreBex.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class AboutController : ControllerBase
    {
        /// <summary>
        /// Snapshot of the settings taken at construction; later writes through _configuration do
        /// not change it.
        /// </summary>
        private readonly AppSettings _appSettings;
        private readonly IPythonService _pythonService;
        private readonly string _logPath;
        private readonly string _logPathPython;
        private readonly IWritableOptions _configuration;
        private const string PYTHON_BASE_URL = "http://127.0.0.1:8051";
        /// <summary>
        /// Tail size for log previews, 1 MiB (1024 × 1024 bytes).
        /// </summary>
        private const int LogTextPreviewBytes = 1048576;

        public AboutController(IWritableOptions configuration, IPythonService pythonService)
        {
            _appSettings = configuration.Value;
            _configuration = configuration;
            _pythonService = pythonService;

            // Both paths end in "/" because the download actions append the file name by plain
            // string concatenation.
            _logPath = "logs/";
            _logPathPython = "logs_python/";
            if (!Directory.Exists(_logPathPython))
            {
                Directory.CreateDirectory(_logPathPython);
            }
        }

        /// <summary>A request from this machine: over loopback, or from its own address.</summary>
        internal static bool IsLocalRequest(Microsoft.AspNetCore.Http.HttpContext context)
        {
            // A missing connection or remote address counts as not local.
            var remote = context?.Connection?.RemoteIpAddress;
            var local = context?.Connection?.LocalIpAddress;
            if (remote == null) return false;
            if (IPAddress.IsLoopback(remote)) return true;
            // Also accepts a caller that connects to the server's own non-loopback address, i.e. a
            // client on the same host.
            if (local != null && remote.Equals(local)) return true;
            return false;
        }

        /// <summary>
        /// Some avenue for testing to read the unreadable
        /// </summary>
        private static byte[] ReadAllBytesShared(string filePath, FileAccess fileAccess = FileAccess.Read, FileShare shareMode = FileShare.ReadWrite )
        {
            // FileShare.ReadWrite lets this open a log another writer still holds open for
            // writing.
            using var fileStream = new FileStream(filePath, FileMode.Open, fileAccess, shareMode);
            using var memoryStream = new MemoryStream();
            fileStream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }
        [AllowAnonymous]
        [HttpGet("about")]
        public IActionResult About()
        {
            // Each value is paired with a fallback built from the exception, so the values are
            // computed separately rather than one throwing out of the whole response.
            return Ok(new
            {
                Version = Utils.TryGetResult(() => Utils.GetAssemblyVersion(), ex => $"Could not read version: {ex.Message}"),
                ReleaseNotes = Utils.TryGetResult(() => JsonConvert.DeserializeObject(System.IO.File.ReadAllText("ReleaseNotes.json", Encoding.UTF8)), ex => new { Error = ex.Message }),
                WorkflowPdfs = Utils.TryGetResult(() => Directory.GetFiles("Documents/Workflows/").Select(c => Path.GetFileName(c)), ex => new List<string> { $"Error: {ex.Message}" }),
                LogFiles = Utils.TryGetResult(() => Directory.GetFiles(_logPath).OrderByDescending(c => c).Select(c => Path.GetFileName(c)), ex => new List<string> { $"Error: {ex.Message}" }),
                PythonLogFiles = Utils.TryGetResult(() => Directory.GetFiles(_logPathPython).OrderByDescending(c => c).Select(c => Path.GetFileName(c)), ex => new List<string> { $"Error: {ex.Message}" }),
                BuildDateTime = Utils.TryGetResult(() => Utils.GetLinkerTime(null).ToString(), ex => new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc).ToString()),
                HostName = Utils.TryGetResult(() => $"http://{Environment.MachineName}:{Request.Host.Port}", ex => $"Error: {ex.Message}"),
                IsLocalhost = Utils.TryGetResult(() => _appSettings.Localhost, ex => true)
            });
        }

        /// <summary>
        /// Unlike About, the version call here has no fallback, so a failure propagates from the
        /// action.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("version")]
        public IActionResult Version()
        {
            return Ok(new
            {
                Version = Utils.GetAssemblyVersion()
            });
        }

        /// <summary>
        /// Returns status if the WebAPI is still running (basically a simple Ping)
        /// </summary>
        /// <returns>Response with message</returns>
        [AllowAnonymous]
        [HttpGet("is_alive")]
        public IActionResult HealthCheck()
        {
            return Ok("I'm alive!");
        }

        [AllowAnonymous]
        [HttpPost("reload_python_settings")]
        public async Task<IActionResult> ReloadPythonSettings()
        {
            // Both Python relay actions are anonymous, so this address check is what limits them
            // to callers on the same machine.
            if (!IsLocalRequest(HttpContext)) return Forbid();
            try
            {
                using var httpClient = new HttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{PYTHON_BASE_URL}/api/v1/reload_settings");
                // A new client per call, sending a bodiless POST to the Python service's fixed
                // loopback base.
                var response = await httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success reply keeps the Python service's status code, with its body
                    // wrapped as Error.
                    return StatusCode((int)response.StatusCode, new { Error = content });
                }
                return Content(content, "application/json");
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Error = ex.Message });
            }
        }

        [AllowAnonymous]
        [HttpPost("toggle_python_tasks")]
        public IActionResult TogglePythonTasks()
        {
            if (!IsLocalRequest(HttpContext)) return Forbid();
            // The returned flag is the locked state after toggling, sent back as
            // PythonTasksLocked.
            bool result = PythonTasks.Toggle();
            return Ok(new { PythonTasksLocked = result });
        }

        [AllowAnonymous]
        [HttpGet("supported_image_formats")]
        public IActionResult SupportedImageFormats()
        {
            // Waits synchronously on the Python service task inside this synchronous action.
            var result = _pythonService.GetSupportedImageFormats().Result;
            return Ok(result);
        }

        [AllowAnonymous]
        [HttpGet("pdf")]
        public IActionResult Pdf(string name)
        {
            // Only this exact name is served from the Documents root; every other name goes to
            // Documents/Workflows. Path.GetFileName strips any directory part, and a missing file
            // makes ReadAllBytes throw.
            if (name == "Handbook.pdf") //OBSOLETE - used for backwards compatibility
                return File(System.IO.File.ReadAllBytes($"Documents/{Path.GetFileName(name)}"), "application/pdf", Path.GetFileName(name));
            return File(System.IO.File.ReadAllBytes($"Documents/Workflows/{Path.GetFileName(name)}"), "application/pdf", Path.GetFileName(name));
        }

        // Reads "Last MB of log" as decoded text rather than as a downloadable byte stream, so
        // the client can render it inline.
        private static object ReadLogTextPreview(string filePath, string fileName)
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long totalBytes = fs.Length;
            bool truncated = totalBytes > LogTextPreviewBytes;
            // Example: a 3,000,000-byte log is truncated and reading starts at byte 1,951,424, the
            // last 1,048,576 bytes.
            if (truncated) fs.Seek(-LogTextPreviewBytes, SeekOrigin.End);
            // No BOM and no throwing on invalid bytes, so a multi-byte character cut by the seek
            // decodes to replacement characters instead of failing.
            var encoding = new UTF8Encoding(false, false);
            using var sr = new StreamReader(fs, encoding, true);
            string text = sr.ReadToEnd() ?? string.Empty;
            if (truncated)
            {
                // Drop the (probably) half-cut first line we started reading mid-byte into.
                int firstNewline = text.IndexOf('\n');
                // Keeps the text when the only newline is the last character, so a tail that is
                // one line plus its break is not emptied.
                if (firstNewline >= 0 && firstNewline < text.Length - 1)
                {
                    text = text.Substring(firstNewline + 1);
                }
            }
            // sizeBytes is the whole file length, not the length of the returned text.
            return new { name = fileName, sizeBytes = totalBytes, truncated, text };
        }

        [AllowAnonymous]
        [HttpGet("logfile_text")]
        public IActionResult LogFileText(string source, string name)
        {
            // Separators are refused before Path.GetFileName runs, so a name with any directory
            // part gets Forbid rather than being trimmed.
            if (string.IsNullOrEmpty(name) || name.Contains("/") || name.Contains("\\"))
            {
                return Forbid();
            }
            string baseDir;
            // source chooses the directory: "core" for the main logs, "python" for the Python
            // logs; anything else is a 400.
            if (source == "core")
                baseDir = _logPath;
            else if (source == "python")
                baseDir = _logPathPython;
            else
                return BadRequest(new { Error = "Unknown log source." });

            string safeName = Path.GetFileName(name);
            string filePath = Path.Combine(baseDir, safeName);
            // Existence is checked first to give a 404; errors while reading the file become a 500
            // with the message.
            if (!System.IO.File.Exists(filePath))
                return NotFound(new { Error = "Log file was not found." });

            try
            {
                return Ok(ReadLogTextPreview(filePath, safeName));
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Error = ex.Message });
            }
        }

        [AllowAnonymous]
        [HttpGet("logfile")]
        public IActionResult DownloadLogFile(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains("/") || name.Contains("\\"))
            {
                return Forbid();
            }
            // No existence check here, so a missing file throws from the FileStream open instead
            // of returning 404.
            var fileBytes = ReadAllBytesShared($"{_logPath}{Path.GetFileName(name)}");
            var safeName = Path.GetFileName(name);
            return File(fileBytes, "text/plain", safeName);
        }

        [AllowAnonymous]
        [HttpGet("logfile_python")]
        public IActionResult DownloadPythonLogFile(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains("/") || name.Contains("\\"))
            {
                return Forbid();
            }
            // Same steps as DownloadLogFile, against the Python log folder.
            var fileBytes = ReadAllBytesShared($"{_logPathPython}{Path.GetFileName(name)}");
            var safeName = Path.GetFileName(name);
            return File(fileBytes, "text/plain", safeName);
        }

        [AllowAnonymous]
        [HttpGet("licensingInfo")]
        public object GetLicensingInfo()
        {
            string status = "";
            string message= "";
            string nodeId = "";
            List<ProjectModuleData> licensingJson = new();
            string serverLicenseExpiration = "";
            string operatingSystem = "";
            var streaksEnabled = false;
            bool metricsDisableEnabled = false;
            bool? geoJsonExportEnabled = null;
            var licenseFeatures = new List<LicenseFeatureStatus>();
            var allowedModelNames = new List<string>();
            LicenseStatus serverLicenseStatus = default;
            // Reread from disk so a key saved since startup is used.
            var appSettings = AppSettings.Load("appsettings.json");
            ServerLicense license;

            // Windows derives the node id from a fixed name only; other platforms also mix in the
            // host name from the request and pass it to the parser.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                nodeId = LicenseHandler.GenerateUID("ZalreBexServer");
                operatingSystem = "Windows";
                license = (ServerLicense)LicenseHandler.ParseLicenseFromString(typeof(ServerLicense), appSettings.LicenseKey, out serverLicenseStatus, out message);
            }
            else
            {
                var BackendIp = Request.Host.Host;
                nodeId = LicenseHandler.GenerateUID("ZalreBexServer", BackendIp);
                operatingSystem = "Docker";
                license = (ServerLicense)LicenseHandler.ParseLicenseFromString(typeof(ServerLicense), appSettings.LicenseKey, BackendIp, out serverLicenseStatus, out message);
            }

            // With no parsed licence every value keeps its default: empty strings, empty lists,
            // false flags and null for GeoJSON export.
            if (license != null)
            {
                // Check if license is expired
                if (DateTime.Compare(DateTime.Now, license.ExpirationDate) >= 0 && serverLicenseStatus.ToString() != "EXPIRED")
                {
                    _configuration.Update(opt => {
                        opt.LicenseKey = "IS EXPIRED";
                    });
                    status = "EXPIRED";
                    message = "License Key is expired, please contact support@licensing.example for new key.";
                }
                else
                {
                    status = serverLicenseStatus.ToString();
                }

                foreach(var module in license.ActiveModules)
                {
                    // One module, matched by name, is left out of the returned list entirely.
                    if (module.Name != "BELTADORScanner")
                    {
                        module.IsExpired = DateTime.Compare(DateTime.Now, module.ExpirationDate) >= 0;
                        TimeSpan ts = module.ExpirationDate - DateTime.Now;
                        // The cast truncates toward zero: 10.7 days left gives 10, and 0.5 days
                        // past expiry gives 0, not -1.
                        module.ExpiresInDays = (int)ts.TotalDays;
                        licensingJson.Add(module);
                    }
                }
                serverLicenseExpiration = license.ExpirationDate.ToString();
                licenseFeatures = LicenseFeatureResolver.Resolve(license);
                // StreaksFeatureEnabled is true only when none of the training features is
                // enabled.
                streaksEnabled = !licenseFeatures.Any(feature =>
                    LicenseFeatureResolver.TrainingFeatureNames.Contains(feature.Name) && feature.Enabled);
                // Likewise MetricsFeatureEnabled is true only when no enabled "Metrics" feature
                // exists.
                metricsDisableEnabled = !licenseFeatures.Any(feature =>
                    feature.Name == "Metrics" && feature.Enabled);
                var geoJsonExportFeature = licenseFeatures.FirstOrDefault(feature => feature.Name == "GeoJsonExport");
                // True when the licence has no GeoJsonExport feature or has it disabled; it stays
                // null only without a licence.
                geoJsonExportEnabled = geoJsonExportFeature == null || !geoJsonExportFeature.Enabled;
                if (license.ModelNames != null)
                {
                    foreach (var modelName in license.ModelNames)
                    {
                        // Blank names are skipped and the rest trimmed, so "  modelA " becomes
                        // "modelA".
                        if (!string.IsNullOrWhiteSpace(modelName))
                        {
                            allowedModelNames.Add(modelName.Trim());
                        }
                    }
                }
            }

            return new
            {
                Status = status,
                Message = message,
                NodeId = nodeId,
                ActiveModules = licensingJson,
                ExpirationDate = serverLicenseExpiration,
                DeviceType = operatingSystem,
                LicenseFeatures = licenseFeatures,
                AllowedModelNames = allowedModelNames,
                StreaksFeatureEnabled = streaksEnabled,
                MetricsFeatureEnabled = metricsDisableEnabled,
                GeoJsonExportFeatureEnabled = geoJsonExportEnabled
            };
        }

        [AllowAnonymous]
        [HttpGet("appsettingslicensing")]
        public object LoadAppSettingsLicensing()
        {
            //refresh, read from File
            var appSettings = AppSettings.Load("appsettings.json");
            // IISPort and Localhost fall back to the startup snapshot when the reread gives null;
            // the other fields pass null through.
            return new
            {
                GalleryOutputPath = appSettings?.GalleryOutputPath,
                IISPort = appSettings?.IISPort ?? _appSettings.IISPort,
                JavaPath = appSettings?.JavaPath,
                LicenseKey = appSettings?.LicenseKey,
                Localhost = appSettings?.Localhost ?? _appSettings.Localhost,
                StoragePath = appSettings?.StoragePath,
                TempPath = appSettings?.TempPath,
            };
        }

        [AllowAnonymous]
        [HttpPost("appsettingslicensing")]
        public object SaveAppSettingsLicensing([FromBody] AppSettings appsettings)
        {
            // Copies the seven licensing fields as sent, including nulls, over the stored
            // settings.
            _configuration.Update(opt => {
                opt.GalleryOutputPath = appsettings.GalleryOutputPath;
                opt.IISPort = appsettings.IISPort;
                opt.JavaPath = appsettings.JavaPath;
                opt.LicenseKey = appsettings.LicenseKey;
                opt.Localhost = appsettings.Localhost;
                opt.StoragePath = appsettings.StoragePath;
                opt.TempPath = appsettings.TempPath;
            });

            // Each flag says whether that path is an existing directory; JavaPath is tested the
            // same way, so a path naming a file reports false.
            return new
            {
                StoragePath = Directory.Exists(appsettings.StoragePath),
                TempPath = Directory.Exists(appsettings.TempPath),
                GalleryOutputPath = Directory.Exists(appsettings.GalleryOutputPath),
                JavaPath = Directory.Exists(appsettings.JavaPath),
            };
        }

        [AllowAnonymous]
        [HttpGet("os")]
        public string GetOs()
        {
            string status = "";
            // Same platform test as GetLicensingInfo, giving the same two labels.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                status = "Windows";
            }
            else
            {
                status = "Docker";
            }
            return status;
        }
    }
}
