/*
 * Collects the sync error codes as string constants, each spelled as its own name in upper case
 * with underscores between words. Because they are const, other assemblies compile the text in, so
 * changing a value needs them rebuilt.
 */
using System;

namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// 统一错误码
    /// </summary>
    public static class SyncErrorCode
    {
        public const string InvalidRequest = "INVALID_REQUEST";
        public const string NoTargetInstance = "NO_TARGET_INSTANCE";
        public const string TargetExited = "TARGET_EXITED";
        public const string FileNotFound = "FILE_NOT_FOUND";
        public const string FileNotReady = "FILE_NOT_READY";
        public const string FileChanged = "FILE_CHANGED";
        public const string ExportFailed = "EXPORT_FAILED";
        /// <summary>
        /// Same text as the matching message type constant, so the bare string alone cannot tell
        /// the two apart.
        /// </summary>
        public const string ImportFailed = "IMPORT_FAILED";
        public const string Busy = "BUSY";
        public const string IpcFailed = "IPC_FAILED";
        public const string Timeout = "TIMEOUT";
        public const string NoDocument = "NO_DOCUMENT";
        public const string Exception = "EXCEPTION";

        public const string UnsupportedProjection = "UNSUPPORTED_PROJECTION";
        public const string InvalidViewData = "INVALID_VIEW_DATA";
        public const string UnsupportedVersion = "UNSUPPORTED_VERSION";
        public const string UnsupportedFormat = "UNSUPPORTED_FORMAT";
        public const string UnsafeFilePath = "UNSAFE_FILE_PATH";

        /// <summary>
        /// The identity codes separate a missing target identity from one that does not match.
        /// </summary>
        public const string ProtocolMismatch = "PROTOCOL_MISMATCH";
        public const string TargetIdentityMissing = "TARGET_IDENTITY_MISSING";
        public const string TargetIdentityMismatch = "TARGET_IDENTITY_MISMATCH";
    }
}
