/*
 * Runs a tray application that supervises a local web server and several Python API servers
 * configured in web/appsettings.json. Constructing ProcessIcon kills leftover server and Python
 * processes and makes sure the settings file exists. It then starts the web server executable
 * hidden, passing its listen URL through ASPNETCORE_URLS, and opens a browser on it after a pause.
 * Display then wires up the tray icon and its menu. The static helpers reread the settings file on
 * every call, turn the configured interpreter paths into absolute paths, and find Python servers
 * either by interpreter path or by netstat rows listening on the API ports. Dispose stops the
 * Python servers and the web server and removes the icon.
 */
using AllaLix.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace AllaLix
{
    /// <summary>
    /// Maps the AppSettings object of the JSON file. The constructor's port defaults stay in place
    /// for any port missing from the file, because Json.NET only overwrites properties present in
    /// the JSON.
    /// </summary>
    public class AppSettings
    {
        public ushort IISPort { get; set; }
        public bool Localhost { get; set; }
        public string PythonPath { get; set; }
        public string LlmPythonPath { get; set; }
        public string MaskDinoPythonPath { get; set; }
        public ushort LlmPort { get; set; }
        public ushort MaskDinoPort { get; set; }
        public string SamPythonPath { get; set; }
        public ushort SamPort { get; set; }

        public AppSettings()
        {
            IISPort = 8184;
            LlmPort = 8052;
            MaskDinoPort = 8053;
            SamPort = 8054;
        }
    }

    /// <summary>
    /// Root shape of appsettings.json. Only the AppSettings section is mapped; other sections in
    /// the file are ignored on deserialization.
    /// </summary>
    public class ConfigSchema
    {
        public AppSettings AppSettings { get; set; }
    }

    /// <summary>
    /// Owns the tray icon and the started web server process, and must be disposed for both to be
    /// cleaned up.
    /// </summary>
    class ProcessIcon : IDisposable
    {
        /// <summary>
        /// The NotifyIcon object.
        /// </summary>
        NotifyIcon ni;

        /// <summary>
        /// The web server process.
        /// </summary>
        private Process ServerProcess;

        /// <summary>
        /// Check to see if the current user has Admin Rights.
        /// </summary>
        /// <returns></returns>
        public static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Look for and close any existing Servers.
        /// </summary>
        public static void CloseExistingServers()
        {
            // Kills every other instance of this tray program, matched by process name, so only
            // one supervisor runs; the Id check keeps the current process alive.
            foreach (Process p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
            {
                if (p.Id != Process.GetCurrentProcess().Id)
                {
                    p.Kill();
                }
            }

            // Also kills processes with the web server executable's name, so the new server
            // started below can bind the configured port.
            foreach (Process p in Process.GetProcessesByName("BELTADOR-KIT"))
            {
                p.Kill();
            }

            CloseFlaskServer();
        }

        public static void CloseFlaskServer()
        {
            try
            {
                // Each getter rereads the settings file. If one throws, the remaining interpreter
                // paths are skipped, but the port sweep below still runs in its own try block.
                KillPythonProcesses(GetPythonPath());
                KillPythonProcesses(GetLlmPythonPath());
                KillPythonProcesses(GetMaskDinoPythonPath());
                KillPythonProcesses(GetSamPythonPath());
            }
            catch
            {
            }

            try
            {
                // Catches Python servers started from other interpreters, as long as they listen
                // on one of the API ports.
                KillListeningPorts(GetPythonPorts());
            }
            catch
            {
            }
        }

        private static void KillPythonProcesses(string absPythonPath)
        {
            // Unset or nonexistent paths return early, so a blank setting never matches and kills
            // nothing.
            if (string.IsNullOrWhiteSpace(absPythonPath) || !File.Exists(absPythonPath))
                return;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // The name filter avoids reading MainModule for every process. Reading it for
                    // processes that can't be inspected throws, and the catch skips those.
                    if (!p.ProcessName.Contains("python")) continue;
                    string processModuleName = p.MainModule.FileName;
                    // Only interpreters whose executable path equals the configured one, ignoring
                    // case, are killed.
                    if (string.Equals(processModuleName, absPythonPath, StringComparison.OrdinalIgnoreCase))
                        p.Kill();
                }
                catch
                {
                }
            }
        }

        public ProcessIcon()
        {
            //Instantiate the NotifyIcon object.
            ni = new NotifyIcon();

            //Stop existing servers.
            CloseExistingServers();

            // The default file is copied on first run, so later reads and edits all target
            // web/appsettings.json.
            if (!File.Exists("web/appsettings.json"))
            {
                File.Copy("web/appsettings-default.json", "web/appsettings.json");
            }
            //Get IIS Port
            ConfigSchema aSettings = JsonConvert.DeserializeObject<ConfigSchema>(File.ReadAllText("web/appsettings.json"));

            // A missing interpreter only shows a warning; startup continues and the web server is
            // launched anyway.
            string pyPath = GetPythonPath();
            if (!File.Exists(pyPath))
            {
                MessageBox.Show("Python.exe not found:\n" + pyPath);
            }

            ServerProcess = new Process();

            ushort iisPort = aSettings.AppSettings.IISPort;

            // With Localhost true the server binds to loopback only; otherwise the * host listens
            // on all interfaces. The variable is set in this process's environment, which the
            // child inherits because UseShellExecute is false.
            if (aSettings.AppSettings.Localhost)
            {
                Environment.SetEnvironmentVariable("ASPNETCORE_URLS", string.Format("http://localhost:{0}", iisPort));
            }
            else
            {
                Environment.SetEnvironmentVariable("ASPNETCORE_URLS", string.Format("http://*:{0}", iisPort));
            }

            // RedirectStandardInput lets Dispose write a quit line to the server. The working
            // directory is web, so the server resolves its own relative files there.
            ServerProcess.StartInfo = new ProcessStartInfo(Path.Combine("web", "BELTADOR-KIT.exe"))
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                ErrorDialog = false,
                LoadUserProfile = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.Combine(Directory.GetCurrentDirectory(), "web"),
            };
            ServerProcess.Start();

            // The five-second wait gives the server time to start listening before the browser
            // requests the page. The page is opened on localhost even when all interfaces are
            // bound.
            System.Threading.Thread.Sleep(5000);

            // launch the web app
            OpenWithShell(string.Format("http://localhost:{0}", iisPort));
        }

        /// <summary>
        /// Opens a URL or file with the desktop's handler. Mono's shell execute cannot do that on
        /// Linux, so there the handler xdg-open is run directly.
        /// </summary>
        internal static void OpenWithShell(string target)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", target);
            else
                Process.Start(target);
        }

        /// <summary>
        /// Call after construction. Left clicks open the site, and the attached menu handles the
        /// other actions.
        /// </summary>
        public void Display()
        {
            //Set the Icon.
            ni.MouseClick += new MouseEventHandler(ni_MouseClick);
            ni.Icon = Resources.SystemTrayApp;
            ni.Text = "BELTADOR-KIT";
            ni.Visible = true;

            //Attach context menu strip to the Notify tray icon
            ni.ContextMenuStrip = new ContextMenus().Create(ni);
        }

        /// <summary>
        /// PythonPath in appsettings.json is relative to <c>web/</c> (e.g. <c>../BELTADOR_PY/venv/.../python.exe</c>).
        /// </summary>
        private static string ResolvePythonExePath(string pathFromConfig)
        {
            // Null or blank settings return null, which the kill and running checks treat as
            // nothing to match.
            if (string.IsNullOrWhiteSpace(pathFromConfig))
                return null;

            string relative = pathFromConfig;
            // "../BELTADOR_PY/venv/python.exe" becomes "web/../BELTADOR_PY/venv/python.exe" and then
            // a full path under the current directory. Other relative paths resolve against the
            // current directory, not web.
            if (relative.StartsWith("..\\", StringComparison.Ordinal) || relative.StartsWith("../", StringComparison.Ordinal))
                relative = Path.Combine("web", relative);

            // Absolute paths pass through GetFullPath unchanged apart from normalization. For
            // example, with current directory C:\app, web\..\py\python.exe becomes
            // C:\app\py\python.exe.
            return Path.GetFullPath(relative);
        }

        /// <summary><c>PythonPath</c> in <c>web/appsettings.json</c> (general / app Python).</summary>
        public static string GetPythonPath()
        {
            ConfigSchema aSettings = ReadConfig();
            return ResolvePythonExePath(aSettings.AppSettings.PythonPath);
        }

        /// <summary><c>LlmPythonPath</c> in <c>web/appsettings.json</c>.</summary>
        public static string GetLlmPythonPath()
        {
            ConfigSchema aSettings = ReadConfig();
            return ResolvePythonExePath(aSettings.AppSettings.LlmPythonPath);
        }

        /// <summary><c>MaskDinoPythonPath</c> in <c>web/appsettings.json</c>.</summary>
        public static string GetMaskDinoPythonPath()
        {
            ConfigSchema aSettings = ReadConfig();
            return ResolvePythonExePath(aSettings.AppSettings.MaskDinoPythonPath);
        }

        /// <summary>
        /// Falls back to MaskDinoPythonPath when SamPythonPath is blank, so both APIs can share one
        /// interpreter; the kill and running checks then test the same path twice.
        /// </summary>
        public static string GetSamPythonPath()
        {
            ConfigSchema aSettings = ReadConfig();
            string raw = aSettings.AppSettings.SamPythonPath;
            if (string.IsNullOrWhiteSpace(raw))
                raw = aSettings.AppSettings.MaskDinoPythonPath;
            return ResolvePythonExePath(raw);
        }

        /// <summary>
        /// TCP port the ASP.NET app listens on (same as <c>IISPort</c> in appsettings.json).
        /// </summary>
        public static ushort GetIisPort()
        {
            try
            {
                ConfigSchema aSettings = ReadConfig();
                // A zero port in the file, or any failure reading or parsing it, yields 8184, the
                // same default the AppSettings constructor uses.
                return aSettings.AppSettings.IISPort == 0
                    ? (ushort)8184
                    : aSettings.AppSettings.IISPort;
            }
            catch
            {
                return 8184;
            }
        }

        /// <summary>
        /// Reads relative to the current directory, so every getter assumes it is the folder that
        /// holds web. A missing or malformed file throws to the caller.
        /// </summary>
        private static ConfigSchema ReadConfig()
        {
            return JsonConvert.DeserializeObject<ConfigSchema>(
                File.ReadAllText(Path.Combine("web", "appsettings.json")));
        }

        /// <summary>
        /// Python API ports from appsettings (Flask general 8051, LLM 8052, MaskDINO 8053, SAM 8054).
        /// </summary>
        private static ushort[] GetPythonPorts()
        {
            try
            {
                ConfigSchema aSettings = ReadConfig();
                // The first entry is fixed at 8051 and has no setting; the other three fall back
                // to their defaults when they are zero.
                return new ushort[]
                {
                    8051,
                    PortOrDefault(aSettings.AppSettings.LlmPort, 8052),
                    PortOrDefault(aSettings.AppSettings.MaskDinoPort, 8053),
                    PortOrDefault(aSettings.AppSettings.SamPort, 8054),
                };
            }
            catch
            {
                // If the settings can't be read, all four default ports are still swept.
                return new ushort[] { 8051, 8052, 8053, 8054 };
            }
        }

        private static ushort PortOrDefault(ushort port, ushort fallback)
        {
            return port == 0 ? fallback : port;
        }

        /// <summary>
        /// True if any configured Python Flask server is running (same executable path or listening on a Python API port).
        /// </summary>
        public static bool AnyPythonTaskRunning()
        {
            try
            {
                // Checks by interpreter path first and only runs netstat when no path matches. Any
                // exception reports false, so a failure reads as not running.
                if (IsPythonExecutableRunning(GetPythonPath()) ||
                    IsPythonExecutableRunning(GetLlmPythonPath()) ||
                    IsPythonExecutableRunning(GetMaskDinoPythonPath()) ||
                    IsPythonExecutableRunning(GetSamPythonPath()))
                    return true;

                return FindListeningPids(GetPythonPorts()).Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPythonExecutableRunning(string absPythonPath)
        {
            if (string.IsNullOrWhiteSpace(absPythonPath) || !File.Exists(absPythonPath))
                return false;

            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // Skips this process itself before touching MainModule.
                    if (p.Id == Process.GetCurrentProcess().Id)
                        continue;
                    if (p.ProcessName.IndexOf("python", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    string processModuleName = p.MainModule.FileName;
                    // HasExited excludes a process that ended between enumeration and the check.
                    if (string.Equals(processModuleName, absPythonPath, StringComparison.OrdinalIgnoreCase)
                        && !p.HasExited)
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        private static List<int> FindListeningPids(ushort[] ports)
        {
            var pids = new List<int>();
            if (ports == null || ports.Length == 0)
                return pids;

            // Null or empty output, for example when netstat can't be started, yields an empty
            // list.
            string output = ReadNetstat();
            if (string.IsNullOrEmpty(output))
                return pids;

            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in lines)
            {
                string[] cols = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length < 4)
                    continue;
                if (!cols[0].Equals("TCP", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A listening socket has a wildcard remote endpoint. Established connections on
                // the port have a real remote address and are excluded.
                if (!IsListeningRemote(cols[2]))
                    continue;

                foreach (ushort port in ports)
                {
                    // A PID found for several ports, or on several rows, is added once, because
                    // duplicates and this process are filtered below.
                    if (!EndpointPortEquals(cols[1], port.ToString(CultureInfo.InvariantCulture)))
                        continue;

                    int pid;
                    if (!int.TryParse(cols[cols.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid))
                        continue;
                    if (pid <= 0 || pid == Process.GetCurrentProcess().Id || pids.Contains(pid))
                        continue;
                    pids.Add(pid);
                }
            }

            return pids;
        }

        private static void KillListeningPorts(ushort[] ports)
        {
            // Each listener is killed, with a wait of up to two seconds so the port is freed. A
            // process that already exited or can't be opened is skipped by the catch.
            foreach (int pid in FindListeningPids(ports))
            {
                try
                {
                    using (Process p = Process.GetProcessById(pid))
                    {
                        if (!p.HasExited)
                        {
                            p.Kill();
                            p.WaitForExit(2000);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Compares the text after the last colon, so IPv6 endpoints such as [::]:8052 match too.
        /// The exact string comparison means 8052 never matches 80520.
        /// </summary>
        private static bool EndpointPortEquals(string endpoint, string portText)
        {
            int colon = endpoint.LastIndexOf(':');
            // Returns false when there is no colon or the colon is the last character.
            if (colon < 0 || colon >= endpoint.Length - 1)
                return false;
            return string.Equals(endpoint.Substring(colon + 1), portText, StringComparison.Ordinal);
        }

        private static bool IsListeningRemote(string remote)
        {
            return remote == "0.0.0.0:0" || remote == "[::]:0" || remote == "*:*";
        }

        private static string ReadNetstat()
        {
            try
            {
                // All output is read before WaitForExit, so a full pipe can't stall netstat. The
                // wait is capped at five seconds, and any start failure returns null.
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo
                    {
                        FileName = "netstat",
                        Arguments = "-ano -p tcp",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                    };
                    p.Start();
                    string stdout = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    return stdout;
                }
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Python servers are stopped first. The web server then gets a q line on standard
            // input and is killed.
            CloseFlaskServer();
            try
            {
                if (ServerProcess != null && !ServerProcess.HasExited)
                {
                    // Disposing the writer closes the server's standard input after the q line.
                    using (StreamWriter stopper = ServerProcess.StandardInput)
                    {
                        if (stopper.BaseStream.CanWrite)
                        {
                            stopper.WriteLine("q");
                        }
                    }
                    ServerProcess.Kill();
                }
            }
            catch
            {
            }
            // Runs even if stopping the servers failed, so the icon is always removed from the
            // tray.
            ni.Dispose();
        }

        void ni_MouseClick(object sender, MouseEventArgs e)
        {
            // Rereads the settings on each click, so a port changed in the file is used without a
            // restart; an unreadable file throws from this handler.
            ConfigSchema aSettings = JsonConvert.DeserializeObject<ConfigSchema>(File.ReadAllText("web/appsettings.json"));
            string url = string.Format("http://localhost:{0}", aSettings.AppSettings.IISPort);
            if (e.Button == MouseButtons.Left)
            {
                // Left click to launch the web app
                try
                {
                    // A left click tries two named browsers in turn, then falls back to the
                    // desktop's default handler. Other buttons only bring up the context menu.
                    Process.Start("chrome", url);
                }
                catch
                {
                    try
                    {
                        Process.Start("firefox", url);
                    }
                    catch
                    {
                        OpenWithShell(url);
                    }
                }
            }
        }
    }
}
