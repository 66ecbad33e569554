/*
 * Exercises the server's About and settings endpoints over HTTP, using clients from the shared
 * ServerFixture, and checks the JSON answers through Read. Where settings are saved, it also
 * checks appsettings.json in the working directory. The tests write into that shared directory
 * (logs, temp, appsettings.json), so what one test saves is seen by the others, and the licensing
 * test allows for that.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreBex.Helpers;
using static ZalreBex.Tests.ServerFixture;

namespace ZalreBex.Tests
{
    /// <summary>
    /// The "server" collection gives every such class the same ServerFixture and keeps their tests
    /// from running in parallel, which the shared files and settings rely on.
    /// </summary>
    [Collection("server")]
    public class AboutAndSettingsTests
    {
        private readonly ServerFixture _server;

        public AboutAndSettingsTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void AboutAnswersVersionNotesDocumentsAndLogs()
        {
            var client = _server.Anonymous();
            Assert.Equal("I'm alive!", client.GetStringAsync("api/About/is_alive").Result);
            Assert.False(string.IsNullOrEmpty((string)Read(client.GetAsync("api/About/version").Result)["version"]));
            Assert.Equal("Docker", client.GetStringAsync("api/About/os").Result);

            // The log is written before the about call so that its listing already holds
            // today.log; the trailing newline matters because the raw logfile answer below is
            // compared byte for byte.
            Directory.CreateDirectory("logs");
            File.WriteAllText("logs/today.log", "first line\nsecond line\n");
            var about = Read(client.GetAsync("api/About/about").Result);
            Assert.Equal("1.0.0", (string)about["releaseNotes"][0]["version"]);
            Assert.Contains("Placeholder.pdf", about["workflowPdfs"].ToObject<string[]>());
            Assert.Contains("today.log", about["logFiles"].ToObject<string[]>());

            var pdf = client.GetAsync("api/About/pdf?name=Placeholder.pdf").Result;
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
            Assert.StartsWith("%PDF", pdf.Content.ReadAsStringAsync().Result);
            // The source parameter picks which log folder is read: "core" is accepted, an unknown
            // source gives 400, and a missing file under "python" gives 404.
            Assert.Contains("second line", (string)Read(client.GetAsync("api/About/logfile_text?source=core&name=today.log").Result)["text"]);
            Assert.Equal(HttpStatusCode.BadRequest, client.GetAsync("api/About/logfile_text?source=other&name=today.log").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("api/About/logfile_text?source=python&name=none.log").Result.StatusCode);
            // The analysis server logs the requests it answers where the server lists and serves the Python logs.
            var pythonLog = (string)about["pythonLogFiles"].First;
            Assert.Contains("GET /api/v1/is_running", (string)Read(client.GetAsync("api/About/logfile_text?source=python&name=" + pythonLog).Result)["text"]);
            // Unlike logfile_text, which wraps the content in a JSON text field, logfile returns
            // the file's bytes as the body.
            Assert.Equal("first line\nsecond line\n", client.GetStringAsync("api/About/logfile?name=today.log").Result);
        }

        [Fact]
        public void AboutShowsWhenTheServerWasBuilt()
        {
            // Run published, the server's own assembly is the entry assembly whose header GetLinkerTime reads.
            var host = System.Reflection.Assembly.GetEntryAssembly();
            var server = typeof(ZalreBex.Startup).Assembly;
            // The host assembly saved above is put back in finally, so later tests see the same
            // entry assembly as before.
            System.Reflection.Assembly.SetEntryAssembly(server);
            try
            {
                var built = DateTime.Parse((string)Read(_server.Anonymous().GetAsync("api/About/about").Result)["buildDateTime"]);
                // The build time passes if it lies between one day before and one minute after the
                // assembly file's last write time.
                Assert.InRange(built, File.GetLastWriteTime(server.Location).AddDays(-1), File.GetLastWriteTime(server.Location).AddMinutes(1));
            }
            finally
            {
                System.Reflection.Assembly.SetEntryAssembly(host);
            }
        }

        [Fact]
        public void LicensingInfoAndActivationShowTheRefusalAndTheNodeId()
        {
            var client = _server.Anonymous();
            var info = Read(client.GetAsync("api/About/licensingInfo").Result);
            // Either refusal message is accepted, because whether a key is stored depends on what
            // other tests in the collection, such as the settings test, have saved.
            Assert.Contains((string)info["message"], new[] { "No license key is set.", "The license key could not be verified." });
            Assert.Empty((JArray)info["activeModules"]);
            // The node id is four groups of four uppercase hex digits joined by hyphens, for
            // example 0A1B-2C3D-4E5F-6071; the Activation page must show the same form inside a
            // code tag.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", (string)info["nodeId"]);
            Assert.Matches("Hardware ID: <code>[0-9A-F]{4}(-[0-9A-F]{4}){3}</code>", client.GetStringAsync("Activation").Result);
        }

        [Fact]
        public void SettingsWrittenThroughTheApiReachTheFile()
        {
            var client = _server.Anonymous();
            // The storage and temp paths are full paths ending in a slash; the gallery path is
            // taken from the current settings, so this post leaves it unchanged.
            var storage = Path.GetFullPath("storage2") + "/";
            var gallery = AppSettings.Load().GalleryOutputPath;
            var saved = Read(client.PostAsync("api/About/appsettingslicensing", Json(new { StoragePath = storage, TempPath = Path.GetFullPath("temp") + "/", GalleryOutputPath = gallery, IISPort = 8190, LicenseKey = "not a key", Localhost = true })).Result);
            Assert.False((bool)saved["storagePath"]);
            // The file itself is parsed to prove the save reached disk, and the connection string,
            // which the post never sent, must survive the rewrite.
            var file = JObject.Parse(File.ReadAllText("appsettings.json"));
            Assert.Equal(8190, (int)file["AppSettings"]["IISPort"]);
            Assert.Equal("not a key", (string)Read(client.GetAsync("api/About/appsettingslicensing").Result)["licenseKey"]);
            Assert.Equal("Data Source=database.db", (string)file["ConnectionStrings"]["DefaultConnection"]);

            var admin = _server.Client();
            admin.PostAsync("api/Admin/importsettings", Json(new { ImporterStart = "01:00", ImporterEnd = "02:00", ImporterFolders = "incoming" })).Wait();
            var written = JObject.Parse(File.ReadAllText("appsettings.json"))["AppSettings"];
            Assert.Equal("incoming", (string)written["ImporterFolders"]);
            // Settings the change did not touch keep their form.
            Assert.Equal("./", (string)written["AppPath"]);
            admin.PostAsync("api/Admin/appsettings", Json(new { StoragePath = storage, TempPath = Path.GetFullPath("temp") + "/", GalleryOutputPath = gallery, SchedulerStart = "03:00", SchedulerEnd = "04:00" })).Wait();
            var settings = Read(_server.Client().GetAsync("api/Admin/appsettings").Result);
            Assert.Equal("03:00", (string)settings["schedulerStart"]);
            // The appsettings post sent no importer keys, so importerStart still holds the 01:00
            // written by importsettings.
            Assert.Equal("01:00", (string)Read(_server.Client().GetAsync("api/Admin/importsettings").Result)["importerStart"]);

            Directory.CreateDirectory("temp/files/x");
            // folderExisted is true only because temp/files/x was created just before; the whole
            // temp/files tree is removed, not just its contents.
            Assert.True((bool)Read(admin.GetAsync("api/Admin/delete_temp_files").Result)["folderExisted"]);
            Assert.False(Directory.Exists("temp/files"));
            // directories lists the folders under the given path, which must include temp, and
            // answers 401 to the anonymous client.
            Assert.Contains(Path.GetFullPath("temp"), Read(admin.GetAsync("api/Admin/directories?path=" + Uri.EscapeDataString(_server.Root)).Result).ToObject<string[]>());
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("api/Admin/directories?path=" + Uri.EscapeDataString(_server.Root)).Result.StatusCode);
        }
    }
}
