/*
 * Contract for a language-model backend covering status, catalog, starting and cancelling a
 * download, model selection and agent chat, each answering with a JSON object.
 */
namespace ZalreBex.Services
{
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;

    public interface ILlmService
    {
        Task<JObject> GetStatus();
        Task<JObject> GetCatalog();
        Task<JObject> StartDownload(string modelId);
        Task<JObject> CancelDownload();
        Task<JObject> SelectModel(string modelId);
        Task<JObject> Chat(string agentId, JToken messages, JToken extraContext);
    }
}
