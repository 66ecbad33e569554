/*
 * Manages a Python Mask DINO sidecar process that serves HTTP on a configured local port, through
 * a static singleton holding one child Process. Initialize and StartForRestart require
 * MaskDinoEnabled and hand off to EnsureStarted. Under a lock, EnsureStarted reuses a running
 * owned process, accepts a reachable listener on non-Windows, or else creates or relaunches the
 * instance, and then reports whether the port answers. Program calls CloseConflictingListeners
 * before Initialize to free the port. Exit stops the owned process, then kills by executable path
 * and by port.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using ZalreBex.Helpers;
using NLog;

namespace ZalreBex
{
    public class MaskDinoServer
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serializes EnsureStarted so concurrent callers cannot each launch a sidecar; Exit does
        /// not take this lock.
        /// </summary>
        private static readonly object StartLock = new object();
        private static MaskDinoServer _instance = null;
        private Process _process;

        public static MaskDinoServer Instance { get { return _instance; } }

        public static void Initialize()
        {
            if (IsAutoStartDisabled())
            {
                Logger.Info("Mask DINO sidecar auto-start skipped (BELTADOR_MASKDINO_SKIP_AUTO_START)");
                return;
            }

            var appsettings = AppSettings.Load("appsettings.json");
            if (appsettings == null || !appsettings.MaskDinoEnabled)
            {
                Logger.Info("Mask DINO sidecar auto-start skipped (MaskDinoEnabled=false)");
                return;
            }

            EnsureStarted();
        }

        /// <summary>
        /// Does not check BELTADOR_MASKDINO_SKIP_AUTO_START, so a restart proceeds even when
        /// auto-start is disabled.
        /// </summary>
        public static void StartForRestart()
        {
            var appsettings = AppSettings.Load("appsettings.json");
            if (appsettings == null || !appsettings.MaskDinoEnabled)
            {
                Logger.Info("Mask DINO sidecar restart skipped (MaskDinoEnabled=false)");
                return;
            }

            EnsureStarted();
        }

        /// <summary>
        /// Frees the configured port, or 8053 when settings fail to load, but only if something is
        /// listening there. The whole step is skipped when auto-start is disabled, so an externally
        /// started sidecar keeps its port.
        /// </summary>
        public static void CloseConflictingListeners()
        {
            if (IsAutoStartDisabled())
            {
                return;
            }

            try
            {
                var appsettings = AppSettings.Load("appsettings.json");
                ushort port = appsettings == null ? (ushort)8053 : appsettings.MaskDinoPort;
                if (PythonProcessHelper.IsPortListening(port))
                {
                    Logger.Info("Closing conflicting Mask DINO listener on port {0}", port);
                    PythonProcessHelper.ClearPort(port);
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to close a conflicting Mask DINO listener");
            }
        }

        public static bool IsAutoStartDisabled()
        {
            return string.Equals(Environment.GetEnvironmentVariable("BELTADOR_MASKDINO_SKIP_AUTO_START"), "True", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns whether the sidecar answers once this call is done. A cold launch is probed once
        /// while the new process is still loading, so it can return false. A later call then finds
        /// the owned process running and returns true once it answers.
        /// </summary>
        public static bool EnsureStarted()
        {
            lock (StartLock)
            {
                var appsettings = AppSettings.Load("appsettings.json");
                if (appsettings == null)
                {
                    return false;
                }

                // An owned process that does not answer yet is still starting and is kept. On
                // Windows, a reachable listener not owned by this instance falls through and is
                // replaced in StartProcess.
                if (IsOwnedProcessRunning())
                {
                    return IsSidecarReachable(appsettings.MaskDinoPort);
                }

                // On non-Windows a reachable listener is accepted as it is and no instance is
                // created, so Instance can stay null while this returns true.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    && IsSidecarReachable(appsettings.MaskDinoPort))
                {
                    return true;
                }

                // The first call constructs the instance, and its constructor launches the
                // sidecar; later calls relaunch through the existing instance.
                if (_instance == null)
                {
                    _instance = new MaskDinoServer();
                }
                else
                {
                    _instance.StartProcess(appsettings);
                }

                return IsSidecarReachable(appsettings.MaskDinoPort);
            }
        }

        /// <summary>
        /// Loads settings again rather than taking them from EnsureStarted, so the two reads can
        /// differ if the file changes between them.
        /// </summary>
        public MaskDinoServer()
        {
            StartProcess(AppSettings.Load("appsettings.json"));
        }

        private void StartProcess(AppSettings appsettings)
        {
            if (appsettings == null)
            {
                return;
            }

            var pythonPath = appsettings.MaskDinoPythonPath;
            if (string.IsNullOrWhiteSpace(pythonPath) || !File.Exists(pythonPath))
            {
                Logger.Info("Mask DINO sidecar Python not found, skipping start: " + pythonPath);
                Console.WriteLine("Mask DINO sidecar Python not found, skipping start: " + pythonPath);
                return;
            }

            // An HTTP answer or any listening socket counts as occupied. On Windows the port is
            // cleared and replaced; elsewhere the listener is left running and no new process
            // starts.
            if (IsSidecarReachable(appsettings.MaskDinoPort) || PythonProcessHelper.IsPortListening(appsettings.MaskDinoPort))
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Logger.Info("Mask DINO sidecar already reachable on port {0}", appsettings.MaskDinoPort);
                    return;
                }

                Logger.Info("Replacing Mask DINO sidecar already listening on port {0}", appsettings.MaskDinoPort);
                PythonProcessHelper.ClearPort(appsettings.MaskDinoPort);
            }

            StopOwnedProcess();

            var workingDirectory = Path.GetFullPath(Path.Combine("modules", "beltador_maskdino"));
            if (!Directory.Exists(workingDirectory))
            {
                Logger.Error("Mask DINO sidecar working directory missing: " + workingDirectory);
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

            // Exact match only, so true keeps the normal server argument, whereas the skip
            // variable is compared ignoring case.
            if (Environment.GetEnvironmentVariable("BELTADOR_MASKDINO_DEBUG") == "True")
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
                        Logger.Info("[maskdino] " + e.Data);
                    }
                };
                _process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        Logger.Warn("[maskdino] " + e.Data);
                    }
                };
                // Both pipes are drained asynchronously into the log with a [maskdino] prefix,
                // stdout as info and stderr as warn, so the sidecar cannot stall on a full pipe.
                _process.Start();
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                Logger.Info("Mask DINO sidecar process started (pid {0}), not waiting for ready", _process.Id);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to start Mask DINO sidecar");
                Console.WriteLine("Failed to start Mask DINO sidecar: " + e.Message);
            }
        }

        /// <summary>
        /// Failures become warnings so shutdown continues. The kill by executable path and the port
        /// clear also reach a listener that was accepted rather than launched.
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
                    PythonProcessHelper.KillByExecutable(appsettings.MaskDinoPythonPath);
                    PythonProcessHelper.ClearPort(appsettings.MaskDinoPort);
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to stop the Mask DINO sidecar");
            }
        }

        /// <summary>
        /// Kills a live process and waits at most 2000 ms, ignoring failures. The Process is then
        /// disposed and the field nulled, so IsOwnedProcessRunning sees no owner.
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
        /// True only while the singleton holds a started process that has not exited. Any exception
        /// from HasExited, such as for a Process that never started, counts as not running.
        /// </summary>
        private static bool IsOwnedProcessRunning()
        {
            try
            {
                return _instance != null && _instance._process != null && !_instance._process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        private static void SetSidecarEnvironment(ProcessStartInfo info, AppSettings appsettings)
        {
            info.EnvironmentVariables["BELTADOR_MASKDINO_PORT"] = appsettings.MaskDinoPort.ToString();
            // Example: an interpreter at /opt/sidecar/python gives /opt/sidecar/src/MaskDINO,
            // which is passed as BELTADOR_MASKDINO_ROOT only if that directory exists. A null path
            // yields src/MaskDINO under the current directory.
            var sidecarDir = Path.GetDirectoryName(appsettings.MaskDinoPythonPath) ?? "";
            var srcDir = Path.GetFullPath(Path.Combine(sidecarDir, "src", "MaskDINO"));
            if (Directory.Exists(srcDir))
            {
                info.EnvironmentVariables["BELTADOR_MASKDINO_ROOT"] = srcDir;
            }
            if (!string.IsNullOrWhiteSpace(appsettings.TempPath))
            {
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
                    // Port 0 is probed as 8053 here; other uses of MaskDinoPort take the value
                    // unchanged. Any failure, or a non-2xx status within the 2-second timeout,
                    // returns false.
                    var sidecarPort = port == 0 ? 8053 : port;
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
    }
}
