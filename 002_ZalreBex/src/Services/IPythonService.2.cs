using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;
using ZalreBex.Models;
using ZalreBex.Services.Python;

namespace ZalreBex.Services
{
    public interface IPythonService{

        Task<bool> IsRunning();
        Task<List<string>> GetSupportedImageFormats();
        Task<int> GetNumberOfScenes(string filename);
        Task<string[]> GetSceneNames(string filename);


        //**************************************************//
        //********************* EXPORT *********************//

        Task<string> ExportGallery(Guid projectId, Guid fileId);

        //**************************************************//
        //********************* AI Phase *******************//

        Task<JsonResponse> GetAIModelMetadata(string model_path, bool online);

        Task<JsonResponse> UpdateAIModelStructureIndices(string model_path, string model_name, string version_label, int[] structure_indices);

        Task<JsonResponse> UpdateAIModelInferenceOption(string model_path, string model_name, string version_label, string option, bool value);
        /// <summary>
        /// The only member returning void, so callers cannot await it or observe failures through a
        /// Task.
        /// </summary>
        void InitPythonModules();

        /// <summary>
        /// jobId is a string here, unlike the Guid jobId taken by the annotation queries.
        /// </summary>
        Task TrainAIModel(string jobId, AITrainPayload cfg, string webhookUrl);

        Task StopTrainAIModel(bool abortDataset = false); //Cancel Dataset Generate and Cancel Training
        Task<JObject> GetAiTrainingAlive();
        Task<JObject> FinalizeDiscontinuedTrain(string projectId); //We get this if dataset is discontinued but still generated

        //**************************************************//
        //********************* VIEWER *********************//
        Task RunTrainingPreflight(string projectId, dynamic parameters);

        Task<byte[]> GetThumbnail(Guid id, string filename, int scene);
        Task<ImageMeta> GetMetaData(Guid fileId, string filename, int scene);
        Task<object> GetCudaStatus();
        Task<dynamic> GetAnnotations(Guid jobId, Guid fileId, QueryOptions queryOptions);
        Task<dynamic> GetAnnotationCounts(Guid jobId, System.Collections.Generic.IEnumerable<Guid> fileIds = null);
        Task<dynamic> GetObjectPolygonBounds(Guid jobId, Guid fileId, int structureId, int polygonIndex);
        /// <summary>
        /// The Task carries no value; anything reported back has to go through the SignalR client
        /// proxy passed in.
        /// </summary>
        Task ImportImage(Guid fileId, string filename, int scene, IClientProxy clientProxy);
        /// <summary>
        /// These are parallel arrays with no pairing type, so the signature does not enforce
        /// matching lengths or order.
        /// </summary>
        Task ImportMultiImage(Guid[] fileIdCollection, string[] filePathCollection, int[] scene, IClientProxy clientProxy);

        Task ImportImageMultiThread(Guid fileId, string filename, int scene, IClientProxy clientProxy);
        Task<IAMResult> InstantAnalyis(string jobId, InstantAnalysisConfig cfg, string webhookUrl);
        Task<object> SpectralAnalysis(dynamic spectralSettings, string webhookUrl);

        Task PerformTileExport(string jobId, dynamic tileExport, string webhookUrl);

        Task<byte[]> ConvertDatasetNpyToPng(string npyPath); // IMAGE CONVERSION
    }

}
