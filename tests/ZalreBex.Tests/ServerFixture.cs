/*
 * Stands up the server for integration tests and gives tests ways to call it. The constructor
 * builds a temporary folder laid out like a published install and makes it the current directory.
 * It then starts the server on a real loopback port, initializes the database and points the
 * interpreter settings at the laid-out Python. Last, it starts the analysis server process. The
 * other methods depend on that state: tokens, clients, SignalR listeners, seeded projects and
 * direct controller calls all use the started Factory and its services. Dispose stops the
 * processes and then the server, and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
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
        public Uri BaseAddress { get; }
        /// <summary>The repository; ./run.sh layout has laid out run/ and /app/BELTADOR-KIT.</summary>
        public static string Top { get; } = FindTop();
        /// <summary>
        /// Started as the last step of the constructor and killed first in Dispose.
        /// </summary>
        private System.Diagnostics.Process _analysisServer;

        public ServerFixture()
        {
            // The "N" format gives 32 hex digits with no dashes, so every fixture gets its own
            // folder and test runs never share files.
            Root = Path.Combine(Path.GetTempPath(), "zalrebex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            foreach (var name in new[] { "appsettings-default.json", "nlog.config", "ReleaseNotes.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Root, name));
            Directory.CreateDirectory(Path.Combine(Root, "Documents", "Workflows"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Documents", "Workflows", "Placeholder.pdf"), Path.Combine(Root, "Documents", "Workflows", "Placeholder.pdf"));
            // The module types and the modules the server runs from AppPath, as ./run.sh lays them out.
            CopyTree(Path.Combine(Top, "stubs", "module-types"), Root);
            // Each folder under stubs that holds a main.py is copied whole to modules/<that
            // folder's name>, so stubs/x/main.py lands at Root/modules/x/main.py.
            foreach (var module in Directory.GetFiles(Path.Combine(Top, "stubs"), "main.py", SearchOption.AllDirectories))
                CopyTree(Path.GetDirectoryName(module), Path.Combine(Root, "modules", Path.GetFileName(Path.GetDirectoryName(module))));
            // This must happen before the factory is built, because the server resolves its
            // settings, database and logs against the current directory.
            Directory.SetCurrentDirectory(Root);
            // WebApplicationFactory reads a variable of this form as the content root, so it uses
            // Root instead of searching for the project folder.
            Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_BELTADOR-KIT", Root);
            Factory = new WebApplicationFactory<Program>();
            // A real server on 127.0.0.1, so the helpers' webhooks reach it.
            Factory.UseKestrel(options => options.Listen(System.Net.IPAddress.Loopback, 0));
            Factory.StartServer();
            BaseAddress = Factory.CreateClient().BaseAddress;
            using var scope = Factory.Services.CreateScope();
            // This runs the same initialization as the database tests, including the seeding of
            // users into an empty table, before any test logs in.
            DatabaseContext.Initialize(scope.ServiceProvider.GetRequiredService<DatabaseContext>());

            // The helpers run from the laid-out interpreter, which the settings name as a licensed
            // install on this layout would.
            var python = Path.Combine(Top, "run", "python", "bin", "python3.7");
            // Only appsettings-default.json is copied in, and this file is read only after the
            // server has started.
            var settings = JObject.Parse(File.ReadAllText("appsettings.json"));
            // All four interpreter settings point at the same python3.7.
            foreach (var key in new[] { "PythonPath", "LlmPythonPath", "MaskDinoPythonPath", "SamPythonPath" })
                settings["AppSettings"][key] = python;
            File.WriteAllText("appsettings.json", settings.ToString());

            // The helpers the server starts read this settings file and run python3.7 from PATH.
            Environment.SetEnvironmentVariable("BELTADOR_APPSETTINGS", Path.Combine(Root, "appsettings.json"));
            // The colon separator is the Unix PATH form, and prepending makes the laid-out
            // python3.7 win over any other on the machine.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Top, "run", "python", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // This call comes last because the child process inherits PATH and
            // BELTADOR_APPSETTINGS, so both must already be set.
            _analysisServer = StartAnalysisServer();
        }

        /// <summary>TempPath/projects/&lt;id&gt;, the folder a project's files live in.</summary>
        public static string ProjectFolder(Guid id) => Path.Combine(ZalreBex.Helpers.AppSettings.Load().TempPath, "projects", id.ToString());

        /// <summary>Whether the analysis server answers on 127.0.0.1:8051.</summary>
        public static bool AnalysisServerAnswers()
        {
            using var http = new HttpClient();
            // Blocking on Result wraps a refused connection in an AggregateException, which counts
            // as not answering. A non-success status also returns false.
            try { return http.GetAsync("http://127.0.0.1:8051/api/v1/is_running").Result.IsSuccessStatusCode; }
            catch (AggregateException) { return false; }
        }

        /// <summary>Polls a condition a bounded number of times.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart, about ten seconds, then one last check whose result
            // is returned.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                if (condition())
                    return true;
                System.Threading.Thread.Sleep(100);
            }
            return condition();
        }

        private static void CopyTree(string from, string to)
        {
            // Files are overwritten and folders are created as needed, so copying several trees
            // into the same target merges them.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        private static string FindTop()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder to the first folder that contains run.sh.
            while (!File.Exists(Path.Combine(dir.FullName, "run.sh")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Starts the analysis server stand-in as the server does and waits until it answers.</summary>
        private static System.Diagnostics.Process StartAnalysisServer()
        {
            // python3.7 is resolved through the PATH that the constructor set, so this must be
            // called after that step. main.py resolves against the working directory.
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3.7", "main.py server") { WorkingDirectory = Path.Combine(Top, "stubs", "beltador") });
            // If the process never answers within the polling window, the fixture fails to
            // construct and no test in the collection runs.
            return Eventually(AnalysisServerAnswers) ? process : throw new InvalidOperationException("The analysis server stand-in did not start");
        }

        /// <summary>A client without a token.</summary>
        public HttpClient Anonymous() => Factory.CreateClient();

        /// <summary>
        /// Calls an action of a controller as a request from another machine (remote address and
        /// host), which a test on 127.0.0.1 cannot send.
        /// </summary>
        public object CallFromAnotherMachine<TController>(Func<TController, object> action) where TController : Microsoft.AspNetCore.Mvc.ControllerBase
        {
            using var scope = Factory.Services.CreateScope();
            // The controller comes straight from dependency injection, so routing, middleware,
            // filters and authorization never run. The action sees only the context set here.
            var controller = ActivatorUtilities.CreateInstance<TController>(scope.ServiceProvider);
            var context = new Microsoft.AspNetCore.Http.DefaultHttpContext { RequestServices = scope.ServiceProvider };
            // Both the remote address and the host differ from the loopback ones, so code that
            // checks for a local caller treats this request as remote.
            context.Connection.RemoteIpAddress = System.Net.IPAddress.Parse("192.0.2.7");
            context.Connection.LocalIpAddress = System.Net.IPAddress.Parse("192.0.2.1");
            context.Request.Host = new Microsoft.AspNetCore.Http.HostString("beltador.example");
            controller.ControllerContext = new Microsoft.AspNetCore.Mvc.ControllerContext { HttpContext = context };
            // The scope is disposed when this returns, so the action's result must not rely on
            // scoped services afterwards.
            return action(controller);
        }

        /// <summary>Messages a SignalR group receives, on a connection that carries the admin's token.</summary>
        public (HubConnection Hub, System.Collections.Concurrent.BlockingCollection<(string Kind, string Body)> Messages) Listen(string method, string group, params string[] kinds) => ListenAs(Admin, method, group, kinds);

        public (HubConnection Hub, System.Collections.Concurrent.BlockingCollection<(string Kind, string Body)> Messages) ListenAs(string email, string method, string group, params string[] kinds)
        {
            var messages = new System.Collections.Concurrent.BlockingCollection<(string, string)>();
            var token = Token(email);
            // The token is fetched once, and every connection attempt hands that same token to the
            // hub.
            var hub = new HubConnectionBuilder().WithUrl(BaseAddress + "jobProgressHub", options => options.AccessTokenProvider = () => System.Threading.Tasks.Task.FromResult(token)).Build();
            foreach (var kind in kinds)
                hub.On<System.Text.Json.JsonElement>(kind, e => messages.Add((kind, e.GetRawText())));
            hub.StartAsync().Wait();
            // The hub method is invoked with the group name, so the connection joins the group
            // before this returns.
            hub.InvokeAsync(method, group).Wait();
            return (hub, messages);
        }

        /// <summary>The next message of a kind, skipping others.</summary>
        public static JToken Next(System.Collections.Concurrent.BlockingCollection<(string Kind, string Body)> messages, string kind)
        {
            // Each wait lasts up to 30 seconds. Messages of other kinds are taken and dropped, and
            // the method throws once 30 seconds pass with no message at all.
            while (messages.TryTake(out var message, TimeSpan.FromSeconds(30)))
                if (message.Kind == kind)
                    return JToken.Parse(message.Body);
            throw new TimeoutException("No " + kind + " message");
        }

        /// <summary>The token that UserService issues, as a licensed login would hand out.</summary>
        public string Token(string email = Admin, string password = null)
        {
            using var scope = Factory.Services.CreateScope();
            // With no password given, the part of the email before the @ is used.
            return scope.ServiceProvider.GetRequiredService<IUserService>().Authenticate(email, password ?? email.Split('@')[0]).Token;
        }

        /// <summary>A client carrying that token.</summary>
        public HttpClient Client(string email = Admin, string password = null)
        {
            var client = Factory.CreateClient();
            // Every request from this client carries the token as a Bearer Authorization header.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(email, password));
            return client;
        }

        public T Service<T>(Func<IServiceProvider, T> use)
        {
            // The scope is disposed after use returns, so use should not hand back scoped objects
            // for later use.
            using var scope = Factory.Services.CreateScope();
            return use(scope.ServiceProvider);
        }

        /// <summary>
        /// A project of the stand-in module type CellCount as a licensed install holds it: its
        /// rows, its image, project.json and Annotations/&lt;fileId&gt;.json (three Nuclei and one
        /// Vessel square).
        /// </summary>
        public (Guid ProjectId, Guid FileId) SeedProject(string name = "Seeded", string state = "ready", string owner = Admin)
        {
            var settings = ZalreBex.Helpers.AppSettings.Load();
            var projectId = Guid.NewGuid();
            var image = new ZalreBex.Database.Models.ImageFile { Id = Guid.NewGuid(), FileName = "slide.tif", Scene = 0 };
            // A 6 by 4 TIFF is written under StoragePath/seed/<image id>.tif, and the project row
            // points to it.
            image.SourcePath = Path.Combine(settings.StoragePath, "seed", image.Id + ".tif");
            Directory.CreateDirectory(Path.GetDirectoryName(image.SourcePath));
            File.WriteAllBytes(image.SourcePath, ImageTests.Tiff(6, 4));
            using (var scope = Factory.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
                // Single throws unless exactly one user has this email, so the owner must be a
                // seeded user.
                var user = db.Users.Single(u => u.Email == owner);
                db.Projects.Add(new ZalreBex.Database.Models.Project
                {
                    Id = projectId, Name = name, Type = "CellCount", State = state, Owner = user,
                    ReadableId = db.Projects.Count(p => p.Owner.Id == user.Id) + 1,
                    CreationDateTime = DateTime.Now, ChangeDateTime = DateTime.Now,
                    ProjectFiles = new List<ZalreBex.Database.Models.ProjectFile> { new ZalreBex.Database.Models.ProjectFile { Id = Guid.NewGuid(), File = image } }
                });
                db.SaveChanges();
            }

            var folder = Path.Combine(settings.TempPath, "projects", projectId.ToString());
            Directory.CreateDirectory(Path.Combine(folder, "Annotations"));
            // Nuclei and Vessels are children of the Base ROI structure. Their Ids 1 and 2 match
            // the annotation Ids written below.
            var structures = JArray.Parse(@"[{""Id"":0,""Label"":""Base ROI""},{""Id"":1,""Label"":""Nuclei"",""ParentId"":0},{""Id"":2,""Label"":""Vessels"",""ParentId"":0}]");
            File.WriteAllText(Path.Combine(folder, "project.json"), new JObject
            {
                ["Id"] = projectId, ["Name"] = name, ["Type"] = "CellCount", ["Job"] = "CellCount", ["Structures"] = structures,
                ["Files"] = new JArray(new JObject { ["Id"] = image.Id, ["FileName"] = image.FileName, ["SourcePath"] = image.SourcePath, ["Annotations"] = new JArray() })
            }.ToString());
            // Each [x, y, size] triple becomes a polygon with one closed five-point ring. For
            // example, [0, 0, 2] gives (0,0), (2,0), (2,2), (0,2), (0,0).
            JToken Squares(params int[][] squares) => JToken.FromObject(squares.Select(q => new[] { new[] {
                new[] { q[0], q[1] }, new[] { q[0] + q[2], q[1] }, new[] { q[0] + q[2], q[1] + q[2] }, new[] { q[0], q[1] + q[2] }, new[] { q[0], q[1] } } }));
            // Nuclei gets three squares in one MultiPolygon: two near the origin and one at
            // (10,10). Vessels gets a single square that overlaps the first.
            File.WriteAllText(Path.Combine(folder, "Annotations", image.Id + ".json"), new JArray(
                new JObject { ["Id"] = 1, ["GeoJSON"] = new JObject { ["type"] = "MultiPolygon", ["coordinates"] = Squares(new[] { 0, 0, 2 }, new[] { 3, 1, 1 }, new[] { 10, 10, 1 }) } },
                new JObject { ["Id"] = 2, ["GeoJSON"] = new JObject { ["type"] = "MultiPolygon", ["coordinates"] = Squares(new[] { 1, 1, 2 }) } }).ToString());
            return (projectId, image.Id);
        }

        public static StringContent Json(object body) => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        public static JToken Read(HttpResponseMessage response) => JToken.Parse(response.Content.ReadAsStringAsync().Result);

        public void Dispose()
        {
            // Processes are stopped before the server is disposed, and the folder is deleted last.
            _analysisServer?.Kill();
            ZalreBex.Helpers.PythonTasks.StopAll();
            Factory.Dispose();
            // An IOException while deleting is ignored so that a locked leftover file cannot fail
            // teardown.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Every test class marked with this collection shares the single ServerFixture instance, and
    /// those classes do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
