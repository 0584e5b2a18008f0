namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// 消息类型常量
    /// </summary>
    public static class MessageTypes
    {
        // 文件同步消息类型
        public const string ImportRequest = "IMPORT_REQUEST";
        public const string ImportAccepted = "IMPORT_ACCEPTED";
        public const string Importing = "IMPORTING";
        public const string ImportSuccess = "IMPORT_SUCCESS";
        /// <summary>
        /// Same text as SyncErrorCode.ImportFailed; check which field holds it before matching.
        /// </summary>
        public const string ImportFailed = "IMPORT_FAILED";

        // Viewport 同步消息类型
        public const string ViewSyncRequest = "VIEW_SYNC_REQUEST";
        /// <summary>
        /// These consts are compiled into callers, so changing any text needs callers rebuilt.
        /// </summary>
        public const string ViewSyncAccepted = "VIEW_SYNC_ACCEPTED";
        public const string ViewSyncApplied = "VIEW_SYNC_APPLIED";
        public const string ViewSyncFailed = "VIEW_SYNC_FAILED";
    }
}
