/*
 * Integration tests for AI training, preflight, training status and the custom-model lifecycle,
 * run against one shared server fixture in the "server" collection, so the tests in that
 * collection run one after another rather than in parallel. Helpers build a two-structure
 * segmentation parameter object, start a training through api/AI/train, read a project's training
 * status and wait until the model row in the database is filled. Background work is awaited by
 * polling with Eventually, and model files are checked directly under the temp folder's
 * custom_models directory. Because the fixture's state is shared, each test seeds its own project
 * under its own name.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreBex.Database;
using ZalreBex.Helpers;
using static ZalreBex.Tests.ServerFixture;

namespace ZalreBex.Tests
{
    [Collection("server")]
    public class AITests
    {
        private readonly ServerFixture _server;

        public AITests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Rebuilt from freshly loaded settings on each use; the tests look in its
        /// unverified_models and verified_models subfolders.
        /// </summary>
        private static string Models => Path.Combine(AppSettings.Load().TempPath, "custom_models");

        /// <summary>
        /// Structures have ids 1 and 2; the modelName given here becomes a model named "Custom - "
        /// plus that name, as the assertions below show.
        /// </summary>
        private static object Parameters(string modelName, int epochs) => new
        {
            modelType = "segmentation",
            datasetOnly = false,
            selStructures = new[] { new { id = 1, label = "Nuclei" }, new { id = 2, label = "Vessels" } },
            advancedSettings = new { epochs, useExistingDataset = false },
            metaData = new { modelName, newModel = true }
        };

        /// <summary>
        /// Blocks on .Result; the cast throws if the response body is not a JSON object.
        /// </summary>
        private JObject Status(Guid id) => (JObject)Read(_server.Client().GetAsync($"api/Project/training_status?projectId={id}").Result);

        /// <summary>Starts a training through AI/train and returns its job id.</summary>
        private string Train(Guid id, string modelName, int epochs) =>
            (string)Read(_server.Client().PostAsync("api/AI/train", Json(new { Parameters = Parameters(modelName, epochs), ProjectId = id.ToString() })).Result)["jobId"];

        [Fact]
        public void TrainingSettingsAndThePreflightAreKeptPerProject()
        {
            var (id, _) = _server.SeedProject("Settings");
            var client = _server.Client();
            // Nothing has been saved for a freshly seeded project yet, so reading the settings
            // gives 404.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync($"api/AI/training_settings?projectId={id}").Result.StatusCode);
            // An empty project id is rejected with 400 rather than looked up.
            Assert.Equal(HttpStatusCode.BadRequest, client.GetAsync($"api/AI/training_settings?projectId={Guid.Empty}").Result.StatusCode);
            client.PostAsync($"api/AI/training_settings?projectId={id}", Json(new { formData = Parameters("Kept", 3) })).Wait();
            // With forDataset=true the saved form data still comes back, including the model name
            // just posted.
            Assert.Equal("Kept", (string)Read(client.GetAsync($"api/AI/training_settings?projectId={id}&forDataset=true").Result)["formData"]["metaData"]["modelName"]);

            // Before any preflight has run, the reported state is "starting".
            Assert.Equal("starting", (string)Read(client.GetAsync($"api/AI/preflight_status?projectId={id}").Result)["state"]);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync($"api/AI/preflight_cache?projectId={id}").Result.StatusCode);
            client.PostAsync($"api/AI/preflight?projectId={id}", Json(Parameters("Kept", 3))).Wait();
            Assert.True(Eventually(() => (bool)Read(client.GetAsync($"api/AI/preflight_status?projectId={id}").Result)["done"]));
            var cache = Read(client.GetAsync($"api/AI/preflight_cache?projectId={id}").Result);
            // The seeded project holds 3 objects of structure 1 and 1 of structure 2; together
            // they give the 4 training objects asserted in the next test.
            Assert.Equal((3, 1), ((int)cache["objects"]["1"], (int)cache["objects"]["2"]));
            Assert.Empty(Read(client.GetAsync("api/AI/training_timing").Result)["models"]);
        }

        [Fact]
        public void ATrainingBuildsItsDatasetFillsItsModelRowAndStagesItsWeights()
        {
            var (id, fileId) = _server.SeedProject("Training");
            var jobId = Train(id, "Nuclei finder", 2);
            AIModelRow(jobId, out var row);
            Assert.Equal("Custom - Nuclei finder", row.Model);
            // 4 = 3 objects of structure 1 + 1 of structure 2 from the seeded project.
            Assert.Equal(4, row.TrainingObjectsCount);
            Assert.Equal(2, row.Epochs);
            // The structure labels are joined by commas in the order they were given.
            Assert.Equal("Nuclei,Vessels", row.Structure);
            // Files is a JSON object mapping each file id to its original file name.
            Assert.Equal("slide.tif", (string)JObject.Parse(row.Files)[fileId.ToString()]);

            // The first staged version of a model is named 001.pt.
            var staged = Path.Combine(Models, "unverified_models", "Custom - Nuclei finder", "001.pt");
            Assert.True(Eventually(() => File.Exists(staged)));
            var status = Status(id);
            Assert.True((bool)status["trainingFinished"] && (bool)status["trainingSuccessful"]);
            Assert.Empty(Read(_server.Client().GetAsync("api/AI/training_scheduler").Result)["items"]);
            // Dataset entries are named by file id plus extension, not by the original name.
            Assert.Equal(new[] { fileId + ".tif" }, Read(_server.Client().GetAsync($"api/Project/list_dataset?projectId={id}").Result)["names"].ToObject<string[]>());
            Assert.Contains(Read(_server.Client().GetAsync("api/AI/custom_models").Result), m => (string)m["model"] == "Custom - Nuclei finder");

            // Renaming takes bare names without the "Custom - " prefix and moves the staged
            // folder.
            var renamed = Read(_server.Client().PostAsync($"api/AI/training_model_name?projectId={id}", Json(new { oldName = "Nuclei finder", newName = "Nuclei seeker" })).Result);
            Assert.True((bool?)renamed["success"] == true, renamed.ToString());
            Assert.True(File.Exists(Path.Combine(Models, "unverified_models", "Custom - Nuclei seeker", "001.pt")));
            // Renaming again from a name that has already been replaced returns 409 Conflict.
            Assert.Equal(HttpStatusCode.Conflict, _server.Client().PostAsync($"api/AI/training_model_name?projectId={id}", Json(new { oldName = "Nuclei finder", newName = "Other" })).Result.StatusCode);
        }

        [Fact]
        public void TheJobGroupHearsTheTrainingsProgressAndResult()
        {
            var (id, _) = _server.SeedProject("Heard");
            // The "N" format gives 32 hex digits without hyphens, which Guid.Parse reads back as
            // the row id.
            var jobId = Guid.NewGuid().ToString("N");
            _server.Service(s =>
            {
                var db = (DatabaseContext)s.GetService(typeof(DatabaseContext));
                // The row is created first with only its id, so there is a row to fill later in
                // the test.
                db.AIModels.Add(new ZalreBex.Database.Models.AIModel { Id = Guid.Parse(jobId) });
                return db.SaveChanges();
            });
            // Only the analysis server on this machine reports a trained model.
            var forged = new JObject { ["Model"] = "Forged" }.ToString();
            Assert.IsType<Microsoft.AspNetCore.Mvc.ForbidResult>(_server.CallFromAnotherMachine<ZalreBex.Controllers.AIController>(c => c.Webhook(jobId, null, null, null, forged).Result));
            // Joins the job's group through AssociateJob and records the Progress and Result
            // messages sent to it.
            var (hub, messages) = _server.Listen("AssociateJob", jobId, "Progress", "Result");
            using (var scope = _server.Factory.Services.CreateScope())
            {
                // The controller is built inside a scope so its scoped services resolve; the
                // private BackgroundAITraining is called by reflection with a webhook URL on the
                // test server, and Wait blocks until the training ends.
                var controller = ActivatorUtilities.CreateInstance<ZalreBex.Controllers.AIController>(scope.ServiceProvider);
                var payload = new ZalreBex.Models.AITrainPayload { ProjectId = id.ToString(), Parameters = JObject.FromObject(Parameters("Heard", 2)) };
                ((System.Threading.Tasks.Task)typeof(ZalreBex.Controllers.AIController).GetMethod("BackgroundAITraining", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(controller, new object[] { jobId, payload, _server.BaseAddress + "api/AI/webhook" })).Wait();
            }
            // The first Progress message sent to the group must be "0.5".
            Assert.Equal("0.5", (string)Next(messages, "Progress"));
            Assert.False((bool)Next(messages, "Result")["error"]);
            // The hub connection is closed before the database row is checked.
            hub.DisposeAsync().AsTask().Wait();
            AIModelRow(jobId, out var row);
            Assert.Equal("Custom - Heard", row.Model);
        }

        [Fact]
        public void WithoutAGpuCudaAndGpuUsageSaySo()
        {
            // The test environment has no GPU, so CUDA is reported unavailable and the GPU list is
            // empty.
            Assert.False((bool)Read(_server.Client().GetAsync("api/AI/cuda_status").Result)["CudaAvailable"]);
            Assert.Empty(Read(_server.Client().GetAsync("api/AI/gpu_usage").Result)["gpus"]);
        }

        private void AIModelRow(string jobId, out ZalreBex.Database.Models.AIModel row)
        {
            // A local is needed because a lambda cannot assign an out parameter; polling stops
            // once a row exists with Model set.
            ZalreBex.Database.Models.AIModel found = null;
            // AsNoTracking means each poll reads the row from the database instead of returning a
            // tracked instance.
            Assert.True(Eventually(() => (found = _server.Service(s => ((DatabaseContext)s.GetService(typeof(DatabaseContext))).AIModels.AsNoTracking().FirstOrDefault(m => m.Id == Guid.Parse(jobId))))?.Model != null));
            row = found;
        }

        [Fact]
        public void ATrainingAskedForWhileAnotherRunsIsTrainedAfterIt()
        {
            var (first, _) = _server.SeedProject("First in line");
            var (second, _) = _server.SeedProject("Second in line");
            Train(first, "First in line", 5);
            // The second request arrives while the five-epoch first training is still under way,
            // so it has to wait its turn.
            Train(second, "Second in line", 1);
            Assert.True(Eventually(() => (bool?)Status(second)["trainingSuccessful"] == true));
            Assert.True((bool)Status(first)["trainingSuccessful"]);
            // The second run starts no earlier than the first run's last heartbeat, which shows
            // the two were trained in sequence.
            Assert.True(DateTime.Parse((string)Status(second)["startedAt"]) >= DateTime.Parse((string)Status(first)["heartbeatAt"]));
        }

        [Fact]
        public void StoppingATrainingEndsItUnsuccessfully()
        {
            var (id, _) = _server.SeedProject("Stopped");
            // 500 epochs keep the training running long enough to be stopped mid-way.
            var jobId = Train(id, "Never finished", 500);
            Assert.True(Eventually(() => (string)Status(id)["phase"] == "training"));
            Assert.Contains(Read(_server.Client().GetAsync("api/AI/training_scheduler").Result)["items"], i => (string)i["jobId"] == jobId);
            // stop_train takes no project or job id; the test expects it to stop the running
            // training.
            Assert.True((bool)Read(_server.Client().GetAsync("api/AI/stop_train").Result)["success"]);
            Assert.True(Eventually(() => (string)Status(id)["phase"] == "stopped"));
            Assert.False((bool)Status(id)["trainingSuccessful"]);
            Assert.DoesNotContain(Read(_server.Client().GetAsync("api/AI/training_scheduler").Result)["items"], i => (string)i["jobId"] == jobId);
            // Aborting the dataset still reports success after the training has already stopped.
            Assert.True((bool)Read(_server.Client().PostAsync("api/AI/abort_dataset", null).Result)["success"]);
        }

        [Fact]
        public void AStaleRunIsMarkedDiscontinuedAndFinalizedFromItsStagedWeights()
        {
            var (id, _) = _server.SeedProject("Interrupted");
            // A heartbeat ten minutes old counts as stale; the "o" round-trip format keeps the
            // local time parseable.
            var old = DateTime.Now.AddMinutes(-10).ToString("o");
            var statusPath = Path.Combine(ProjectFolder(id), "training_status.json");
            File.WriteAllText(statusPath, new JObject { ["jobId"] = Guid.NewGuid().ToString("N"), ["projectId"] = id.ToString(), ["modelName"] = "Orphan", ["phase"] = "creating_dataset", ["trainingFinished"] = false, ["startedAt"] = old, ["heartbeatAt"] = old }.ToString());
            // Reading the status marks the run discontinued, and the next line shows the flag is
            // also written back to the file.
            Assert.True((bool)Status(id)["discontinued"]);
            Assert.True((bool)JObject.Parse(File.ReadAllText(statusPath))["discontinued"]);

            var client = _server.Client();
            // Finalizing fails while no weights are staged for the model.
            Assert.False((bool)Read(client.PostAsync($"api/AI/finalize_discontinued?projectId={id}", null).Result)["result"]);
            var staged = Path.Combine(Models, "unverified_models", "Custom - Orphan");
            Directory.CreateDirectory(staged);
            File.WriteAllText(Path.Combine(staged, "best_model.pt"), "weights");
            client.PostAsync($"api/AI/training_settings?projectId={id}", Json(new { formData = Parameters("Orphan", 3) })).Wait();
            // With best_model.pt staged and the settings saved, finalizing succeeds, marks the run
            // finished and stores the weights as 001.pt.
            Assert.True((bool)Read(client.PostAsync($"api/AI/finalize_discontinued?projectId={id}", null).Result)["result"]);
            Assert.True((bool)JObject.Parse(File.ReadAllText(statusPath))["trainingFinished"]);
            Assert.True(File.Exists(Path.Combine(staged, "001.pt")));

            // A run whose heartbeat is fresh stays as it is.
            var (fresh, _) = _server.SeedProject("Alive");
            File.WriteAllText(Path.Combine(ProjectFolder(fresh), "training_status.json"), new JObject { ["projectId"] = fresh.ToString(), ["phase"] = "creating_dataset", ["trainingFinished"] = false, ["startedAt"] = old, ["heartbeatAt"] = DateTime.Now.ToString("o") }.ToString());
            // With a fresh heartbeat the discontinued field is absent, so it reads as null.
            Assert.Null((bool?)Status(fresh)["discontinued"]);
        }

        [Fact]
        public void CustomModelsAreVerifiedDescribedRenamedExportedImportedAndDeleted()
        {
            var (id, _) = _server.SeedProject("Models");
            var unverified = Path.Combine(Models, "unverified_models", "Custom - Lifecycle");
            AIModelRow(Train(id, "Lifecycle", 1), out _);
            Assert.True(Eventually(() => File.Exists(Path.Combine(unverified, "001.pt"))));
            var client = _server.Client();

            // Metadata is read straight from the unverified folder with online=false; the payload
            // is itself a JSON string.
            var metadata = Read(client.GetAsync("api/Project/get_model_metadata?model_path=" + Uri.EscapeDataString(unverified) + "&online=false").Result);
            Assert.Equal("segmentation", (string)JObject.Parse((string)metadata["payload"])["versions"][0]["modeltype"]);
            var indices = Read(client.PostAsync("api/Project/update_model_structure_indices", Json(new { ModelPath = unverified, ModelName = "Custom - Lifecycle", VersionLabel = "001", StructureIndices = new[] { 1, 2 } })).Result);
            Assert.Equal("[1,2]", JObject.Parse((string)indices["payload"])["structure_indices"].ToString(Newtonsoft.Json.Formatting.None));
            // Version 009 does not exist, so the update returns an error message instead of
            // changing anything.
            var option = client.PostAsync("api/Project/update_model_inference_option", Json(new { ModelPath = unverified, ModelName = "Custom - Lifecycle", VersionLabel = "009", Option = "tiling", Value = true })).Result;
            Assert.Equal("No version 009 of Custom - Lifecycle", (string)Read(option)["error"]);

            // Verifying moves the staged 001.pt into verified_models and removes the unverified
            // folder.
            var verify = Read(client.GetAsync("api/AI/add_custom_models?verifiedAIModel=" + Uri.EscapeDataString(new JObject { ["Name"] = "Custom - Lifecycle", ["SourcePath"] = Path.Combine(unverified, "001.pt") }.ToString())).Result);
            Assert.True((bool)verify["successful"], (string)verify["information"]);
            Assert.False(Directory.Exists(unverified));
            // Metrics report the single epoch this model was trained for; an unknown name gives
            // found=false.
            Assert.Equal(1, (int)Read(client.GetAsync("api/AI/model_metrics?modelName=Custom - Lifecycle").Result)["epochs"]);
            Assert.False((bool)Read(client.GetAsync("api/AI/model_metrics?modelName=Unknown").Result)["found"]);

            var renamed = Read(client.PostAsync("api/AI/verified_model_name", Json(new { oldName = "Custom - Lifecycle", newName = "Custom - Renamed" })).Result);
            Assert.True((bool?)renamed["success"] == true, renamed.ToString());
            var exported = client.PostAsync("api/Project/export_aimodel", Json(new { Name = "Custom - Renamed" })).Result.Content.ReadAsByteArrayAsync().Result;
            using (var zip = new ZipArchive(new MemoryStream(exported)))
                Assert.Contains(zip.Entries, e => e.Name == "001.pt");
            // Deleting one version keeps the others beside it; the model's folder goes with the last.
            var versions = Path.Combine(Models, "verified_models", "Custom - Renamed");
            // A second version is copied in so deleting one version can be checked against a model
            // that keeps another.
            File.Copy(Path.Combine(versions, "001.pt"), Path.Combine(versions, "002.pt"));
            Assert.True((bool)Read(client.PostAsync("api/AI/delete_models", Json(new JObject { ["Name"] = "Custom - Renamed", ["WeightsName"] = "002" }.ToString())).Result)["successful"]);
            Assert.Equal(new[] { "001.pt" }, Directory.GetFiles(versions, "*.pt").Select(Path.GetFileName));
            var deleted = Read(client.PostAsync("api/AI/delete_models", Json(new JObject { ["Name"] = "Custom - Renamed", ["WeightsName"] = "001" }.ToString())).Result);
            Assert.True((bool)deleted["successful"], (string)deleted["information"]);
            Assert.False(Directory.Exists(versions));
            // The archive exported before the deletes is imported again and recreates the verified
            // model's 001.pt.
            Assert.True((bool)Read(client.PostAsync("api/Project/import_ai_model", new MultipartFormDataContent { { new ByteArrayContent(exported), "file", "model.modelhsa" } }).Result)["success"]);
            Assert.True(Directory.GetFiles(Path.Combine(Models, "verified_models", "Custom - Renamed"), "001.pt", SearchOption.AllDirectories).Any());

            // The returned source path for version 002 must end in "/002.h5"; any doubled slash is
            // collapsed before comparing.
            Assert.Equal(Path.Combine(Models, "verified_models", "Custom - Renamed") + "/002.h5", ((string)Read(client.PostAsync("api/AI/get_model_sourcepath", Json(new[] { "Custom - Renamed", "002" })).Result)["information"]).Replace("//", "/"));
            Directory.CreateDirectory(Path.Combine(Models, "unverified_models", "Custom - Draft"));
            // delete_custom_models removes a staged model folder from unverified_models.
            Assert.True((bool)Read(client.PostAsync("api/AI/delete_custom_models", Json("Custom - Draft")).Result)["successful"]);
            Assert.False(Directory.Exists(Path.Combine(Models, "unverified_models", "Custom - Draft")));

            // A further legacy classification version stands beside the first, with its own metadata.
            var catalog = Path.Combine(Models, "unverified_models", "data.json");
            // Appends a classification entry to the unverified catalog, keeping the entries
            // already there.
            File.WriteAllText(catalog, new JArray(JArray.Parse(File.ReadAllText(catalog)).Append(new JObject { ["name"] = "Custom - Classes", ["versions"] = new JArray(new JObject { ["modeltype"] = "classification" }) })).ToString());
            var staged = Path.Combine(Models, "unverified_models", "Custom - Classes");
            foreach (var weights in new[] { "first", "second" })
            {
                // Recreated on each pass because every verification moves the staged files out of
                // this folder.
                Directory.CreateDirectory(staged);
                File.WriteAllText(Path.Combine(staged, "best_model.pt"), weights);
                File.WriteAllText(Path.Combine(staged, "best_model.hsa.json"), weights);
                var added = Read(client.GetAsync("api/AI/add_custom_models?verifiedAIModel=" + Uri.EscapeDataString(new JObject { ["Name"] = "Custom - Classes", ["SourcePath"] = Path.Combine(staged, "best_model.pt") }.ToString())).Result);
                Assert.True((bool)added["successful"], (string)added["information"]);
            }
            var classes = Path.Combine(Models, "verified_models", "Custom - Classes", "class");
            // Classification versions go into a "class" subfolder, numbered 001 and 002 in the
            // order they were added, each with its own hsa.json beside the weights.
            Assert.Equal(new[] { "first", "second", "first", "second" }, new[] { "001.pt", "002.pt", "001.hsa.json", "002.hsa.json" }.Select(name => File.ReadAllText(Path.Combine(classes, name))));
        }

        [Fact]
        public void PixelClassifiersAreImportedAsJsonOnly()
        {
            var client = _server.Client();
            var json = new MultipartFormDataContent { { new StringContent("{\"classes\":[]}"), "file", "tissue.json" } };
            var imported = Read(client.PostAsync("api/Project/import_pixel_classifier", json).Result);
            // A .json file is accepted, and the response reports a new classifier with its path
            // relative to the temp folder.
            Assert.True((bool)imported["created"]);
            Assert.True(File.Exists(Path.Combine(AppSettings.Load().TempPath, (string)imported["relativePath"])));
            var text = new MultipartFormDataContent { { new StringContent("x"), "file", "tissue.txt" } };
            // Any file not ending in .json is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, client.PostAsync("api/Project/import_pixel_classifier", text).Result.StatusCode);
        }
    }
}
