/*
 * Starts and stops four supporting Python tasks as one group: the analysis Python and the LLM,
 * Mask DINO and SAM sidecars. Toggle decides through AnyRunning, which looks for processes of the
 * configured executables, then for listeners on the task ports, and on non-Windows hosts probes
 * each port over HTTP. Settings are re-read from appsettings.json on each check.
 */
using System;
using System.Runtime.InteropServices;
using NLog;

namespace ZalreBex.Helpers
{
    /// <summary>
    /// Controls the application's own supporting Python processes.
    /// </summary>
    public static class PythonTasks
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static void StopAll()
        {
            // Each stop is wrapped on its own, so a failure is logged as a warning and the
            // remaining tasks are still stopped.
            SafeStop("analysis Python", PythonServer.Exit);
            SafeStop("LLM sidecar", LlmServer.Exit);
            SafeStop("Mask DINO sidecar", MaskDinoServer.Exit);
            SafeStop("SAM sidecar", SamServer.Exit);
        }

        /// <summary>
        /// Starts or stops the application Python tasks.
        /// Returns whether they are running after the operation.
        /// </summary>
        public static bool Toggle()
        {
            // One running task is enough to stop all four, so a partly running group is stopped
            // rather than completed.
            if (AnyRunning())
            {
                Logger.Info("Stopping analysis Python and sidecars");
                StopAll();
                return false;
            }

            Logger.Info("Starting analysis Python and sidecars");
            StartAll();
            return true;
        }

        private static void StartAll()
        {
            SafeStart("analysis Python", PythonServer.StartForRestart);
            SafeStart("LLM sidecar", LlmServer.StartForRestart);
            SafeStart("Mask DINO sidecar", MaskDinoServer.StartForRestart);
            SafeStart("SAM sidecar", SamServer.StartForRestart);
        }

        private static bool AnyRunning()
        {
            // Checks stop at the first positive result. On Windows the netstat result is final and
            // no HTTP probe is made, while elsewhere IsAnyPortListening always returns false and
            // only the HTTP probe can find a port in use.
            if (AnyTaskProcessRunning())
                return true;

            var ports = TaskPorts();
            if (PythonProcessHelper.IsAnyPortListening(ports))
                return true;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return false;

            foreach (var port in ports)
            {
                if (IsHttpRunning(port))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks for running processes of the configured Python executables.
        /// This avoids treating an unrelated service on the same port as running.
        /// </summary>
        private static bool AnyTaskProcessRunning()
        {
            // Without settings no executable paths are known, so this reports false and AnyRunning
            // relies on the port checks.
            var settings = LoadSettings();
            if (settings == null)
                return false;

            return PythonProcessHelper.IsExecutableRunning(settings.PythonPath) ||
                   PythonProcessHelper.IsExecutableRunning(settings.LlmPythonPath) ||
                   PythonProcessHelper.IsExecutableRunning(settings.MaskDinoPythonPath) ||
                   PythonProcessHelper.IsExecutableRunning(settings.SamPythonPath);
        }

        private static AppSettings LoadSettings()
        {
            try
            {
                // Load can throw, for example when it has to copy a missing defaults file, or it
                // can return null. Both cases end as null here.
                return AppSettings.Load();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not read Python task settings");
                return null;
            }
        }

        private static ushort[] TaskPorts()
        {
            var settings = LoadSettings();
            // 8051 is fixed for the analysis Python. The other ports come from settings, whose
            // getters already turn 0 into 8052, 8053 and 8054.
            if (settings == null)
                return new ushort[] { 8051, 8052, 8053, 8054 };

            return new ushort[]
            {
                8051,
                settings.LlmPort,
                settings.MaskDinoPort,
                settings.SamPort
            };
        }

        /// <summary>
        /// A success status from /api/v1/is_running within one second counts as running. Timeouts,
        /// refused connections and other errors count as not running.
        /// </summary>
        private static bool IsHttpRunning(ushort port)
        {
            if (port == 0)
                return false;

            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(1);
                    var response = client
                        .GetAsync(string.Format("http://127.0.0.1:{0}/api/v1/is_running", port))
                        .GetAwaiter()
                        .GetResult();
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        private static void SafeStop(string name, Action stop)
        {
            try
            {
                stop();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to stop {0}", name);
            }
        }

        private static void SafeStart(string name, Action start)
        {
            try
            {
                start();
            }
            catch (Exception ex)
            {
                // Start failures are logged as errors and do not keep the other tasks from
                // starting.
                Logger.Error(ex, "Failed to start {0}", name);
            }
        }
    }
}
