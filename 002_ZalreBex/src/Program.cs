/*
 * Entry point. It configures NLog, builds the ASP.NET Core web host and initializes the database
 * through a scoped DatabaseContext. It then frees sidecar ports and launches the Python sidecars
 * before blocking in host.Run. PythonTasks.StopAll is hooked to both application stopping and
 * process exit, so it can run twice in one shutdown.
 */
using System;
using NLog;
using NLog.Web;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalreBex.Database;
using ZalreBex.Helpers;

namespace ZalreBex
{
    public class Program
    {
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
            var logger = NLogBuilder.ConfigureNLog("nlog.config").GetCurrentClassLogger();
            try
            {
                logger.Debug("init main");
                var host = CreateWebHostBuilder(args).Build();
                using (var scope = host.Services.CreateScope())
                {
                    var services = scope.ServiceProvider;
                    var db = services.GetRequiredService<DatabaseContext>();

                    // The scope is disposed right after initialization, so this context is not
                    // kept for the app's lifetime.
                    DatabaseContext.Initialize(db);
                }

                // Conflicting listeners are closed before any sidecar initializes, so their ports
                // are already free when startup probes them.
                MaskDinoServer.CloseConflictingListeners();
                SamServer.CloseConflictingListeners();
                // PythonServer.Initialize repeats this check. Its constructor throws on Windows
                // when the configured Python executable is missing, and that exception reaches the
                // catch below and stops the program.
                if (!PythonServer.IsAutoStartDisabled())
                {
                    PythonServer.Initialize();
                }
                LlmServer.Initialize();
                MaskDinoServer.Initialize();
                SamServer.Initialize();
                var lifetime = host.Services.GetRequiredService<IApplicationLifetime>();
                lifetime.ApplicationStopping.Register(PythonTasks.StopAll);

                host.Run();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Stopped program because of exception");
                throw;
            }
            finally
            {
                // Ensure to flush and stop internal timers/threads before application-exit (Avoid segmentation fault on Linux)
                NLog.LogManager.Shutdown();
            }


        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
        WebHost.CreateDefaultBuilder(args)
            .UseStartup<Startup>().
            ConfigureLogging(logging =>
            {
                // Default providers are removed and the minimum level is set to Trace, so NLog's
                // own configuration decides what is written.
                logging.ClearProviders();
                logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
            })
            .UseNLog();  // NLog: Setup NLog for Dependency injection

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            PythonTasks.StopAll();
        }


    }
}
