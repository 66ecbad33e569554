/*
 * Contract for training jobs: register a job under an id with its payload, user and project; mark
 * it failed; report scheduler state.
 */
namespace ZalreBex.Services
{
    using ZalreBex.Database.Models;
    using ZalreBex.Models;

    public interface IAITrainingSchedulerService
    {
        string RegisterJob(string jobId, AITrainPayload cfg, User user, Project project);
        void MarkJobFailed(string jobId);
        object GetSchedulerState();
    }
}
