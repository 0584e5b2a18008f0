namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// 同步任务状态
    /// </summary>
    public enum SyncTaskState
    {
        /// <summary>
        /// Numbered from zero in order; an unset field means Submitted.
        /// </summary>
        Submitted,
        Preparing,
        Ready,
        Delivered,
        Received,
        Importing,
        Succeeded,
        Failed,
        TimedOut,
        Finalized,
        ExportFailed,
        ImportFailed,
        Cancelled
    }

    public static class SyncTaskStateExtensions
    {
        /// <summary>
        /// The final states: nothing leaves them.
        /// </summary>
        public static bool IsTerminal(this SyncTaskState state)
        {
            return state == SyncTaskState.Succeeded || state == SyncTaskState.ExportFailed || state == SyncTaskState.ImportFailed || state == SyncTaskState.Cancelled || state == SyncTaskState.TimedOut;
        }
    }
}
