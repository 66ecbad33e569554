/*
 * Declares the asynchronous contract for a service covering image import, scene and metadata
 * queries, thumbnails, annotations, AI model metadata and training, analysis runs and tile export.
 * Most members return Tasks, and several return dynamic or JObject results whose shape the
 * interface leaves open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalreBex.Models;
using ZalreBex.Services;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;

namespace ZalreBex.Services
{
    public interface IPythonService
    {
        Task<bool> IsRunning();

        Task<List<string>> GetSupportedImageFormats();

        Task<int> GetNumberOfScenes(string filename);

        Task<string[]> GetSceneNames(string filename);

        Task<string> ExportGallery(Guid projectId, Guid fileId);

        Task<JsonResponse> GetAIModelMetadata(string model_path, bool online);

        Task<JsonResponse> UpdateAIModelStructureIndices(string model_path, string model_name, string version_label, int[] structure_indices);

        Task<JsonResponse> UpdateAIModelInferenceOption(string model_path, string model_name, string version_label, string option, bool value);

        /// <summary>
        /// This is the only synchronous void member, so callers get no Task to await.
        /// </summary>
        void InitPythonModules();

        Task TrainAIModel(string jobId, AITrainPayload cfg, string webhookUrl);
        /// <summary>
        /// Callers that omit the flag pass false for abortDataset.
        /// </summary>
        Task StopTrainAIModel(bool abortDataset = false);

        Task<JObject> GetAiTrainingAlive();

        Task<JObject> FinalizeDiscontinuedTrain(string projectId);

        Task RunTrainingPreflight(string projectId, object parameters);

        Task<byte[]> GetThumbnail(Guid id, string filename, int scene);

        Task<ImageMeta> GetMetaData(Guid fileId, string filename, int scene);

        Task<dynamic> GetCudaStatus();

        Task<dynamic> GetAnnotations(Guid jobId, Guid fileId, QueryOptions queryOptions);

        /// <summary>
        /// Callers may omit fileIds, in which case null is passed.
        /// </summary>
        Task<dynamic> GetAnnotationCounts(Guid jobId, IEnumerable<Guid> fileIds = null);

        Task<dynamic> GetObjectPolygonBounds(Guid jobId, Guid fileId, int structureId, int polygonIndex);

        /// <summary>
        /// IClientProxy is the SignalR handle for sending messages to connected clients, so an
        /// implementation can send them messages during the import.
        /// </summary>
        Task ImportImage(Guid fileId, string filename, int scene, IClientProxy clientProxy);

        Task ImportMultiImage(Guid[] fileIdCollection, string[] filePathCollection, int[] scene, IClientProxy clientProxy);

        Task ImportImageMultiThread(Guid fileId, string filename, int scene, IClientProxy clientProxy);

        /// <summary>
        /// Unlike TrainAIModel and PerformTileExport, which return a bare Task, this member returns
        /// an IAMResult.
        /// </summary>
        Task<IAMResult> InstantAnalysis(string jobId, InstantAnalysisConfig cfg, string webhookUrl);

        Task<dynamic> SpectralAnalysis(dynamic spectralSettings, string webhookUrl);

        Task PerformTileExport(string jobId, dynamic tileExport, string webhookUrl);

        Task<byte[]> ConvertDatasetNpyToPng(string npyPath);
    }
}
