/*
 * Connects the application to a local Python backend in two ways. Most methods send an HTTP
 * request to the loopback service at BASE_URL and turn the reply into a result. Many of them go
 * through PostJsonRequest and PostStringRequest, which form-encode a string dictionary, throw a
 * WebException on a non-success status and deserialize the body with Newtonsoft.Json. The import
 * methods instead start Python processes that run main.py with the import command. They read JSON
 * progress lines marked "[MESSAGE]" from stdout and relay them to a SignalR client proxy, and they
 * read exit codes and stderr to report failures. The only state shared between calls is
 * PYTHON_PATH, read from settings, plus the process-wide TLS setting that most HTTP methods assign
 * before sending.
 */
using Coravel.Invocable;
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace ZalreBex.Services
{
    /// <summary>
    /// Each method creates and disposes its own HttpClient, so no connection or header state
    /// carries over from one call to the next.
    /// </summary>
    public class PythonService : IPythonService
    {
        /// <summary>
        /// In the code shown, the settings object is read only by the constructors, to copy
        /// PythonPath.
        /// </summary>
        private readonly AppSettings _appSettings;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Loopback over plain HTTP on port 8051.
        /// </summary>
        const string BASE_URL = "http://127.0.0.1:8051";
        /// <summary>
        /// Interpreter path used only when launching imports on Windows, where Path.GetFullPath
        /// resolves it against the current directory; other platforms run python3.7 from the search
        /// path and never read this value.
        /// </summary>
        readonly string PYTHON_PATH;

        /// <summary>
        /// Takes settings through the options pattern, as a dependency-injection container supplies
        /// them.
        /// </summary>
        public PythonService(IOptions<AppSettings> configuration)
        {
            _appSettings = configuration.Value;
            PYTHON_PATH = _appSettings.PythonPath;
        }
        /// <summary>
        /// Takes an already built settings object, so the service can be created without the
        /// options wrapper.
        /// </summary>
        public PythonService(AppSettings appSettings)
        {
            _appSettings = appSettings;  
            PYTHON_PATH = _appSettings.PythonPath;
        }
        /// <summary>
        /// Loads the settings itself through AppSettings.Load, so it needs no argument at all.
        /// </summary>
        public PythonService()
        {
            _appSettings = AppSettings.Load();
            PYTHON_PATH = _appSettings.PythonPath;
        }

        /// <summary>
        /// Posts an empty form and deserializes the body as a bool. A non-success status or an
        /// unreachable backend throws rather than returning false, so callers that use this as a
        /// health probe must catch.
        /// </summary>
        public async Task<bool> IsRunning()
        {
            return await PostJsonRequest<bool>("/api/v1/is_running", new Dictionary<string, string>());
        }

        /// <summary>
        /// Unlike the POST helpers, this GET does not check the status code. An error body, a
        /// connection failure or JSON that is not a string array is logged and turned into an empty
        /// list.
        /// </summary>
        public async Task<List<string>> GetSupportedImageFormats()
        {
            try
            {
                using (var httpClient = new HttpClient())
                using (var request = new HttpRequestMessage(new HttpMethod("GET"), BASE_URL + "/api/v1/supported_image_formats"))
                {
                    var response = await httpClient.SendAsync(request);

                    string resultContent = await response.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<List<string>>(resultContent);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Could not get supported image formats.\n {ex}");
                return new List<string>();
            }
        }

        /// <summary>
        /// Any failure, including an unreachable backend or a body that deserializes to null and so
        /// fails on result.Count, is logged and reported as one scene. For example, with the
        /// backend down, a caller looping over scenes 0..count-1 still processes scene 0.
        /// </summary>
        public async Task<int> GetNumberOfScenes(string filename)
        {
            try
            {
                var result = await PostJsonRequest<CountScenesResult>("/api/v1/count_scenes", new Dictionary<string, string>()
                {
                    { "fn", filename}
                });

                return result.Count;
            }
            catch (Exception ex)
            {
                Logger.Error($"Could not get scene numbers from file {filename}, assuming 1.\n {ex}");
                return 1;
            }
        }

        /// <summary>
        /// No catch here: a non-success status surfaces as the WebException from PostStringRequest,
        /// and a null deserialized result fails on result.Data.
        /// </summary>
        public async Task<string[]> GetSceneNames(string filename)
        {
            var result = await PostJsonRequest<SceneNamesResult>("/api/v1/scene_names", new Dictionary<string, string>()
            {
                { "fn", filename}
            });

            return result.Data;
        }

        /// <summary>
        /// Both GUIDs are sent in their default hyphenated form, and only the Payload string of the
        /// reply is returned.
        /// </summary>
        public async Task<string> ExportGallery(Guid projectId, Guid fileId)
        {
            var result = await PostJsonRequest<JsonResponse>("/api/v1/export_gallery", new Dictionary<string, string>()
            { 
                { "id", projectId.ToString()},
                {"file_id", fileId.ToString()}
            });
            return result.Payload;
        }
        /// <summary>
        /// bool.ToString gives "True" or "False" with a capital letter, and that is the form sent
        /// here. UpdateAIModelInferenceOption lowercases its flag instead.
        /// </summary>
        public async Task<JsonResponse> GetAIModelMetadata(string model_path, bool online)
        {
            return await PostJsonRequest<JsonResponse>("/api/v1/get_model_metadata", new Dictionary<string, string>()
            {
                { "model_path", model_path },
                {"online", online.ToString()}
            });
        }

        public async Task<JsonResponse> UpdateAIModelStructureIndices(
            string model_path, string model_name, string version_label, int[] structure_indices)
        {
            // The indices travel as one form field holding a JSON array. For example, {3, 5}
            // becomes "[3,5]", and a null array is sent as "[]" rather than being omitted.
            return await PostJsonRequest<JsonResponse>("/api/v1/update_model_structure_indices",
                new Dictionary<string, string>()
                {
                    { "model_path", model_path },
                    { "model_name", model_name },
                    { "version_label", version_label },
                    { "structure_indices", JsonConvert.SerializeObject(structure_indices ?? Array.Empty<int>()) }
                });
        }

        public async Task<JsonResponse> UpdateAIModelInferenceOption(
            string model_path, string model_name, string version_label, string option, bool value)
        {
            const string endpoint = "/api/v1/update_model_inference_option";
            // The flag is lowercased, so the backend receives "true" or "false".
            return await PostJsonRequest<JsonResponse>(endpoint,
                new Dictionary<string, string>()
                {
                    { "model_path", model_path },
                    { "model_name", model_name },
                    { "version_label", version_label },
                    { "option", option },
                    { "value", value.ToString().ToLowerInvariant() }
                });
        }

        /// <summary>
        /// Synchronous: Wait blocks the calling thread until the POST completes or the default
        /// 100-second HttpClient timeout expires. Any failure arrives wrapped in an
        /// AggregateException, and the response itself is never examined.
        /// </summary>
        public void InitPythonModules()
        {
            var restRequest = "/api/v1/init_python_modules";
            using (HttpClient httpClient = new HttpClient())
            {
                // SecurityProtocol is a static, process-wide setting, so every method that assigns
                // it overwrites the value for all other HTTP traffic in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("POST"), BASE_URL + restRequest))
                {
                    httpClient.SendAsync(request).Wait();
                }
            }
        }

        /// <summary>
        /// Returns the raw response bytes without checking the status, so an error reply comes back
        /// as its body bytes rather than as an exception.
        /// </summary>
        public async Task<byte[]> GetThumbnail(Guid id, string filename, int scene)
        {
            // Only the filename is URL-encoded, because it can hold characters that would split
            // the query; for example "a b&c.tif" becomes "a+b%26c.tif". The GUID and the scene
            // number are safe to insert as they are.
            var fn = HttpUtility.UrlEncode(filename);
            using (HttpClient httpClient = new HttpClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("GET"), $"{BASE_URL}/api/v1/render_thumbnail?id={id}&fn={fn}&scene={scene}"))
                {
                    var response = await httpClient.SendAsync(request);

                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
        }

        /// <summary>
        /// Sends a multipart form and waits up to 20 minutes. Failures inside the try, including a
        /// timeout, come back as an IAMResult whose Error holds the exception message instead of
        /// being thrown.
        /// </summary>
        public async Task<IAMResult> InstantAnalysis(string jobId, InstantAnalysisConfig cfg, string webhookUrl)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(20);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;
                using (var form = new MultipartFormDataContent())
                {
                    // StringContent rejects a null string, so a null jobId or webhookUrl throws
                    // here, outside the try, instead of becoming an IAMResult error.
                    form.Add(new StringContent(jobId), "jobId");
                    form.Add(new StringContent(webhookUrl), "webhookUrl");
                    // The whole config object is serialized to JSON and carried as the text of a
                    // single form part.
                    form.Add(new StringContent(JsonConvert.SerializeObject(cfg)), "config");
                    try
                    {
                        var response = await httpClient.PostAsync(BASE_URL + "/api/v1/iam", form);

                        var resultContent = await response.Content.ReadAsStringAsync();

                        return JsonConvert.DeserializeObject<IAMResult>(resultContent);
                    }
                    catch (Exception ex)
                    {
                        return new IAMResult() { Error = ex.Message};
                    }
                 
                }
            }
        }

        /// <summary>
        /// Blocks the awaiting caller for as long as the backend takes to answer the training
        /// request, up to five days. The body is read and discarded and the status is not checked,
        /// so normal completion only means the backend replied; a transport failure or timeout
        /// throws.
        /// </summary>
        public async Task TrainAIModel(string jobId, AITrainPayload cfg, string webhookUrl)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromDays(5);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;


                using (var request = new HttpRequestMessage(new HttpMethod("POST"), $"{BASE_URL}/api/v1/ai_train"))
                {
                    string projectIdStr = cfg.ProjectId.ToString();
                    // Parameters is held as object, so the serializer writes whatever runtime type
                    // the payload carries.
                    object parameters = cfg.Parameters;

                    {
                        var contentList = new List<KeyValuePair<string, string>>();
                        contentList.Add(new KeyValuePair<string, string>("jobId", jobId));
                        contentList.Add(new KeyValuePair<string, string>("webhookUrl", webhookUrl));
                        contentList.Add(new KeyValuePair<string, string>("projectId", projectIdStr));
                        contentList.Add(new KeyValuePair<string, string>("parameterCfg", JsonConvert.SerializeObject(parameters)));
                        // Sends the version string returned by Utils.GetAssemblyVersion along with
                        // the job, under the key the backend reads.
                        contentList.Add(new KeyValuePair<string, string>("beltadorVersion", Utils.GetAssemblyVersion()));
                        request.Content = new FormUrlEncodedContent(contentList);
                    }

                    var response = await httpClient.SendAsync(request);

                    var resultContent = await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// Sends a GET with the same five-day timeout as training; the reply body is read but
        /// ignored.
        /// </summary>
        public async Task StopTrainAIModel(bool abortDataset = false)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromDays(5);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;

                var endpoint = $"{BASE_URL}/api/v1/stop_ai_train";

                if (abortDataset)
                {
                    // With abortDataset true the URL ends in "?abort_dataset=true"; with false no
                    // query string is sent at all, so the backend applies its own default.
                    endpoint += "?abort_dataset=true";
                }


                using (var request = new HttpRequestMessage(new HttpMethod("GET"), endpoint))
                {

                    var response = await httpClient.SendAsync(request);

                    var resultContent = await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// The two-second timeout makes a hung backend throw a TaskCanceledException quickly
        /// instead of stalling the poll. An empty or whitespace body is reported as {"active":
        /// false}. Any other body must be a JSON object, because JObject.Parse throws on an array
        /// or on plain text.
        /// </summary>
        public async Task<JObject> GetAiTrainingAlive()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromSeconds(2);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;


                using (var request = new HttpRequestMessage(new HttpMethod("GET"), $"{BASE_URL}/api/v1/ai_training_alive"))
                {
                    var response = await httpClient.SendAsync(request);

                    var resultContent = await response.Content.ReadAsStringAsync();

                    if (string.IsNullOrWhiteSpace(resultContent))
                    {
                        return new JObject
                        {
                            ["active"] = false
                        };
                    }

                    return JObject.Parse(resultContent);
                }
            }
        }

        /// <summary>
        /// A null projectId is sent as an empty string. An empty reply becomes {"result": false},
        /// and any other reply is parsed as a JSON object after waiting at most 10 minutes.
        /// </summary>
        public async Task<JObject> FinalizeDiscontinuedTrain(string projectId)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(10);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;


                using (var request = new HttpRequestMessage(new HttpMethod("POST"), $"{BASE_URL}/api/v1/finalize_discontinued_train"))
                {
                    var contentList = new List<KeyValuePair<string, string>>();
                    contentList.Add(new KeyValuePair<string, string>("projectId", projectId ?? ""));
                    request.Content = new FormUrlEncodedContent(contentList);

                    var response = await httpClient.SendAsync(request);
                    var resultContent = await response.Content.ReadAsStringAsync();

                    if (string.IsNullOrWhiteSpace(resultContent))
                    {
                        return new JObject
                        {
                            ["result"] = false
                        };
                    }

                    return JObject.Parse(resultContent);
                }
            }
        }

        /// <summary>
        /// Awaits the preflight for up to two hours and throws only on transport failure or
        /// timeout, because the response body is drained and the status is not checked.
        /// </summary>
        public async Task RunTrainingPreflight(string projectId, object parameters)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromHours(2);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;

                using (var request = new HttpRequestMessage(new HttpMethod("POST"), $"{BASE_URL}/api/v1/ai_train_preflight"))
                {
                    var contentList = new List<KeyValuePair<string, string>>();
                    contentList.Add(new KeyValuePair<string, string>("projectId", projectId ?? ""));
                    // The preflight has no separate job id, so the project id is sent as the jobId
                    // too, with null becoming an empty string in both fields.
                    contentList.Add(new KeyValuePair<string, string>("jobId", projectId ?? ""));
                    // A null parameters value is serialized from an empty object, so the backend
                    // receives "{}".
                    contentList.Add(new KeyValuePair<string, string>("parameterCfg", JsonConvert.SerializeObject(parameters ?? new object())));
                    request.Content = new FormUrlEncodedContent(contentList);

                    var response = await httpClient.SendAsync(request);
                    await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// Builds the argument list for the import script. ArgumentList quotes each entry, so a
        /// path with spaces stays one argument. For example, scene 2 and "C:\x y.tif" give main.py,
        /// import, --file_id=&lt;guid&gt;, --filename=C:\x y.tif, --scene=2.
        /// </summary>
        private static void SetImportArguments(ProcessStartInfo info, Guid fileId, string filename, int scene)
        {
            info.ArgumentList.Add("main.py");
            info.ArgumentList.Add("import");
            info.ArgumentList.Add($"--file_id={fileId}");
            info.ArgumentList.Add($"--filename={filename}");
            info.ArgumentList.Add($"--scene={scene}");
        }

        /// <summary>
        /// Runs one import process for a file and scene. Although the method is async, WaitForExit
        /// blocks the calling thread until the script ends. Stdout lines without the "[MESSAGE]"
        /// marker are ignored here, unlike the two multi-process variants.
        /// </summary>
        public async Task ImportImage(Guid fileId, string filename, int scene = 0, IClientProxy clientProxy = null)
        {
            using (Process p = new Process())
            {
                ProcessStartInfo info = new ProcessStartInfo();

                // Windows runs the configured interpreter from a working directory relative to the
                // current directory. Other platforms use python3.7 and a fixed absolute directory,
                // so the relative main.py argument resolves in both cases.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    info.FileName = Path.GetFullPath(PYTHON_PATH);
                    info.WorkingDirectory = "modules/beltador/";
                }
                else
                {
                    info.FileName = "python3.7";
                    info.WorkingDirectory = "/app/BELTADOR-KIT/modules/beltador/";
                }


                SetImportArguments(info, fileId, filename, scene);
                // Redirecting stdout and stderr requires UseShellExecute to be false; otherwise
                // Start throws.
                info.RedirectStandardError = true;
                info.RedirectStandardOutput = true;
                info.UseShellExecute = false;
                // Runs for each stdout line on a pool thread. The marker is removed wherever it
                // occurs and the rest must be ProgressVo JSON; for example "[MESSAGE]{...}" is
                // parsed from "{...}". A null line marks end of stream and is skipped.
                p.OutputDataReceived += async (sender, e) =>
                {
                    if (string.IsNullOrEmpty(e.Data))
                    {
                        return;
                    }

                    if (e.Data.Contains("[MESSAGE]"))
                    {
                       
                        ProgressVo progress = JsonConvert.DeserializeObject<ProgressVo>(e.Data.Replace("[MESSAGE]", ""));
                        if (clientProxy != null)
                        {
                            await clientProxy.SendAsync("Progress", progress);
                        }
                    }
                };
                p.StartInfo = info;
                // BeginOutputReadLine may only be called after Start, and the handler must be
                // attached before lines arrive.
                p.Start();

                p.BeginOutputReadLine();
                // Stderr is read while the process runs, so a full pipe never blocks it.
                var errorOutput = p.StandardError.ReadToEndAsync();

                // The parameterless WaitForExit also waits for the asynchronous stdout reader to
                // reach end of stream, so every line has been handed to the handler before the
                // exit code is read.
                p.WaitForExit();
                int exitCode = p.ExitCode;
                if (exitCode == 0)
                {
                    // Termination with 0 = success
                    return;
                }
                else if (exitCode == -1)
                {
                    // User abort. Processing is still ongoing. Output will be nonsense.
                    return;
                }
                else 
                {
                    // Process has failed
                    // Stderr is used only for exit codes other than 0 and -1. The whole text
                    // goes to the log and to clients as a single "Error" message.
                    string errorText = await errorOutput;
                    // The entire stderr text is logged as one error entry.
                    Logger.Error(errorText);
                    if (clientProxy != null)
                    {
                        await clientProxy.SendAsync("Error", errorText);
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Starts one import process per file id, all running at once, then collects their results
        /// in start order. filePathCollection and scene are indexed in step with fileIdCollection
        /// and must be at least as long, or the first loop throws IndexOutOfRangeException after
        /// some processes have already started.
        /// </summary>
        public async Task ImportMultiImage(Guid[] fileIdCollection, string[] filePathCollection, int[] scene, IClientProxy clientProxy = null)
        {
            int idx;
            idx = 0;
            // Both arrays are sized by the id count and share the index idx with the two input
            // arrays.
            Process[] p = new Process[fileIdCollection.Length];
            var errorOutputs = new Task<string>[fileIdCollection.Length];
            foreach (Guid fileId in fileIdCollection)
            {
                // Declared inside the loop, so each process's handler closes over its own
                // accumulator instead of sharing one string.
                string std_out = "";

                string filename = filePathCollection[idx];

                p[idx] = new Process();

                ProcessStartInfo info = new ProcessStartInfo();


                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    info.FileName = Path.GetFullPath(PYTHON_PATH);
                    info.WorkingDirectory = Path.Combine("modules", "beltador");
                }
                else
                {
                    info.FileName = "python3.7";
                    info.WorkingDirectory = "/app/BELTADOR-KIT/modules/beltador/";
                }
                SetImportArguments(info, fileId, filename, scene[idx]);

                info.RedirectStandardError = true;
                info.RedirectStandardOutput = true;
                info.UseShellExecute = false;

                p[idx].OutputDataReceived += async (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        if (e.Data.Contains("[MESSAGE]"))
                        {
                           
                            ProgressVo progress = JsonConvert.DeserializeObject<ProgressVo>(e.Data.Replace("[MESSAGE]", ""));
                            if (clientProxy != null)
                            {
                                await clientProxy.SendAsync("Progress", progress);
                            }
                        }
                        else
                        {
                            // Plain stdout lines, unlike marked ones, are also logged at Info
                            // level and forwarded to the client as "StandardOutput".
                            std_out = std_out + e.Data + "\n";

                            Logger.Info(e.Data);
                            if (clientProxy != null)
                            {
                                await clientProxy.SendAsync("StandardOutput", e.Data);
                            }
                        }
                    }
                };
                p[idx].StartInfo = info;
                p[idx].Start();

                p[idx].BeginOutputReadLine();
                // Stderr reading starts right after each process starts, so every child's pipe
                // keeps draining while the later ones are launched and awaited.
                errorOutputs[idx] = p[idx].StandardError.ReadToEndAsync();
                idx++;
            }

            // The second pass waits in start order, so a process that finishes early is still
            // examined only after all earlier ones have exited.
            idx = 0;
            foreach (Guid fileId in fileIdCollection)
            {

                p[idx].WaitForExit();
                int exitCode = p[idx].ExitCode;
                if (exitCode == 0)
                {
                    // Termination with 0 = success
                }
                else if (exitCode == -1)
                {
                    // User abort. Processing is still ongoing. Output will be nonsense.
                    Array.ForEach(p, process => process.Dispose());
                    return;
                }
                else
                {
                    // Process has failed
                    string errorText = await errorOutputs[idx];
                    // A failure of one file does not stop the loop: each failing process logs and
                    // sends its own "Error" message, and the rest are still awaited.
                    Logger.Error(errorText);
                    if (clientProxy != null)
                    {
                        await clientProxy.SendAsync("Error", errorText);
                    }
                }
                // Disposed only after its exit code has been read, because ExitCode is unavailable
                // on a disposed Process.
                p[idx].Dispose();
                idx++;
            }

            return;
        }

        /// <summary>
        /// Launches several processes with identical arguments for one file and scene. The count is
        /// ProcessorCount/2 - 1 in integer division when that exceeds 1, and 1 otherwise. For
        /// example, 16 cores give 7 processes, 6 cores give 2, and 4, 3 or 2 cores give 1.
        /// </summary>
        public async Task ImportImageMultiThread(Guid fileId, string filename, int scene = 0, IClientProxy clientProxy = null)
        {
            int numberMultiprocesses = 1;
            if (Environment.ProcessorCount / 2 - 1 > 1)
            {
                numberMultiprocesses = Environment.ProcessorCount / 2 - 1;
            }

            Process[] p = new Process[numberMultiprocesses];
            var errorOutputs = new Task<string>[numberMultiprocesses];

            for (int i = 0; i < numberMultiprocesses; i++)
            {
                // Each iteration captures its own accumulator, as in ImportMultiImage.
                string std_out = "";

                p[i] = new Process();

                ProcessStartInfo info = new ProcessStartInfo();


                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    info.FileName = Path.GetFullPath(PYTHON_PATH);
                    info.WorkingDirectory = Path.Combine("modules", "beltador");
                }
                else
                {
                    info.FileName = "python3.7";
                    info.WorkingDirectory = "/app/BELTADOR-KIT/modules/beltador/";
                }
                SetImportArguments(info, fileId, filename, scene);

                info.RedirectStandardError = true;
                info.RedirectStandardOutput = true;
                info.UseShellExecute = false;

                p[i].OutputDataReceived += async (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        if (e.Data.Contains("[MESSAGE]"))
                        {
                            ProgressVo progress = JsonConvert.DeserializeObject<ProgressVo>(e.Data.Replace("[MESSAGE]", ""));
                            if (clientProxy != null)
                            {
                                await clientProxy.SendAsync("Progress", progress);
                            }
                        }
                        else
                        {
                            std_out = std_out + e.Data + "\n";

                            Logger.Info(e.Data);
                            if (clientProxy != null)
                            {
                                await clientProxy.SendAsync("StandardOutput", e.Data);
                            }
                        }
                    }
                };
                p[i].StartInfo = info;
                p[i].Start();

                p[i].BeginOutputReadLine();
                // As in the other import paths, stderr is drained concurrently so that a child
                // writing a lot of error text cannot block on a full pipe.
                errorOutputs[i] = p[i].StandardError.ReadToEndAsync();
            }

            // Waits on the processes in start order, applying the same exit-code rules as
            // ImportMultiImage.
            for (int i = 0; i < numberMultiprocesses; i++)
            {

                p[i].WaitForExit();
                int exitCode = p[i].ExitCode;
                if (exitCode == 0)
                {
                    // Termination with 0 = success

                }
                else if (exitCode == -1)
                {
                    // User abort. Processing is still ongoing. Output will be nonsense.
                    Array.ForEach(p, process => process.Dispose());
                    // An exit code of -1 from any process ends the wait early; the Process objects
                    // are disposed but no child is stopped.
                    return;
                }
                else
                {
                    // Process has failed
                    string errorText = await errorOutputs[i];
                    Logger.Error(errorText);
                    if (clientProxy != null)
                    {
                        await clientProxy.SendAsync("Error", errorText);
                    }
                }
                // Each process is disposed after its exit code has been handled, so all are
                // released when every process succeeds or fails without -1.
                p[i].Dispose();
            }
        }

        /// <summary>
        /// Posts the file name, id and scene and deserializes the reply as ImageMeta. Failures
        /// propagate to the caller, since the catch only rethrows.
        /// </summary>
        public async Task<ImageMeta> GetMetaData(Guid fileId, string filename, int scene)
        {
            try
            {
                return await PostJsonRequest<ImageMeta>("/api/v1/meta_data",
                    new Dictionary<string, string> {
                        {"fn", filename },
                        {"id", fileId.ToString() }, 
                        {"scene",scene.ToString() },
                    }
                );
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Does not check the status; the body becomes whatever Newtonsoft.Json builds for it, such
        /// as a JObject for an object or a JArray for an array.
        /// </summary>
        public async Task<object> GetCudaStatus()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(20);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("GET"), $"{BASE_URL}/api/v1/cuda_status"))
                {
                    var response = await httpClient.SendAsync(request);

                    var resultContent = await response.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<object>(resultContent);
                }
            }
        }

        /// <summary>
        /// All four identifiers are sent as their ToString text, and the reply is returned untyped.
        /// </summary>
        public async Task<object> GetObjectPolygonBounds(Guid jobId, Guid fileId, int structureId, int polygonIndex)
        {
            return await PostJsonRequest<object>("/api/v1/object_polygon_bounds",
                new Dictionary<string, string>
                {
                    {"jobId", jobId.ToString()},
                    {"fileId", fileId.ToString()},
                    {"structureId", structureId.ToString()},
                    {"polygonIndex", polygonIndex.ToString()},
                });
        }

        /// <summary>
        /// queryOptions must not be null. Each bound and the result limit are sent in their
        /// ToString form, and errors from the request propagate.
        /// </summary>
        public async Task<object> GetAnnotations(Guid jobId, Guid fileId, QueryOptions queryOptions)
        {
            try
            {
                return await PostJsonRequest<object>("/api/v1/get_annotations",
                                    new Dictionary<string, string> {
                    { "jobId", jobId.ToString() },
                    { "fileId", fileId.ToString() },
                    { "minX", queryOptions.MinX.ToString()},
                    { "maxX", queryOptions.MaxX.ToString()},
                    { "minY", queryOptions.MinY.ToString()},
                    { "maxY", queryOptions.MaxY.ToString()},
                    { "maxResults", queryOptions.MaxResults.ToString()}
                    }
                );
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends only jobId when fileIds is null or empty, so the backend then decides the scope.
        /// Otherwise the ids are joined with commas, for example two GUIDs become "a,b" under the
        /// key fileIds.
        /// </summary>
        public async Task<object> GetAnnotationCounts(Guid jobId, IEnumerable<Guid> fileIds = null)
        {
            var parameters = new Dictionary<string, string>
            {
                { "jobId", jobId.ToString() }
            };

            if (fileIds != null)
            {
                var fileIdCollection = fileIds.Select(id => id.ToString()).ToArray();
                if (fileIdCollection.Length > 0)
                {
                    parameters["fileIds"] = string.Join(",", fileIdCollection);
                }
            }

            return await PostJsonRequest<object>("/api/v1/annotation_counts", parameters);
        }

        /// <summary>
        /// Common path for the typed POST calls: it gets the body text from PostStringRequest and
        /// deserializes it to T. A body of "null" yields the default value of T rather than an
        /// exception.
        /// </summary>
        private async Task<T> PostJsonRequest<T>(string endpoint, Dictionary<string, string> parameters)
        {
            try
            {
                string json = await PostStringRequest(endpoint, parameters);
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
        }

        /// <summary>
        /// Form-encodes the dictionary, waits up to 20 minutes and returns the body only for a 2xx
        /// status. Otherwise it throws a WebException carrying the endpoint and the error body; for
        /// example, a 404 with body "missing" gives "Error fetching from endpoint
        /// /api/v1/meta_data:\nmissing".
        /// </summary>
        private async Task<string> PostStringRequest(string endpoint, Dictionary<string, string> parameters)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(20);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("POST"), BASE_URL + endpoint))
                {
                    // Each key is looked up again in the same dictionary, so the form fields
                    // follow the dictionary's enumeration order.
                    request.Content = new FormUrlEncodedContent(
                        parameters.Keys.Select(c => new KeyValuePair<string, string>(c, parameters[c])));

                    var response = await httpClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        string details = await response.Content.ReadAsStringAsync();
                        throw new WebException($"Error fetching from endpoint {endpoint}:\n{details}");
                    }
                }
            }
        }

        /// <summary>
        /// No timeout is set, so the default 100 seconds applies. The status is not checked, and
        /// the reply is deserialized without a target type into JSON objects.
        /// </summary>
        public async Task<object> SpectralAnalysis(object spectralSettings, string webhookUrl)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("POST"), $"{BASE_URL}/api/v1/spectral_analysis"))
                {
                    var contentList = new List<KeyValuePair<string, string>>();
                    contentList.Add(new KeyValuePair<string, string>("webhookUrl", webhookUrl));
                    contentList.Add(new KeyValuePair<string, string>("spectralSettings", JsonConvert.SerializeObject(spectralSettings)));
                    request.Content = new FormUrlEncodedContent(contentList);

                    var response = await httpClient.SendAsync(request);

                    var resultContent = await response.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject(resultContent);
                }
            }
        }

        /// <summary>
        /// Sends the job, the webhook and the serialized export object, then reads and ignores the
        /// reply. Only transport errors or the default timeout surface as exceptions.
        /// </summary>
        public async Task PerformTileExport(string jobId, object tileExport, string webhookUrl)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(new HttpMethod("POST"), $"{BASE_URL}/api/v1/tileExport"))
                {
                    var contentList = new List<KeyValuePair<string, string>>();
                    contentList.Add(new KeyValuePair<string, string>("jobId", jobId));
                    contentList.Add(new KeyValuePair<string, string>("webhookUrl", webhookUrl));
                    contentList.Add(new KeyValuePair<string, string>("exportObject", JsonConvert.SerializeObject(tileExport)));
                    request.Content = new FormUrlEncodedContent(contentList);

                    var response = await httpClient.SendAsync(request);

                    var resultContent = await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// Sends a JSON body rather than a form and waits up to two minutes. A non-success status
        /// returns an empty array instead of throwing, so callers must treat a zero-length result
        /// as failure; connection errors still throw.
        /// </summary>
        public async Task<byte[]> ConvertDatasetNpyToPng(string npyPath)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(2);

                var payload = JsonConvert.SerializeObject(new { npy_path = npyPath });
                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                {
                    using (var response = await httpClient.PostAsync($"{BASE_URL}/api/v1/convert_npy_to_png", content))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return Array.Empty<byte>();
                        }

                        return await response.Content.ReadAsByteArrayAsync();
                    }
                }
            }
        }
    }
}
