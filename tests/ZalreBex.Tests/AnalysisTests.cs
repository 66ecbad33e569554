/*
 * Drives the analysis side of the server by seeding projects in a given state and running them
 * through direct calls to JobScheduler.Job. Their outcome is read back from DatabaseContext, the
 * project folder and the message log. The instant analysis and active learning tests invoke the
 * controller's private background methods by reflection under a fixed job id. Meanwhile, a hub
 * connection from Listen joins that job's group, and Next takes each recorded message in turn.
 * Webhook calls, the tile export and the 3D object export are checked through HTTP.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreBex.Controllers;
using ZalreBex.Database;
using ZalreBex.Helpers;
using ZalreBex.Models;
using static ZalreBex.Tests.ServerFixture;

namespace ZalreBex.Tests
{
    [Collection("server")]
    public class AnalysisTests
    {
        private readonly ServerFixture _server;

        public AnalysisTests(ServerFixture server)
        {
            _server = server;
        }

        private string State(Guid id) => _server.Service(s => ((DatabaseContext)s.GetService(typeof(DatabaseContext))).Projects.Single(p => p.Id == id).State);

        /// <summary>
        /// Service takes a function with a result, which is why the block returns the row count of
        /// SaveChanges.
        /// </summary>
        private void SetState(Guid id, string state) => _server.Service(s =>
        {
            var db = (DatabaseContext)s.GetService(typeof(DatabaseContext));
            db.Projects.Single(p => p.Id == id).State = state;
            return db.SaveChanges();
        });

        [Fact]
        public void TheSchedulerRunsThePendingProjectsModuleAndLogsIt()
        {
            // SeedProject returns the project id and its file id; the state passed decides what
            // Job does with the project.
            var (id, _) = _server.SeedProject("Queued", "pending");
            var client = _server.Client();
            Assert.True((bool)Read(client.PostAsync("api/Project/reorder_queue", Json(new[] { id })).Result)["success"]);
            // Job runs one pass synchronously, so the project is finished when it returns: pending
            // becomes success, with progress 100 and a report.xlsx in its folder.
            JobScheduler.Job();
            Assert.Equal("success", State(id));
            var log = (string)Read(client.GetAsync($"api/Project/get_message?id={id}").Result)["message"];
            Assert.Contains("slide.tif: {0: 0, 1: 3, 2: 1}", log);
            Assert.Contains("Report written for 1 files", log);
            Assert.True(File.Exists(Path.Combine(ProjectFolder(id), "report.xlsx")));
            Assert.Equal(100f, _server.Service(s => ((DatabaseContext)s.GetService(typeof(DatabaseContext))).Projects.Single(p => p.Id == id).Progress));
        }

        [Fact]
        public void AFailingModuleLeavesTheProjectInErrorWithItsReason()
        {
            var (id, _) = _server.SeedProject("Broken", "pending");
            // With the folder gone the module fails, the project goes to error, and the message
            // keeps the module's "Project not found".
            Directory.Delete(ProjectFolder(id), true);
            JobScheduler.Job();
            Assert.Equal("error", State(id));
            Assert.Contains("Project not found", (string)Read(_server.Client().GetAsync($"api/Project/get_message?id={id}").Result)["message"]);

            // So does a project type file that is gone.
            var (typeless, _) = _server.SeedProject("Typeless", "pending");
            _server.Service(s =>
            {
                var db = (DatabaseContext)s.GetService(typeof(DatabaseContext));
                // Renaming the type makes the scheduler look for Gone.json, which does not exist;
                // the error state is polled with Eventually rather than read once.
                db.Projects.Single(p => p.Id == typeless).Type = "Gone";
                return db.SaveChanges();
            });
            JobScheduler.Job();
            Assert.True(Eventually(() => State(typeless) == "error"));
            Assert.Contains("Gone.json", (string)Read(_server.Client().GetAsync($"api/Project/get_message?id={typeless}").Result)["message"]);
        }

        [Fact]
        public void BaseRoiRunsSetTheBaseRoiAndLeaveTheProjectReady()
        {
            // pending_baseroi ends ready rather than success, and the first annotation written for
            // the file is the base ROI with id 0: a closed ring of five points whose last point
            // repeats the first.
            var (id, fileId) = _server.SeedProject("Base ROI", "pending_baseroi");
            JobScheduler.Job();
            Assert.Equal("ready", State(id));
            var roi = JArray.Parse(File.ReadAllText(Path.Combine(ProjectFolder(id), "Annotations", fileId + ".json"))).First;
            Assert.Equal(0, (int)roi["Id"]);
            Assert.Equal("[[[0,0],[11,0],[11,11],[0,11],[0,0]]]", roi["GeoJSON"]["coordinates"][0].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void TimedProjectsRunOnlyInsideTheSchedulerWindow()
        {
            var (id, _) = _server.SeedProject("Timed", "timed");
            var settings = AppSettings.Load();
            // Window reposts the current storage, temp and gallery paths, so only the scheduler
            // window changes.
            void Window(string start, string end) => _server.Client().PostAsync("api/Admin/appsettings", Json(new { settings.StoragePath, settings.TempPath, settings.GalleryOutputPath, SchedulerStart = start, SchedulerEnd = end })).Wait();
            // The first window starts two hours ahead and lasts a minute (at 10:15 it is 12:15 to
            // 12:16), so the timed project is left alone; 00:00 to 23:59:59 then covers the whole
            // day and the run succeeds.
            var outside = DateTime.Now.AddHours(2);
            Window(outside.ToString("HH:mm"), outside.AddMinutes(1).ToString("HH:mm"));
            JobScheduler.Job();
            Assert.Equal("timed", State(id));
            Window("00:00", "23:59:59");
            JobScheduler.Job();
            Assert.Equal("success", State(id));
        }

        [Fact]
        public void CancellingStopsTheRunningModule()
        {
            var (id, _) = _server.SeedProject("Running", "running");
            // A sleep process is registered as the running module under the project's id, so
            // Cancel has a live process to end.
            using var module = System.Diagnostics.Process.Start("sleep", "600");
            JobScheduler.runningProcess = module;
            JobScheduler.runningProcessJobId = id;
            // The cancel route only marks the project "cancel"; JobScheduler.Cancel then ends the
            // process and sets the project ready, and WaitForExit allows ten seconds.
            _server.Client().PostAsync("api/Project/cancel", Json(id)).Wait();
            Assert.Equal("cancel", State(id));
            JobScheduler.Cancel();
            Assert.True(module.WaitForExit(10000));
            Assert.Equal("ready", State(id));

            SetState(id, "running");
            // canceljob takes a project set back to running straight to ready and reports success.
            Assert.True((bool)Read(_server.Client().PostAsync("api/Analysis/canceljob", Json(id)).Result)["success"]);
            Assert.Equal("ready", State(id));
        }

        [Fact]
        public void ARunTheSchedulerStartedEndsReadyWhenCancelled()
        {
            var (id, _) = _server.SeedProject("Cancelled run", "pending");
            // A module that runs until it is killed: the python3.7 the scheduler starts sleeps.
            var bin = Directory.CreateDirectory(Path.Combine(_server.Root, "sleeping")).FullName;
            // The script goes first on PATH so the python3.7 that Job starts resolves to it; its
            // mode lets the owner read and run it.
            File.WriteAllText(Path.Combine(bin, "python3.7"), "#!/bin/sh\nexec sleep 600\n");
            File.SetUnixFileMode(Path.Combine(bin, "python3.7"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            // Job runs on a pool thread, so the test can cancel the module while Job is still
            // waiting on it.
            var run = System.Threading.Tasks.Task.Run(JobScheduler.Job);
            // Process.Id throws InvalidOperationException when no started process is behind the
            // Process object, which Started reads as not yet started.
            bool Started() { try { return JobScheduler.runningProcessJobId == id && JobScheduler.runningProcess.Id > 0; } catch (InvalidOperationException) { return false; } }
            var started = Eventually(Started);
            // PATH is restored as soon as the start is seen, before the assertion, so a failure
            // does not leave the script in front for other tests.
            Environment.SetEnvironmentVariable("PATH", path);
            Assert.True(started);

            Assert.True((bool)Read(_server.Client().PostAsync("api/Analysis/canceljob", Json(id)).Result)["success"]);
            Assert.True(Eventually(() => run.IsCompleted));
            Assert.Equal("ready", State(id));
        }

        [Fact]
        public void InstantAnalysisRelaysProgressAndReturnsTheProject()
        {
            var (id, fileId) = _server.SeedProject("Instant");
            var project = JObject.Parse(File.ReadAllText(Path.Combine(ProjectFolder(id), "project.json"))).ToObject<ProjectModel>();
            project.SelStructureId = 2;
            var config = new InstantAnalysisConfig { Name = "count_cells", ProjectId = id.ToString(), FileIds = new[] { fileId.ToString() }, Project = project, Rect = new InstantAnalysisConfig.Rectangle { X = 1, Y = 2, W = 3, H = 4 } };
            // The iam route answers only a job id; the test then runs PerformBackgroundIAMFlask
            // itself under the fixed id instant-job, so the listener set up below receives its
            // messages.
            Assert.False(string.IsNullOrEmpty((string)Read(_server.Client().PostAsync("api/Analysis/iam", Json(config)).Result)["jobId"]));

            // Listen is given the joining call, AssociateJob, the job id, and the names of the
            // messages to record.
            var (hub, messages) = _server.Listen("AssociateJob", "instant-job", "Progress", "StandardOutput", "Result");
            using (var scope = _server.Factory.Services.CreateScope())
            {
                var controller = ActivatorUtilities.CreateInstance<AnalysisController>(scope.ServiceProvider);
                var run = (System.Threading.Tasks.Task)typeof(AnalysisController).GetMethod("PerformBackgroundIAMFlask", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(controller, new object[] { "instant-job", config, _server.BaseAddress + "api/Analysis/webhook" });
                run.Wait();
            }
            // Progress arrives as the string "1.0", not as a number.
            Assert.Equal("\"1.0\"", Next(messages, "Progress").ToString(Newtonsoft.Json.Formatting.None));
            var result = (JObject)Next(messages, "Result");
            var added = result["project"]["files"][0]["annotations"].Last;
            Assert.Equal(2, (int)added["id"]);
            // The added annotation is the config's rectangle: X 1, Y 2, W 3, H 4 gives corners
            // (1,2), (4,2), (4,6) and (1,6), closed by repeating (1,2).
            Assert.Equal("[[[1,2],[4,2],[4,6],[1,6],[1,2]]]", added["geoJSON"]["coordinates"][0].ToString(Newtonsoft.Json.Formatting.None));

            // The analysis server's webhook calls are relayed to the job's group.
            var client = _server.Client();
            // Progress and output in one webhook call arrive as two messages, Progress then
            // StandardOutput; an error call arrives as a Result with an error field.
            client.GetAsync("api/Analysis/webhook?jobId=instant-job&progress=0.5&output=half").Wait();
            Assert.Equal("\"0.5\"", Next(messages, "Progress").ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("\"half\"", Next(messages, "StandardOutput").ToString(Newtonsoft.Json.Formatting.None));
            client.GetAsync("api/Analysis/webhook?jobId=instant-job&error=failed").Wait();
            Assert.Equal("failed", (string)Next(messages, "Result")["error"]);
            hub.DisposeAsync().AsTask().Wait();
        }

        [Fact]
        public void SpectralAnalysisAnswersTheAnalysisServersResult()
        {
            var result = Read(_server.Client().PostAsync("api/Analysis/pcaupdate", Json(new { Spectra = new[] { new[] { 1.0, 3.0 }, new[] { 2.0, 6.0, 10.0 } } })).Result);
            // The answer's Spectra hold each input's mean: (1 + 3) / 2 = 2 and (2 + 6 + 10) / 3 =
            // 6, and the input arrays need not share a length.
            Assert.Equal(new[] { 2.0, 6.0 }, result["Spectra"].Select(s => (double)s["Mean"]));
        }

        [Fact]
        public void ActiveLearningProposesTheObjectsInItsRectangle()
        {
            var (id, fileId) = _server.SeedProject("Learning");
            var project = JObject.Parse(File.ReadAllText(Path.Combine(ProjectFolder(id), "project.json")));
            project["Files"][0]["Annotations"] = JArray.Parse(File.ReadAllText(Path.Combine(ProjectFolder(id), "Annotations", fileId + ".json")));
            var config = new InstantAnalysisConfig { Name = "active_learning", ProjectId = id.ToString(), Project = project.ToObject<ProjectModel>(), Rect = new InstantAnalysisConfig.Rectangle { X = 0, Y = 0, W = 5, H = 5 } };
            Assert.False(string.IsNullOrEmpty((string)Read(_server.Client().PostAsync("api/Analysis/alm", Json(config)).Result)["jobId"]));

            var (hub, messages) = _server.Listen("AssociateJob", "learning-job", "Result");
            using (var scope = _server.Factory.Services.CreateScope())
            {
                var controller = ActivatorUtilities.CreateInstance<AnalysisController>(scope.ServiceProvider);
                ((System.Threading.Tasks.Task)typeof(AnalysisController).GetMethod("PerformBackgroundALM", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(controller, new object[] { "learning-job", config })).Wait();
                // The second run reuses the same controller and job id with a name that is no
                // module; its Result, taken second by Next, carries "Unknown module".
                config.Name = "../../etc";
                ((System.Threading.Tasks.Task)typeof(AnalysisController).GetMethod("PerformBackgroundALM", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(controller, new object[] { "learning-job", config })).Wait();
            }
            var coordinates = Next(messages, "Result")["output"]["coordinates"];
            Assert.Equal(new[] { "Nuclei", "Nuclei", "Vessels" }, coordinates.Select(c => (string)c["label"]).OrderBy(l => l));
            Assert.Equal("Base ROI", (string)coordinates[0]["parentLabel"]);
            Assert.Equal("Unknown module", (string)Next(messages, "Result")["error"]);
            hub.DisposeAsync().AsTask().Wait();
        }

        [Fact]
        public void TileExportWritesTheObjectsTilesAndWebhooksReachTheJob()
        {
            var (id, fileId) = _server.SeedProject("Tiles");
            var client = _server.Client();
            // tileexport answers with a job id and writes tiles.json under
            // GalleryOutputPath/tiles/<project id> in the background, hence the polling.
            Assert.False(string.IsNullOrEmpty((string)Read(client.PostAsync("api/Project/tileexport", Json(new { ProjectId = id, FileIds = new[] { fileId }, StructureIds = new[] { 1 } })).Result)["jobId"]));
            var tiles = Path.Combine(AppSettings.Load().GalleryOutputPath, "tiles", id.ToString(), "tiles.json");
            Assert.True(Eventually(() => File.Exists(tiles)));
            Assert.Equal(3, JArray.Parse(File.ReadAllText(tiles)).Count);

            var (hub, messages) = _server.Listen("AssociateJob", "tile-job", "Progress", "Result");
            client.GetAsync("api/Project/webhook?jobId=tile-job&progress=0.5").Wait();
            Assert.Equal("\"0.5\"", Next(messages, "Progress").ToString(Newtonsoft.Json.Formatting.None));
            // Unlike the Analysis webhook, an error here reaches the group as a Result whose
            // payload is the error text.
            client.GetAsync("api/Project/webhook?jobId=tile-job&error=disk%20full").Wait();
            Assert.Equal("disk full", (string)Next(messages, "Result")["payload"]);
            hub.DisposeAsync().AsTask().Wait();
        }

        [Fact]
        public void ThreeDimensionalObjectsAreBuiltFromTheAnnotations()
        {
            var (id, fileId) = _server.SeedProject("Volume");
            var client = _server.Client();
            // The exists query answers false here and true only after get3dObjects has been
            // requested for the same file and project.
            Assert.Equal("false", client.GetStringAsync($"api/rendering/get3DAllObjectsExists?file_id={fileId}&project_id={id}").Result);
            var glb = client.GetByteArrayAsync($"api/rendering/get3dObjects?file_id={fileId}&project_id={id}&zRange=0,5&showPointCloud=false").Result;
            // The answer follows the binary glTF layout: bytes 0–3 spell glTF, bytes 8–11 hold the
            // total length and bytes 12–15 the JSON chunk's length. The JSON starts at byte 20,
            // after the 12-byte header and the 8-byte chunk header.
            Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(glb, 0, 4));
            Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
            var json = JObject.Parse(System.Text.Encoding.ASCII.GetString(glb, 20, BitConverter.ToInt32(glb, 12)));
            // Four squares, four walls each, two triangles a wall.
            Assert.Equal(4 * 4 * 2 * 3, (int)json["accessors"][0]["count"]);
            Assert.Equal("true", client.GetStringAsync($"api/rendering/get3DAllObjectsExists?file_id={fileId}&project_id={id}").Result);
        }
    }
}
