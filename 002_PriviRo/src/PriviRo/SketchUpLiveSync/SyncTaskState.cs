namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// 同步任务状态
    /// </summary>
    public enum SyncTaskState
    {
        /// <summary>
        /// Numbered from zero in order; an unset field means Created.
        /// </summary>
        Created,
        Exporting,
        Ready,
        RequestSent,
        Accepted,
        Importing,
        Success,
        Failed,
        Timeout,
        Finalized
    }
}
