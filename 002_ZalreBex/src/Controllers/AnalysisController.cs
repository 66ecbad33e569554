/*
 * Exposes signed-in endpoints that start analysis jobs and report on them over SignalR. IAM and
 * ALM return a new job id at once and do the work on a background task. That task sends Progress,
 * StandardOutput and a final Result to the SignalR group named by the id, and a client gets these
 * only after joining the group through JobProgressHub.AssociateJob. Flask jobs report back through
 * the anonymous webhook, which relays each call into the same group. ALM runs a module script
 * itself and reads its stdout, and CancelJob kills the process JobScheduler runs for a project and
 * marks the project ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Coravel.Queuing.Interfaces;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;
using ZalreBex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using NLog;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using ClosedXML.Excel;

namespace ZalreBex.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class AnalysisController : ControllerBase
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IPythonService _pythonService;
        private readonly DatabaseContext _databaseContext;
        private AppSettings _appSettings;
        private string BASE_DIR;
        private readonly string APP_DIR;
        private readonly string PYTHON_PATH;
        private readonly IHubContext<JobProgressHub> _hubContext;

        /// <summary>
        /// Static and volatile, so every request's controller instance shares one flag and other
        /// threads see writes without locking.
        /// </summary>
        private static volatile bool JobAborted = false;

        public AnalysisController(IPythonService pythonService, DatabaseContext databaseContext, IQueue queue, IHubContext<JobProgressHub> hubContext, IOptions<AppSettings> configuration)
        {
            _pythonService = pythonService;
            _databaseContext = databaseContext;
            _hubContext = hubContext;
            _appSettings = configuration.Value;
            BASE_DIR = _appSettings.StoragePath;
            APP_DIR = _appSettings.AppPath;
            PYTHON_PATH = _appSettings.PythonPath;
        }

        /// <summary>
        /// Builds configuration from appsettings.json in the process's current directory on every
        /// call, so it sees edits made since startup, unlike the IOptions value taken in the
        /// constructor. The file is not optional, so building throws when it is absent.
        /// </summary>
        private static AppSettings GetAppSettings()
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(Environment.CurrentDirectory)
                .AddJsonFile("appsettings.json");
            var root = builder.Build();
            var appConfig = root.GetSection("AppSettings");
            return appConfig.Get<AppSettings>();
        }

        private void UpdatePaths()
        {
            _appSettings = GetAppSettings();
            BASE_DIR = _appSettings.StoragePath;
        }

        // Webhook only for Flask. Legacy models still uses stdout.
        [AllowAnonymous]
        [HttpGet("webhook")]
        public async Task<object> Webhook(string jobId, string output, string progress, string error)
        {
            // A call may carry progress, output or an error. Progress is relayed whenever present,
            // and output only when no error is set. An error call therefore sends only a Result
            // with the error text and an empty std_out.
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
                Logger.Error(error);
                await _hubContext.Clients.Group(jobId).SendAsync("Result", new { error, std_out = "" });
            }

            return "";
        }

        // Creates Flask IAM project
        private async Task PerformBackgroundIAMFlask(string jobId, InstantAnalysisConfig cfg, string webhookUrl)
        {
            var iamResult = await _pythonService.InstantAnalysis(jobId, cfg, webhookUrl);
            // A null Project is the failure signal, and the Result then carries the service's
            // Error instead of a project.
            if (iamResult.Project == null)
            {
                await _hubContext.Clients.Group(jobId).SendAsync("Result", new { error = iamResult.Error });
                return;
            }
            await _hubContext.Clients.Group(jobId).SendAsync("Result", new { error = false, std_out = "", project = iamResult.Project});
        }

        [HttpPost("iam")]
        public object IAM([FromBody] InstantAnalysisConfig cfg)
        {
            var jobId = Guid.NewGuid().ToString("N");
            // The absolute URL of the Webhook action is built from this request's scheme and host,
            // so the Python service calls back at the address the client used.
            var webhookUrl = $"{Request.Scheme}://{Request.Host}{Url.Action("webhook")}";
            // The task is not awaited, so the response returns at once while the task keeps using
            // the hub context and Python service.
            Task.Run(() => PerformBackgroundIAMFlask(jobId, cfg, webhookUrl));
            return new { jobId };
        }
        //request the start of SpectraAnalysis
        private async Task<object> PerformBackgroundSpectralAnalysis(object spectralSettings, string webhookUrl)
        {
            return await _pythonService.SpectralAnalysis(spectralSettings, webhookUrl);
        }
        [HttpPost("pcaupdate")]
        public async Task<object> requestSpectraData(object spectralSettings)
        {
            var webhookUrl = $"{Request.Scheme}://{Request.Host}{Url.Action("webhook")}";
            // Unlike IAM, this awaits the work, so the caller gets the service's reply as the
            // response body.
            return await Task.Run<object>(() => PerformBackgroundSpectralAnalysis(spectralSettings, webhookUrl));
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath and one separator is appended before the
        /// prefix test, so a sibling with the same prefix fails. With base /app/modules,
        /// /app/modules/pca becomes /app/modules/pca/ and passes, while /app/modules2 becomes
        /// /app/modules2/ and fails. The comparison is ordinal, so it is case-sensitive.
        /// </summary>
        internal static bool IsInsideDirectory(string baseDir, string path)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var root = Path.GetFullPath(baseDir).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.Ordinal);
        }

        private async Task PerformBackgroundALM(string jobId, InstantAnalysisConfig cfg)
        {
            var modulesDir = Path.Combine(APP_DIR, "modules");
            var moduleDir = Path.Combine(modulesDir, cfg.Name);
            // Rejects names that climb out of the modules directory, such as ../x. It also rejects
            // rooted names, which Path.Combine returns unchanged, so they resolve elsewhere.
            if (!IsInsideDirectory(modulesDir, moduleDir))
            {
                Logger.Error("Unknown module: " + cfg.Name);
                await _hubContext.Clients.Group(jobId).SendAsync("Result", new { error = "Unknown module", std_out = "" });
                return;
            }

            var tempFile = Path.GetTempFileName();

            System.IO.File.WriteAllText(tempFile, JsonConvert.SerializeObject(cfg));

            Console.WriteLine(tempFile);

            var std_out = "";
            var std_err = new StringBuilder();

            using (var p = new Process())
            {
                var start = new ProcessStartInfo();
                start.FileName = PYTHON_PATH;
                // Runs main.py from the module's own directory with the temp file path as its only
                // argument, quoted so a path with spaces stays one argument.
                start.Arguments = "\"main.py\" \"" + tempFile + "\"";
                start.WorkingDirectory = moduleDir;

                start.RedirectStandardError = true;
                start.RedirectStandardOutput = true;
                start.UseShellExecute = false;
                /* for stdout */
                p.OutputDataReceived += async (sender, e) => {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        // A line with the [MESSAGE] marker must deserialize to ProgressVo once the
                        // marker is removed. Every other non-empty line is forwarded unchanged.
                        if( e.Data.Contains("[MESSAGE]"))
                        {
                            var progress = JsonConvert.DeserializeObject<ProgressVo>(e.Data.Replace("[MESSAGE]", ""));
                            await _hubContext.Clients.Group(jobId).SendAsync("Progress", progress.Progress);
                        }else{
                            await _hubContext.Clients.Group(jobId).SendAsync("StandardOutput", e.Data);
                        }
                    }
                };
                p.ErrorDataReceived += (sender, e) => {
                    if (e.Data != null)
                    {
                        // ErrorDataReceived fires on a thread-pool thread, so the builder is
                        // locked both here and when it is read after exit.
                        lock (std_err)
                        {
                            std_err.AppendLine(e.Data);
                        }
                    }
                };
                p.StartInfo = start;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the redirected streams to reach end
                // of file, so every stderr line is in the builder before it is read.
                p.WaitForExit();

                // A nonzero exit counts as failure only when stderr has text. In that case the
                // temp file is deleted and the Result carries that text. Otherwise control goes on
                // to read the result file.
                if (p.ExitCode != 0)
                {
                    String result;
                    lock (std_err)
                    {
                        result = std_err.ToString();
                    }
                    if (!String.IsNullOrEmpty(result))
                    {
                        Logger.Error(result);
                        System.IO.File.Delete(tempFile);
                        await _hubContext.Clients.Group(jobId).SendAsync("Result", new { error = result, std_out = std_out });
                        return;
                    }
                }
            }


            await Task.Delay(10);
            // Reads the result from the same temp file, so the script is expected to have replaced
            // the config JSON with an ALModel.
            var almResult = JsonConvert.DeserializeObject<ALModel>(System.IO.File.ReadAllText(tempFile));
            System.IO.File.Delete(tempFile);

            await _hubContext.Clients.Group(jobId).SendAsync("Result", new { error = false, std_out = std_out, output = almResult });
        }

        [HttpPost("alm")]
        public object ALM([FromBody] InstantAnalysisConfig cfg)
        {
            var jobId = Guid.NewGuid().ToString("N");
            Task.Run(() => PerformBackgroundALM(jobId, cfg));

            return new { jobId };
        }

        [HttpPost("canceljob")]
        public object CancelJob([FromBody] Guid id)
        {
            var user = GetCurrentUser();

            var current = _databaseContext.Projects
                .Include(c => c.ProjectFiles)
                .First(c => c.Id == id && c.Owner.Id == user.Id);
            if (current.State == "running")
            {
                // Only the process of the job JobScheduler is running now is killed. When that
                // job's id differs, the throw lands in the empty catch, as does any failure from
                // Kill.
                try
                {
                    // The module process JobScheduler runs for this project.
                    var p = JobScheduler.runningProcessJobId == id ? JobScheduler.runningProcess : throw new InvalidOperationException("Another job is running");
                    // https://stackoverflow.com/questions/2206406/cancelling-an-executing-process-started-with-processstart?lq=1
                    JobAborted = true;
                    p.Kill();
                    
                    Console.WriteLine("Process killed!");
                }
                catch
                {
                    // Process already exited
                }
            }

            // Runs whether or not a process was killed, so the project always ends up ready.
            current.State = "ready";
            _databaseContext.SaveChanges();
                
            return new { success = true };
        }

        private User GetCurrentUser()
        {
            // The identity name must hold the user's Guid; Parse throws otherwise, and First
            // throws if no such user exists.
            var currentUserId = Guid.Parse(User.Identity.Name);
            return _databaseContext.Users.First(c => c.Id == currentUserId);
        }
    }
}
