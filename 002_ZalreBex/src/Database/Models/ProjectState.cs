/*
 * Fixed string values for a project's state, so every stored or compared state shares one
 * spelling, for example "pending_baseroi" for PendingBaseRoi.
 */
namespace ZalreBex.Database.Models
{
    public static class ProjectState
    {
        public const string Creating = "creating";
        public const string Error = "error";
        public const string Ready = "ready";
        public const string Pending = "pending";
        public const string PendingBaseRoi = "pending_baseroi";
        public const string Timed = "timed";
        public const string Running = "running";
        public const string Success = "success";
        public const string Cancel = "cancel";
    }
}
