/*
 * Talks over HTTP to a local assistant process on the loopback address. GetStatus checks that the
 * configured Python executable exists before it makes any request, and turns a failure into an
 * offline status. The other calls return the service's JSON, or an object with an error field,
 * instead of throwing. Each request uses a new HttpClient with its own timeout. That is 15 seconds
 * for GETs, 60 for most POSTs, 180 for model selection and 300 for chat.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalreBex.Helpers;

namespace ZalreBex.Services
{
    public class LlmService : ILlmService
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly AppSettings _appSettings;

        public LlmService(IOptions<AppSettings> configuration)
        {
            _appSettings = configuration.Value;
        }

        private string BaseUrl
        {
            get
            {
                // A port of 0 means unset and falls back to 8052.
                var port = _appSettings.LlmPort == 0 ? (ushort)8052 : _appSettings.LlmPort;
                // 127.0.0.1 instead of localhost, which may resolve to ::1 (IPv6) first.
                return "http://127.0.0.1:" + port;
            }
        }

        /// <summary>
        /// A non-success HTTP status also counts as unreachable, because GetJson throws on it. In
        /// that case the offline status is returned.
        /// </summary>
        public async Task<JObject> GetStatus()
        {
            if (!IsPythonInstalled())
            {
                return OfflineStatus("The assistant is not installed.");
            }

            try
            {
                var status = await GetJson("/api/v1/status");
                status["reachable"] = true;
                status["pythonInstalled"] = true;
                return status;
            }
            catch (Exception ex)
            {
                Logger.Info("Assistant process not reachable: " + ex.Message);
                return OfflineStatus("The assistant is not running.");
            }
        }

        /// <summary>
        /// Errors come back as an object with an error field rather than as an exception.
        /// </summary>
        public Task<JObject> GetCatalog()
        {
            return GetJsonRequired("/api/v1/catalog");
        }

        public Task<JObject> StartDownload(string modelId)
        {
            return PostJsonRequired("/api/v1/download", new JObject { ["modelId"] = modelId });
        }

        public Task<JObject> CancelDownload()
        {
            return PostJsonRequired("/api/v1/download_cancel", new JObject());
        }

        public Task<JObject> SelectModel(string modelId)
        {
            return PostJsonRequired("/api/v1/select", new JObject { ["modelId"] = modelId }, 180);
        }

        /// <summary>
        /// Null messages become an empty array. extraContext is sent only when it is a real value,
        /// not null or a JSON null.
        /// </summary>
        public async Task<JObject> Chat(string agentId, JToken messages, JToken extraContext)
        {
            var body = new JObject
            {
                ["agentId"] = agentId,
                ["messages"] = messages ?? new JArray(),
                ["version"] = Utils.GetAssemblyVersion(),
                ["releaseNotes"] = ReadRecentReleaseNotes()
            };
            if (extraContext != null && extraContext.Type != JTokenType.Null)
            {
                body["extraContext"] = extraContext;
            }
            return await PostJsonRequired("/api/v1/chat", body, 300);
        }

        private bool IsPythonInstalled()
        {
            return !string.IsNullOrWhiteSpace(_appSettings.LlmPythonPath) && File.Exists(_appSettings.LlmPythonPath);
        }

        private JObject OfflineStatus(string error)
        {
            return new JObject
            {
                ["reachable"] = false,
                ["pythonInstalled"] = IsPythonInstalled(),
                ["error"] = error,
                ["loadedModelId"] = "",
                ["selectedModelId"] = "",
                ["loading"] = false,
                ["device"] = new JObject { ["kind"] = "cpu", ["name"] = "Unavailable" }
            };
        }

        /// <summary>
        /// ReleaseNotes.json is resolved against the current directory and its first entry is taken
        /// as the latest. The result is the version line, then at most 12 notes each prefixed with
        /// "- ". For example, 20 notes give 12 lines. Any failure is logged and gives an empty
        /// string.
        /// </summary>
        private string ReadRecentReleaseNotes()
        {
            try
            {
                var path = Path.GetFullPath("ReleaseNotes.json");
                if (!File.Exists(path)) return "";
                var releases = JArray.Parse(File.ReadAllText(path));
                if (releases.Count == 0) return "";
                var latest = releases[0];
                var version = latest.Value<string>("version") ?? "";
                var notes = latest["notes"] as JArray;
                var builder = new StringBuilder();
                if (!string.IsNullOrEmpty(version)) builder.AppendLine(version);
                if (notes != null)
                {
                    var shown = 0;
                    foreach (var note in notes)
                    {
                        builder.Append("- ");
                        builder.AppendLine(note.ToString());
                        shown++;
                        if (shown >= 12) break;
                    }
                }
                return builder.ToString();
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not read ReleaseNotes.json: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Throws on a non-success status, using the error text from ExtractError. A successful
        /// HTML or non-object body still comes back as an error or data object from ParseObject.
        /// </summary>
        private async Task<JObject> GetJson(string path)
        {
            using (var client = CreateClient(15))
            using (var response = await client.GetAsync(BaseUrl + path))
            {
                var content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(ExtractError(content, response.StatusCode.ToString()));
                }
                return ParseObject(content);
            }
        }

        private async Task<JObject> GetJsonRequired(string path)
        {
            try
            {
                return await GetJson(path);
            }
            catch (Exception ex)
            {
                return new JObject { ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Never throws. If a failed response body has its own error field, that is kept. Otherwise
        /// one is added from ExtractError. Network errors and timeouts become an error object.
        /// </summary>
        private async Task<JObject> PostJsonRequired(string path, JObject body, int timeoutSeconds = 60)
        {
            try
            {
                using (var client = CreateClient(timeoutSeconds))
                using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var response = await client.PostAsync(BaseUrl + path, content))
                {
                    var text = await response.Content.ReadAsStringAsync();
                    var parsed = ParseObject(text);
                    if (!response.IsSuccessStatusCode && parsed["error"] == null)
                    {
                        parsed["error"] = ExtractError(text, response.StatusCode.ToString());
                    }
                    return parsed;
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["error"] = ex.Message };
            }
        }

        private static HttpClient CreateClient(int timeoutSeconds)
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        }

        /// <summary>
        /// Always returns an object. Blank text gives an empty object. JSON that is not an object
        /// is wrapped, so [1,2] becomes {"data":[1,2]}. Invalid JSON gives the parser's message as
        /// the error.
        /// </summary>
        private static JObject ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            var trimmed = text.TrimStart();
            if (trimmed.StartsWith("<", StringComparison.Ordinal))
            {
                // The sidecar returned an HTML error page instead of JSON.
                return new JObject { ["error"] = "The assistant returned an error page instead of a response. Restart BELTADOR-KIT or check the LLM sidecar log." };
            }
            try
            {
                var parsed = JToken.Parse(text);
                return parsed as JObject ?? new JObject { ["data"] = parsed };
            }
            catch (JsonReaderException ex)
            {
                return new JObject { ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Prefers the error field of a JSON object, then the raw text. A blank body falls back to
        /// the status code name, such as InternalServerError.
        /// </summary>
        private static string ExtractError(string text, string fallback)
        {
            try
            {
                var parsed = JObject.Parse(text);
                if (parsed["error"] != null) return parsed["error"].ToString();
            }
            catch
            {
                // Not JSON; fall back to the raw text.
            }
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }
    }
}
