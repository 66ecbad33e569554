/*
 * Contract for managing custom AI models: listing them, adding and deleting them by path, and
 * resolving the source paths of selected models. It also covers reading GPU usage and model
 * metrics asynchronously. Add, delete and resolve report their outcome through
 * AIValidationResponse.
 */
namespace ZalreBex.Services
{
    using System.Linq;
    using ZalreBex.Database.Models;
    using ZalreBex.Models;

    public interface IAIService
    {
        IQueryable<ZalreBex.Database.Models.AIModel> GetCustomAIModel();
        AIValidationResponse AddCustomAIModel(string verifiedAIModel, string customModelPath);
        AIValidationResponse DeleteCustomAIModel(string selectedAIModel, string modelPath);
        AIValidationResponse GetSelectedModelSourcepath(string[] selectedAIModel, string customModelPath);
        System.Threading.Tasks.Task<object> GetGpuUsage();
        System.Threading.Tasks.Task<object> GetModelMetrics(string modelName, string version, string customModelPath);
    }
}
