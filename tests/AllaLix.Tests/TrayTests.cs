using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace AllaLix.Tests
{
    /// <summary>
    /// The tray's own code in the laid-out run folder (./run.sh layout), under Xvfb: it starts the
    /// published server from web/, and its menu items act on it.
    /// </summary>
    public class TrayTests
    {
        public static int Main()
        {
            var failed = 0;
            try
            {
                new TrayTests().TheTrayStartsTheServerAndItsMenuItemsWork();
            }
            catch (Exception e)
            {
                failed++;
                Console.WriteLine(e);
            }
            Console.WriteLine("tray: {0} passed, {1} failed", 1 - failed, failed);
            return failed;
        }

        private static void Check(bool condition, string what)
        {
            if (!condition)
                throw new Exception("Check failed: " + what);
        }

        private static readonly string Run = Path.GetFullPath(Environment.GetEnvironmentVariable("BELTADOR_RUN_DIR") ?? "run");
        private static readonly string BrowserLog = Path.Combine(Run, "browser", "browser.log");

        private static void Invoke(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        private static bool Answers(string url)
        {
            using (var http = new HttpClient())
            {
                try { return http.GetAsync(url).Result.IsSuccessStatusCode; }
                catch (AggregateException) { return false; }
            }
        }

        /// <summary>Runs the tray's message loop until the condition holds (the menu posts its results there).</summary>
        private static void Pump(Func<bool> condition)
        {
            for (var attempt = 0; attempt < 300 && !condition(); attempt++)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
        }

        private static bool HelpersRunning()
        {
            // A process that ends between the listing and the name query is no helper.
            return Process.GetProcesses().Any(p =>
            {
                try { return p.ProcessName.Contains("python3.7"); }
                catch (InvalidOperationException) { return false; }
            });
        }

        public void TheTrayStartsTheServerAndItsMenuItemsWork()
        {
            Directory.SetCurrentDirectory(Run);
            File.Delete(Path.Combine("web", "appsettings.json"));
            File.Delete(BrowserLog);
            var icon = new ProcessIcon();
            try
            {
                // Start: settings seeded, the server up on IISPort, the browser sent there.
                Check(File.Exists(Path.Combine("web", "appsettings.json")), "settings seeded");
                var port = ProcessIcon.GetIisPort();
                var alive = "http://127.0.0.1:" + port + "/api/About/is_alive";
                for (var attempt = 0; attempt < 100 && !Answers(alive); attempt++)
                    Thread.Sleep(100);
                Check(Answers(alive), "server answers");
                Pump(() => File.Exists(BrowserLog) && File.ReadAllText(BrowserLog).Contains("xdg-open http://localhost:" + port));
                Check(File.ReadAllText(BrowserLog).Contains("xdg-open http://localhost:" + port), "browser opened");
                icon.Display();

                var menu = new ContextMenus();
                var strip = menu.Create(new NotifyIcon());
                var toggle = (ToolStripMenuItem)strip.Items[2];
                for (var attempt = 0; attempt < 100 && !HelpersRunning(); attempt++)
                    Thread.Sleep(100);

                // Start/Stop Server: the label follows what PythonTasks did.
                toggle.PerformClick();
                Pump(() => toggle.Enabled);
                Check(toggle.Text == "Start Server" && !HelpersRunning(), "stopped: " + toggle.Text);
                toggle.PerformClick();
                Pump(() => toggle.Enabled);
                Check(toggle.Text == "Stop Server" && HelpersRunning(), "started: " + toggle.Text);

                // About, Open AppSettings and a left click reach the browser stand-in.
                strip.Items[0].PerformClick();
                strip.Items[1].PerformClick();
                Invoke(icon, "ni_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                var log = "";
                for (var attempt = 0; attempt < 100 && log.Split('\n').Length < 5; attempt++)
                {
                    Thread.Sleep(100);
                    log = File.ReadAllText(BrowserLog);
                }
                Check(log.Contains("xdg-open http://vendor.example/"), "About");
                Check(log.Contains("xdg-open web/appsettings.json file"), "Open AppSettings");
                Check(log.Contains("chrome http://localhost:" + port), "left click");

                // A server that is asked to stop stops its helpers itself.
                var server = (Process)typeof(ProcessIcon).GetField("ServerProcess", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icon);
                Process.Start("kill", "-TERM " + server.Id).WaitForExit();
                Check(server.WaitForExit(30000), "server stopped");
                Check(!HelpersRunning(), "helpers stopped with the server");
            }
            finally
            {
                icon.Dispose();
            }

            // Exit: Dispose stops the helpers and the server of a running tray.
            var again = new ProcessIcon();
            var aliveAgain = "http://127.0.0.1:" + ProcessIcon.GetIisPort() + "/api/About/is_alive";
            Pump(() => Answers(aliveAgain) && HelpersRunning());
            again.Dispose();
            Pump(() => !HelpersRunning() && !Answers(aliveAgain));
            Check(!HelpersRunning() && !Answers(aliveAgain), "Exit stops everything");
        }
    }
}
