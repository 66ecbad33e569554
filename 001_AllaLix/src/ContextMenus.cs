/*
 * Builds the tray context menu and handles its items. The Start/Stop entry is relabeled from the
 * current Python process state each time the menu opens. Clicking it posts to the local web
 * server's toggle endpoint on a thread-pool thread. Results and errors return to the UI thread
 * through the synchronization context captured at click time, and the entry stays disabled until
 * the request finishes. PythonToggleResponse maps the server's JSON reply.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using AllaLix.Properties;
using Newtonsoft.Json;

namespace AllaLix
{
    class ContextMenus
    {
        /// <summary>
        /// Create sets both fields, and event handlers read them later, including callbacks posted
        /// from the background request.
        /// </summary>
        private NotifyIcon trayIcon;
        private ToolStripMenuItem pythonMenuItem;

        public ContextMenuStrip Create(NotifyIcon icon)
        {
            trayIcon = icon;
            // Add the default menu options.
            var menu = new ContextMenuStrip();

            // About
            var aboutItem = new ToolStripMenuItem();
            aboutItem.Text = "About";
            aboutItem.Click += new EventHandler(About_Click);
            aboutItem.Image = Resources.About;
            menu.Items.Add(aboutItem);

            // Open AppSettings
            var appSetting = new ToolStripMenuItem();
            appSetting.Text = "Open AppSettings";
            appSetting.Click += new EventHandler(AppSettings_Click);
            appSetting.Image = Resources.Explorer;
            menu.Items.Add(appSetting);

            pythonMenuItem = new ToolStripMenuItem();
            pythonMenuItem.Text = "Start Server";
            pythonMenuItem.Click += new EventHandler(TogglePython_Click);
            menu.Items.Add(pythonMenuItem);
            // The label is refreshed on every opening, since servers can start or stop outside
            // this menu.
            menu.Opening += new CancelEventHandler(Menu_Opening);

            // Separator.
            var separatorItem = new ToolStripSeparator();
            menu.Items.Add(separatorItem);

            // Exit.
            var exitItem = new ToolStripMenuItem();
            exitItem.Text = "Exit";
            exitItem.Click += new System.EventHandler(Exit_Click);
            exitItem.Image = Resources.Exit;
            menu.Items.Add(exitItem);

            return menu;
        }

        void AppSettings_Click(object sender, EventArgs e)
        {
            // The path is relative to the current directory and opens with the file's associated
            // desktop handler.
            ProcessIcon.OpenWithShell(Path.Combine("web", "appsettings.json"));
        }

        void About_Click(object sender, EventArgs e)
        {
            // open the product web site
            ProcessIcon.OpenWithShell("http://vendor.example/");
        }

        void Menu_Opening(object sender, CancelEventArgs e)
        {
            if (pythonMenuItem == null)
                return;
            // AnyPythonTaskRunning scans processes and may run netstat synchronously, so the menu
            // appears only after that check finishes.
            pythonMenuItem.Text = ProcessIcon.AnyPythonTaskRunning() ? "Stop Server" : "Start Server";
        }

        void TogglePython_Click(object sender, EventArgs e)
        {
            // Disabling the item blocks repeated clicks while a request is pending.
            var item = sender as ToolStripMenuItem;
            if (item != null)
                item.Enabled = false;

            // Captured here on the UI thread, because the thread-pool thread has no such context;
            // PostToUi needs it to touch controls.
            var ui = SynchronizationContext.Current;
            ushort port = ProcessIcon.GetIisPort();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // UseProxy is off so the loopback request goes straight to the local server.
                    using (var handler = new HttpClientHandler { UseProxy = false })
                    using (var client = new HttpClient(handler))
                    {
                        client.Timeout = TimeSpan.FromSeconds(30);
                        using (var content = new StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json"))
                        using (var resp = client.PostAsync(
                            string.Format("http://127.0.0.1:{0}/api/about/toggle_python_tasks", port),
                            content).Result)
                        {
                            // A non-success status throws here and is reported by the catch below.
                            resp.EnsureSuccessStatusCode();
                            string body = resp.Content.ReadAsStringAsync().Result;
                            var payload = JsonConvert.DeserializeObject<PythonToggleResponse>(body);
                            // A null reply counts as stopped.
                            bool started = payload != null && payload.Started;
                            PostToUi(ui, () =>
                            {
                                if (pythonMenuItem != null)
                                    pythonMenuItem.Text = started ? "Stop Server" : "Start Server";

                                if (trayIcon != null)
                                {
                                    trayIcon.ShowBalloonTip(
                                        3000,
                                        "BELTADOR-KIT",
                                        started ? "Server started." : "Server stopped.",
                                        ToolTipIcon.Info);
                                }
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Blocking on Result wraps failures in AggregateException, and the base
                    // exception carries the readable message.
                    Exception real = ex is AggregateException ? ex.GetBaseException() : ex;
                    string err = real.Message;
                    PostToUi(ui, () =>
                    {
                        MessageBox.Show(
                            "Could not start or stop the server.\n" + err,
                            "BELTADOR-KIT",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    });
                }
                finally
                {
                    // Runs after either branch, so the item is re-enabled on both success and
                    // failure.
                    PostToUi(ui, () =>
                    {
                        if (item != null)
                            item.Enabled = true;
                    });
                }
            });
        }

        private static void PostToUi(SynchronizationContext ui, Action action)
        {
            // Without a captured context, the action runs on the worker thread itself.
            if (ui != null)
                ui.Post(delegate { action(); }, null);
            else
                action();
        }

        /// <summary>
        /// Application.Exit ends Application.Run in Main, after which the using block there
        /// disposes ProcessIcon and stops the servers.
        /// </summary>
        void Exit_Click(object sender, EventArgs e)
        {
            // Quit without further ado.
            Application.Exit();
        }
    }

    internal class PythonToggleResponse
    {
        /// <summary>
        /// The JSON field pythonTasksLocked is read as Started; a missing field leaves it false.
        /// </summary>
        [JsonProperty("pythonTasksLocked")]
        public bool Started { get; set; }
    }
}
