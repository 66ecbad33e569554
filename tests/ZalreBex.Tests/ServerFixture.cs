using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreBex.Database;
using ZalreBex.Services;

namespace ZalreBex.Tests
{
    /// <summary>
    /// The server through its own Startup, in a fresh folder laid out as the published server
    /// (the code reads its settings, database and logs from the current directory).
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Admin = "admin@imaging-lab.example";
        public const string StandardUser = "user@imaging-lab.example";
        public string Root { get; }
        public WebApplicationFactory<Program> Factory { get; }
        /// <summary>The repository; ./run.sh layout has laid out run/ and /app/BELTADOR-KIT.</summary>
        public static string Top { get; } = FindTop();
        private System.Diagnostics.Process _analysisServer;

        public ServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "zalrebex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            foreach (var name in new[] { "appsettings-default.json", "nlog.config", "ReleaseNotes.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Root, name));
            Directory.CreateDirectory(Path.Combine(Root, "Documents", "Workflows"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Documents", "Workflows", "Placeholder.pdf"), Path.Combine(Root, "Documents", "Workflows", "Placeholder.pdf"));
            Directory.SetCurrentDirectory(Root);
            Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_BELTADOR-KIT", Root);
            Factory = new WebApplicationFactory<Program>();
            using var scope = Factory.Services.CreateScope();
            DatabaseContext.Initialize(scope.ServiceProvider.GetRequiredService<DatabaseContext>());

            // The helpers run from the laid-out interpreter, which the settings name as a licensed
            // install on this layout would.
            var python = Path.Combine(Top, "run", "python", "bin", "python3.7");
            var settings = JObject.Parse(File.ReadAllText("appsettings.json"));
            foreach (var key in new[] { "PythonPath", "LlmPythonPath", "MaskDinoPythonPath", "SamPythonPath" })
                settings["AppSettings"][key] = python;
            File.WriteAllText("appsettings.json", settings.ToString());

            // The helpers the server starts read this settings file and run python3.7 from PATH.
            Environment.SetEnvironmentVariable("BELTADOR_APPSETTINGS", Path.Combine(Root, "appsettings.json"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Top, "run", "python", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            _analysisServer = StartHelper("beltador", "http://127.0.0.1:8051/api/v1/is_running");
        }

        private static string FindTop()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "run.sh")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Starts a stand-in module as the server does and waits until it answers.</summary>
        public static System.Diagnostics.Process StartHelper(string module, string readyUrl, string portVariable = null, int port = 0)
        {
            var info = new System.Diagnostics.ProcessStartInfo("python3.7", "main.py server") { WorkingDirectory = Path.Combine(Top, "stubs", module) };
            if (portVariable != null)
                info.Environment[portVariable] = port.ToString();
            var process = System.Diagnostics.Process.Start(info);
            using var http = new HttpClient();
            for (var attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    if (http.GetAsync(readyUrl).Result.IsSuccessStatusCode)
                        return process;
                }
                catch (AggregateException)
                {
                }
                System.Threading.Thread.Sleep(100);
            }
            throw new InvalidOperationException(module + " stand-in did not start");
        }

        /// <summary>A client carrying the token that UserService issues, as a licensed login would hand out.</summary>
        public HttpClient Client(string email = Admin, string password = null)
        {
            var client = Factory.CreateClient();
            using var scope = Factory.Services.CreateScope();
            var user = scope.ServiceProvider.GetRequiredService<IUserService>().Authenticate(email, password ?? email.Split('@')[0]);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", user.Token);
            return client;
        }

        public T Service<T>(Func<IServiceProvider, T> use)
        {
            using var scope = Factory.Services.CreateScope();
            return use(scope.ServiceProvider);
        }

        public static StringContent Json(object body) => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        public static JToken Read(HttpResponseMessage response) => JToken.Parse(response.Content.ReadAsStringAsync().Result);

        public void Dispose()
        {
            _analysisServer?.Kill();
            ZalreBex.Helpers.PythonTasks.StopAll();
            Factory.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
