/*
 * Manages a Python LLM sidecar process that serves HTTP on a configured local port. Startup
 * requires the LlmEnabled setting and an AiAssistant license feature. It then either creates the
 * static singleton, whose constructor launches the process, or relaunches through the existing
 * instance. Before launching, StartProcess probes the port: on non-Windows an existing listener is
 * kept, and on Windows it is cleared and replaced. Exit stops the owned process, then kills
 * anything left by executable path and by port.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using BELTADOR.Licensing;
using ZalreBex.Helpers;
using NLog;

namespace ZalreBex
{
    public class LlmServer
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays null until Initialize or StartForRestart passes the enable and license checks, so
        /// Instance can return null.
        /// </summary>
        private static LlmServer _instance = null;
        private Process _process;

        public static LlmServer Instance { get { return _instance; } }

        public static void Initialize()
        {
            var stopwatch = Stopwatch.StartNew();
            if (IsAutoStartDisabled())
            {
                Logger.Info("LLM sidecar auto-start skipped (BELTADOR_LLM_SKIP_AUTO_START) after {0}ms", stopwatch.ElapsedMilliseconds);
                return;
            }

            var appsettings = AppSettings.Load("appsettings.json");
            if (!CanStart(appsettings, "LLM sidecar auto-start"))
            {
                Logger.Info("LLM sidecar initialize returned after {0}ms", stopwatch.ElapsedMilliseconds);
                return;
            }

            // The constructor launches the sidecar but does not wait for it to answer, so the
            // logged time covers only the launch.
            _instance = new LlmServer();
            Logger.Info("LLM sidecar initialize returned after {0}ms", stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Unlike Initialize, this ignores BELTADOR_LLM_SKIP_AUTO_START. With no instance yet, the
        /// constructor does the start; otherwise StartProcess runs again on the existing instance.
        /// </summary>
        public static void StartForRestart()
        {
            var appsettings = AppSettings.Load("appsettings.json");
            if (!CanStart(appsettings, "LLM sidecar restart"))
            {
                return;
            }

            if (_instance == null)
            {
                _instance = new LlmServer();
                return;
            }

            _instance.StartProcess(appsettings);
        }

        public static bool IsAutoStartDisabled()
        {
            // The comparison ignores case, so true or TRUE disables auto-start. BELTADOR_LLM_DEBUG
            // further down is compared exactly, so true there does not select server_debug.
            return string.Equals(Environment.GetEnvironmentVariable("BELTADOR_LLM_SKIP_AUTO_START"), "True", StringComparison.OrdinalIgnoreCase);
        }

        public LlmServer()
        {
            StartProcess(AppSettings.Load("appsettings.json"));
        }

        private void StartProcess(AppSettings appsettings)
        {
            if (appsettings == null)
            {
                return;
            }

            var pythonPath = appsettings.LlmPythonPath;
            if (string.IsNullOrWhiteSpace(pythonPath) || !File.Exists(pythonPath))
            {
                Logger.Info("LLM sidecar Python not found, skipping start: " + pythonPath);
                Console.WriteLine("LLM sidecar Python not found, skipping start: " + pythonPath);
                return;
            }

            // Either an HTTP answer or a bare listening socket counts as occupied. For example, a
            // sidecar left on the port from an earlier run is kept on Linux. On Windows the port
            // is cleared and a new process is launched.
            if (IsSidecarReachable(appsettings.LlmPort) || PythonProcessHelper.IsPortListening(appsettings.LlmPort))
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Logger.Info("LLM sidecar already reachable on port {0}", appsettings.LlmPort);
                    return;
                }

                Logger.Info("Replacing LLM sidecar already listening on port {0}", appsettings.LlmPort);
                PythonProcessHelper.ClearPort(appsettings.LlmPort);
            }

            // This runs after the port check, so on non-Windows an occupied port returns before
            // the owned process is stopped.
            StopOwnedProcess();

            var workingDirectory = Path.GetFullPath(Path.Combine("modules", "beltador_llm"));
            if (!Directory.Exists(workingDirectory))
            {
                Logger.Error("LLM sidecar working directory missing: " + workingDirectory);
                Console.WriteLine("LLM sidecar working directory missing: " + workingDirectory);
                return;
            }

            var info = new ProcessStartInfo
            {
                FileName = pythonPath,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = "main.py \"server\""
            };

            if (Environment.GetEnvironmentVariable("BELTADOR_LLM_DEBUG") == "True")
            {
                info.Arguments = "main.py \"server_debug\"";
            }

            SetSidecarEnvironment(info, appsettings);

            try
            {
                _process = new Process();
                _process.StartInfo = info;
                _process.EnableRaisingEvents = true;
                _process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        Logger.Info("[llm] " + e.Data);
                    }
                };
                _process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        Logger.Warn("[llm] " + e.Data);
                    }
                };
                _process.Start();
                // Both pipes are read asynchronously for the whole life of the process, so the
                // sidecar cannot block on a full pipe. Stdout is logged as info and stderr as
                // warn.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                Logger.Info("LLM sidecar process started (pid {0}), not waiting for ready", _process.Id);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to start LLM sidecar");
                Console.WriteLine("Failed to start LLM sidecar: " + e.Message);
            }
        }

        /// <summary>
        /// Failures are logged as warnings so shutdown continues. KillByExecutable and ClearPort
        /// also reach a sidecar this instance did not launch, such as one kept on non-Windows.
        /// </summary>
        public static void Exit()
        {
            try
            {
                if (_instance != null)
                {
                    _instance.StopOwnedProcess();
                }

                var appsettings = AppSettings.Load("appsettings.json");
                if (appsettings != null)
                {
                    PythonProcessHelper.KillByExecutable(appsettings.LlmPythonPath);
                    PythonProcessHelper.ClearPort(appsettings.LlmPort);
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to stop the LLM sidecar");
            }
        }

        /// <summary>
        /// Kills a live process and waits up to 2000 ms, ignoring any errors. The Process is then
        /// disposed and the field cleared so a new launch can assign it.
        /// </summary>
        private void StopOwnedProcess()
        {
            if (_process == null)
            {
                return;
            }

            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit(2000);
                }
            }
            catch
            {
                // best effort
            }

            _process.Dispose();
            _process = null;
        }

        /// <summary>
        /// Returns false, with a log line naming the caller through reasonPrefix, when settings are
        /// null, LlmEnabled is false or the license lacks AiAssistant.
        /// </summary>
        private static bool CanStart(AppSettings settings, string reasonPrefix)
        {
            if (settings == null || !settings.LlmEnabled)
            {
                Logger.Info("{0} skipped (LlmEnabled=false)", reasonPrefix);
                return false;
            }

            if (!IsAiAssistantLicensed(settings))
            {
                Logger.Info("{0} skipped (AI Assistant not licensed)", reasonPrefix);
                return false;
            }

            return true;
        }

        private static void SetSidecarEnvironment(ProcessStartInfo info, AppSettings appsettings)
        {
            info.EnvironmentVariables["BELTADOR_LLM_PORT"] = appsettings.LlmPort.ToString();
            info.EnvironmentVariables["BELTADOR_KIT_VERSION"] = Utils.GetAssemblyVersion();

            // Example: with LlmModelsPath blank and TempPath set to tmp, the models path is
            // tmp/llm_models made absolute. If TempPath is also null, it becomes llm_models under
            // the current directory.
            var modelsPath = string.IsNullOrWhiteSpace(appsettings.LlmModelsPath)
                ? Path.Combine(appsettings.TempPath ?? "", "llm_models")
                : appsettings.LlmModelsPath;
            if (!string.IsNullOrWhiteSpace(modelsPath))
            {
                info.EnvironmentVariables["BELTADOR_LLM_MODELS_PATH"] = Path.GetFullPath(modelsPath);
            }

            if (!string.IsNullOrWhiteSpace(appsettings.TempPath))
            {
                info.EnvironmentVariables["BELTADOR_TEMP_PATH"] = Path.GetFullPath(appsettings.TempPath);
            }

            var releaseNotesPath = Path.GetFullPath("ReleaseNotes.json");
            if (File.Exists(releaseNotesPath))
            {
                info.EnvironmentVariables["BELTADOR_RELEASE_NOTES_PATH"] = releaseNotesPath;
            }
        }

        private static bool IsSidecarReachable(ushort port)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Blocks for at most the 2-second timeout. Any exception, such as a timeout or
                    // a refused connection, yields false, and so does a non-2xx status.
                    client.Timeout = TimeSpan.FromSeconds(2);
                    // Port 0 is probed as 8052 here; the other uses of LlmPort take the value
                    // unchanged.
                    var sidecarPort = port == 0 ? 8052 : port;
                    var response = client.GetAsync("http://127.0.0.1:" + sidecarPort + "/api/v1/is_running")
                        .GetAwaiter().GetResult();
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool IsAiAssistantLicensed(AppSettings settings)
        {
            if (settings == null || string.IsNullOrWhiteSpace(settings.LicenseKey))
            {
                return false;
            }

            LicenseStatus status;
            string error;
            // The parse status and error text are discarded. A key that does not parse as a
            // ServerLicense gives null, and so false.
            var license = LicenseHandler.ParseLicenseFromString(typeof(ServerLicense), settings.LicenseKey, out status, out error) as ServerLicense;
            return license != null && LicenseFeatureResolver.IsFeatureEnabled(license, "AiAssistant");
        }
    }
}
