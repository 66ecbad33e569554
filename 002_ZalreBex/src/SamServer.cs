using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using ZalreBex.Helpers;

namespace ZalreBex
{
    public class SamServer
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        public static SamServer Instance {
            get { return _instance; }
        }

        private static SamServer _instance = null;
        private static readonly object StartLock = new object();

        /// <summary>
        /// Two gates, in order: the BELTADOR_SAM_SKIP_AUTO_START environment variable, then
        /// SamEnabled in appsettings.json.
        /// </summary>
        public static void Initialize()
        {
            if (IsAutoStartDisabled())
            {
                Logger.Info("SAM sidecar auto-start skipped (BELTADOR_SAM_SKIP_AUTO_START)");
                return;
            }

            var appsettings = AppSettings.Load("appsettings.json");
            if (appsettings == null || !appsettings.SamEnabled)
            {
                Logger.Info("SAM sidecar auto-start skipped (SamEnabled=false)");
                return;
            }

            EnsureStarted();
        }

        /// <summary>
        /// Unlike Initialize, this ignores BELTADOR_SAM_SKIP_AUTO_START, so a restart can start the
        /// sidecar even when auto-start is disabled.
        /// </summary>
        public static void StartForRestart()
        {
            var appsettings = AppSettings.Load("appsettings.json");
            if (appsettings == null || !appsettings.SamEnabled)
            {
                Logger.Info("SAM sidecar restart skipped (SamEnabled=false)");
                return;
            }

            EnsureStarted();
        }

        /// <summary>
        /// Clears a listener already on the SAM port, using 8054 when settings fail to load. It
        /// does nothing when auto-start is disabled, and errors are logged rather than thrown.
        /// </summary>
        public static void CloseConflictingListeners()
        {
            if (IsAutoStartDisabled())
                return;

            try
            {
                var appsettings = AppSettings.Load("appsettings.json");
                var port = appsettings == null ? (ushort)8054 : appsettings.SamPort;

                if (PythonProcessHelper.IsPortListening(port))
                {
                    Logger.Info("Closing conflicting SAM listener on port {0}", port);
                    PythonProcessHelper.ClearPort(port);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to close a conflicting SAM listener");
            }
        }

        public static bool IsAutoStartDisabled()
        {
            // Only the text "true" in any letter case disables auto-start; "1", "yes" or an unset
            // variable leave it enabled.
            return string.Equals(Environment.GetEnvironmentVariable("BELTADOR_SAM_SKIP_AUTO_START"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The lock serializes concurrent starts. The first call builds the static instance, whose
        /// constructor loads settings itself and starts the process; later calls reuse that
        /// instance and launch a fresh process. StartProcess does not wait for the server to come
        /// up, so the final check can return false right after a successful launch.
        /// </summary>
        public static bool EnsureStarted()
        {
            lock (StartLock)
            {
                var appsettings = AppSettings.Load("appsettings.json");
                if (appsettings == null)
                    return false;

                // An owned process that does not answer yet is still starting and is kept.
                if (IsOwnedProcessRunning())
                    return IsSidecarReachable(appsettings.SamPort);

                // Off Windows, a server already answering on the port, even one this class did not
                // start, counts as started and is left alone.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && IsSidecarReachable(appsettings.SamPort))
                    return true;

                if (_instance == null)
                    _instance = new SamServer();
                else
                    _instance.StartProcess(appsettings);

                return IsSidecarReachable(appsettings.SamPort);
            }
        }

        /// <summary>
        /// Holds the child process this instance started, or null when none is held;
        /// StopOwnedProcess disposes and clears it.
        /// </summary>
        private Process _process;

        public SamServer()
        {
            StartProcess(AppSettings.Load("appsettings.json"));
        }

        private void StartProcess(AppSettings appsettings)
        {
            if (appsettings == null)
                return;

            var pythonPath = appsettings.SamPythonPath;
            if (string.IsNullOrWhiteSpace(pythonPath) || !File.Exists(pythonPath))
            {
                Logger.Info("SAM sidecar Python not found, skipping start: " + pythonPath);
                Console.WriteLine("SAM sidecar Python not found, skipping start: " + pythonPath);
                return;
            }

            // A port that is in use but not answering is treated like a reachable server. It is
            // kept off Windows, and on Windows it is cleared and replaced.
            if (IsSidecarReachable(appsettings.SamPort) || PythonProcessHelper.IsPortListening(appsettings.SamPort))
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Logger.Info("SAM sidecar already reachable on port {0}", appsettings.SamPort);
                    return;
                }

                Logger.Info("Replacing SAM sidecar already listening on port {0}", appsettings.SamPort);
                PythonProcessHelper.ClearPort(appsettings.SamPort);
            }

            // Stopping the previous child first means an instance holds at most one process.
            StopOwnedProcess();

            // The directory is resolved against the current directory, so the host must run from
            // the folder that contains modules.
            var workingDirectory = Path.GetFullPath(Path.Combine("modules", "beltador_sam"));
            if (!Directory.Exists(workingDirectory))
            {
                Logger.Error("SAM sidecar working directory missing: " + workingDirectory);
                return;
            }

            var cmdinfo = new ProcessStartInfo();
            cmdinfo.FileName = pythonPath;
            cmdinfo.WorkingDirectory = workingDirectory;
            cmdinfo.UseShellExecute = false;
            cmdinfo.CreateNoWindow = true;
            // Both streams are read asynchronously once BeginOutputReadLine and BeginErrorReadLine
            // run below. Each non-empty line is logged with a "[sam]" prefix, and lines from
            // standard error are logged as warnings.
            cmdinfo.RedirectStandardOutput = true;
            cmdinfo.RedirectStandardError = true;

            cmdinfo.Arguments = "main.py \"server\"";
            // Unlike the skip variable, this compares exactly with "True", so a lower-case "true"
            // does not select debug mode.
            if (Environment.GetEnvironmentVariable("BELTADOR_SAM_DEBUG") == bool.TrueString)
            {
                cmdinfo.Arguments = "main.py \"server_debug\"";
            }
            SetSidecarEnvironment(cmdinfo, appsettings);

            try
            {
                _process = new Process();
                _process.StartInfo = cmdinfo;
                _process.EnableRaisingEvents = true;
                _process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        Logger.Info("[sam] " + e.Data);
                };
                _process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        Logger.Warn("[sam] " + e.Data);
                };
                _process.Start();
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();

                Logger.Info("SAM sidecar process started (pid {0}), not waiting for ready", _process.Id);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to start SAM sidecar");
                Console.WriteLine("Failed to start SAM sidecar: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the owned child if there is one, then runs the executable and port helpers
        /// whenever settings load. Cleanup therefore also runs when no instance was ever created.
        /// </summary>
        public static void Exit()
        {
            try
            {
                if (_instance != null)
                    _instance.StopOwnedProcess();

                var appsettings = AppSettings.Load("appsettings.json");
                if (appsettings != null)
                {
                    PythonProcessHelper.KillByExecutable(appsettings.SamPythonPath);
                    PythonProcessHelper.ClearPort(appsettings.SamPort);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to stop the SAM sidecar");
            }
        }

        private void StopOwnedProcess()
        {
            if (_process == null)
                return;

            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    // Waits at most 2 seconds. Kill or wait errors are swallowed, and the
                    // process object is disposed and dropped either way.
                    _process.WaitForExit(2000);
                }
            }
            catch
            {
            }

            _process.Dispose();
            _process = null;
        }

        private static bool IsOwnedProcessRunning()
        {
            try
            {
                // HasExited throws for a process object not tied to a started process, and that
                // case counts as not running.
                return _instance != null && _instance._process != null && !_instance._process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        private static void SetSidecarEnvironment(ProcessStartInfo info, AppSettings appsettings)
        {
            info.EnvironmentVariables["BELTADOR_SAM_PORT"] = appsettings.SamPort.ToString();
            if (!string.IsNullOrWhiteSpace(appsettings.TempPath))
            {
                // The child runs in modules/beltador_sam, so TempPath is made absolute here; a
                // relative path would otherwise resolve against the child's working directory.
                info.EnvironmentVariables["BELTADOR_TEMP_PATH"] = Path.GetFullPath(appsettings.TempPath);
            }
        }

        private static bool IsSidecarReachable(ushort port)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(2);
                    // Port 0 falls back to 8054. The call blocks for up to two seconds, and a
                    // timeout, a refused connection or a non-success status all give false.
                    var response = client.GetAsync("http://127.0.0.1:" + (port == 0 ? 8054 : port) + "/api/v1/is_running").GetAwaiter().GetResult();
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
