/*
 * Checks, against the shared test server, that the assistant routes refuse an unlicensed install,
 * that the LLM service drives a separately started Python sidecar through download, selection and
 * chat, and that a local-only toggle stops and restarts the Python helpers. All tests in the
 * "server" collection share one fixture, so running helper processes carry over between them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreBex.Helpers;
using ZalreBex.Services;
using static ZalreBex.Tests.ServerFixture;

namespace ZalreBex.Tests
{
    [Collection("server")]
    public class AssistantAndHelpersTests
    {
        private readonly ServerFixture _server;

        public AssistantAndHelpersTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void TheAssistantAnswersUnlicensedAndRefusesItsOtherRoutes()
        {
            var admin = _server.Client();
            // The status route still answers a body that names the license error, while the
            // catalog and chat routes refuse outright with 403.
            var status = Read(admin.GetAsync("api/Llm/status").Result);
            Assert.Equal("The AI Assistant is not included in your license.", (string)status["error"]);
            Assert.False((bool)status["reachable"]);
            Assert.Equal(HttpStatusCode.Forbidden, admin.GetAsync("api/Llm/catalog").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, admin.PostAsync("api/Llm/chat", Json(new { messages = new object[0] })).Result.StatusCode);
        }

        [Fact]
        public void LlmServiceBehindTheCheckDrivesTheSidecar()
        {
            var models = Path.Combine(_server.Root, "llm-models");
            // The environment variables set next reach the child because Process.Start copies the
            // current environment at launch, so they must be set before it.
            var info = new System.Diagnostics.ProcessStartInfo("python3.7", "main.py server") { WorkingDirectory = Path.Combine(Top, "stubs", "beltador_llm") };
            Environment.SetEnvironmentVariable("BELTADOR_LLM_MODELS_PATH", models);
            Environment.SetEnvironmentVariable("BELTADOR_LLM_PORT", "18052");
            using var sidecar = System.Diagnostics.Process.Start(info);
            try
            {
                var settings = new AppSettings { LlmPort = 18052, LlmPythonPath = Path.Combine(Top, "run", "python", "bin", "python3.7") };
                var service = new LlmService(Options.Create(settings));
                // The sidecar needs time to bind port 18052, which LlmPort must match, so
                // reachability is polled before any other call.
                Assert.True(Eventually(() => (bool)service.GetStatus().Result["reachable"]));
                Assert.Equal("", (string)service.GetStatus().Result["selectedModelId"]);

                // Selecting fails before the model is downloaded and succeeds once the catalog
                // marks tiny as downloaded.
                Assert.False((bool)service.SelectModel("tiny").Result["success"]);
                Assert.True((bool)service.StartDownload("tiny").Result["success"]);
                Assert.Equal("", (string)service.CancelDownload().Result["cancelled"]);
                Assert.Contains(service.GetCatalog().Result["models"], m => (string)m["id"] == "tiny" && (bool)m["downloaded"]);
                Assert.True((bool)service.SelectModel("tiny").Result["success"]);
                Assert.Equal("tiny", (string)service.GetStatus().Result["loadedModelId"]);

                var messages = JArray.FromObject(new[] { new { role = "user", content = "What changed?" } });
                // The reply echoes the last user message, a release line and the context keys,
                // which the three checks below match.
                var reply = (string)service.Chat("help", messages, JObject.FromObject(new { projectId = "p1" })).Result["reply"];
                Assert.Contains("You asked: What changed?", reply);
                Assert.Contains("Latest release: 1.0.0", reply);
                Assert.Contains("Context keys: projectId", reply);
            }
            finally
            {
                // Kill runs in finally so a failed assertion does not leave the sidecar holding
                // its port.
                sidecar.Kill();
            }
        }

        [Fact]
        public void LocalCallersStopAndStartThePythonHelpers()
        {
            bool Toggle() => (bool)Read(_server.Anonymous().PostAsync("api/About/toggle_python_tasks", null).Result)["pythonTasksLocked"];

            Assert.IsType<Microsoft.AspNetCore.Mvc.ForbidResult>(_server.CallFromAnotherMachine<ZalreBex.Controllers.AboutController>(c => c.TogglePythonTasks()));
            // The first toggle stops the analysis server and the second restarts it, which takes
            // time and is polled.
            Assert.True(AnalysisServerAnswers());
            Assert.False(Toggle());
            Assert.False(AnalysisServerAnswers());
            Assert.True(Toggle());
            Assert.True(Eventually(AnalysisServerAnswers));

            // A sidecar that is still starting when it is asked for again is kept, not replaced.
            const System.Reflection.BindingFlags Own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Reads the private _process field by reflection to get the sidecar's process id.
            int Pid() => ((System.Diagnostics.Process)typeof(ZalreBex.MaskDinoServer).GetField("_process", Own).GetValue(ZalreBex.MaskDinoServer.Instance)).Id;
            // Stopping the owned process first makes the next EnsureStarted launch a fresh one, so
            // the second call meets a process that is still starting.
            typeof(ZalreBex.MaskDinoServer).GetMethod("StopOwnedProcess", Own).Invoke(ZalreBex.MaskDinoServer.Instance, null);
            ZalreBex.MaskDinoServer.EnsureStarted();
            var starting = Pid();
            ZalreBex.MaskDinoServer.EnsureStarted();
            Assert.Equal(starting, Pid());
        }
    }
}
