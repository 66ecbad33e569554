/*
 * Carries a project id together with parameters typed as object, so any shape can pass.
 */
namespace ZalreBex.Models
{
    public class AITrainPayload
    {
        public object Parameters { get; set; }
        public string ProjectId { get; set; }
    }
}
