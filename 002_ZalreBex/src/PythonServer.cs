/*
 * Launches the Python analysis server on fixed port 8051 and keeps a static singleton that records
 * a launch was requested; no Process handle is retained. Initialize honours
 * BELTADOR_PYTHON_SKIP_AUTO_START, while StartForRestart does not. The constructor replaces an
 * existing listener on Windows or keeps it elsewhere, then starts the interpreter without waiting
 * for it. Exit therefore stops the server by executable path and by clearing port 8051, not
 * through a handle.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using NLog;
using ZalreBex.Helpers;


namespace ZalreBex
{
    public class PythonServer
    {
        private static PythonServer _instance = null;
        public static PythonServer Instance { get { return _instance; } }
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Initialize()
        {
            var stopwatch = Stopwatch.StartNew();
            if (IsAutoStartDisabled())
            {
                Logger.Info("Python auto-start skipped (BELTADOR_PYTHON_SKIP_AUTO_START) after {0}ms", stopwatch.ElapsedMilliseconds);
                return;
            }

            // The constructor returns once the process is launched, not once the server answers.
            _instance = new PythonServer();

            Logger.Info("Python initialize returned after {0}ms", stopwatch.ElapsedMilliseconds);
        }

        public static void StartForRestart()
        {
            // Always constructs a new instance, so the port check and the launch run again even
            // when the skip variable is set.
            _instance = new PythonServer();
        }

        public static bool IsAutoStartDisabled()
        {
            return string.Equals(Environment.GetEnvironmentVariable("BELTADOR_PYTHON_SKIP_AUTO_START"), "True", StringComparison.OrdinalIgnoreCase);
        }

        public PythonServer()
        {
            var appsettings = AppSettings.Load("appsettings.json");
            string pythonPath = appsettings.PythonPath;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (!System.IO.File.Exists(pythonPath))
                {
                    // Only Windows checks the configured path. Other platforms ignore PythonPath
                    // and run python3.7 from PATH.
                    throw new Exception("Python.exe not found:\n" + pythonPath);
                }
            }

            // A listening socket without an HTTP answer also counts. On non-Windows the
            // constructor returns here and the existing server stays in place.
            if (IsFlaskServerReachable() || PythonProcessHelper.IsPortListening(8051))
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Logger.Info("Flask already reachable on port 8051");
                    return;
                }

                Logger.Info("Replacing Flask already listening on port 8051");
                PythonProcessHelper.ClearPort(8051);
            }

			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				// Only writes the current directory to the console; it has no effect on the
				// launch.
				using (var pwdProcess = new Process())
				{
					var pwdStartInfo = new ProcessStartInfo
					{
						FileName = "pwd",
						RedirectStandardOutput = true
					};
					pwdProcess.StartInfo = pwdStartInfo;
					pwdProcess.Start();
					pwdProcess.WaitForExit();

					string output = pwdProcess.StandardOutput.ReadToEnd();
					Console.WriteLine(output);
				}
			}

            // Disposing the Process at the end of this block releases the handle but leaves the
            // child running.
            using (var process = new Process())
            {
                var info = new ProcessStartInfo();
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    info.FileName = pythonPath;
                    info.WorkingDirectory = System.IO.Path.Combine("modules", "beltador");
                    // Started through the shell with a hidden window and no redirected output, so
                    // its logs do not reach NLog.
                    info.UseShellExecute = true;
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                }
                else
                {
                    info.FileName = "python3.7";
                    info.WorkingDirectory = "/app/BELTADOR-KIT/modules/beltador/";
                }
                    info.Arguments = "main.py \"server\"";

                var debug = Environment.GetEnvironmentVariable("BELTADOR_PYTHON_DEBUG");
                // Exact, case-sensitive match, so true keeps the normal server argument.
                bool isDebug = debug == "True";
                if (isDebug)
                {
                    info.Arguments = "main.py \"server_debug\"";
                }
                process.StartInfo = info;
                process.Start();
                Logger.Info("Started Flask process ({0})", info.Arguments);
            }



        }

        public static void Exit()
        {
            try
            {
                var appsettings = AppSettings.Load("appsettings.json");
                // Kills by the configured executable path only when one is set; port 8051 is
                // cleared in either case.
                if (appsettings != null && !string.IsNullOrWhiteSpace(appsettings.PythonPath))
                {
                    PythonProcessHelper.KillByExecutable(appsettings.PythonPath);
                }

                PythonProcessHelper.ClearPort(8051);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to stop the analysis Python process");
            }
        }

        private static bool IsFlaskServerReachable()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(2);
                    var response = client.GetAsync("http://127.0.0.1:8051/api/v1/is_running").GetAwaiter().GetResult();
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
