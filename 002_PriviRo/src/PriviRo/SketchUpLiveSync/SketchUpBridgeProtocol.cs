using System;
using System.IO;

namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// The protocol spoken with the SketchUp bridge extension: its version and message types.
    /// </summary>
    public static class SketchUpBridgeProtocol
    {
        public const string Version = "1.0";

        public const string TypeHello = "HELLO";
        public const string TypeHelloAck = "HELLO_ACK";
        public const string TypeStatus = "STATUS";
        public const string TypeStatusQuery = "STATUS_QUERY";
        public const string TypeError = "ERROR";
        public const string TypeExportRequest = "EXPORT_REQUEST";
        public const string TypeSelectionUpdate = "SELECTION_UPDATE";
        public const string TypeViewUpdate = "VIEW_UPDATE";
        public const string TypeViewportUpdate = "VIEWPORT_UPDATE";

        /// <summary>
        /// Versions with the same major number are compatible; a missing version is not.
        /// </summary>
        public static bool IsCompatible(string protocolVersion)
        {
            if (string.IsNullOrWhiteSpace(protocolVersion))
            {
                return false;
            }
            return string.Equals(protocolVersion.Trim().Split('.')[0], Version.Split('.')[0], StringComparison.Ordinal);
        }

        /// <summary>
        /// View and viewport updates carry a camera and no file.
        /// </summary>
        public static bool IsViewMessage(string messageType)
        {
            return string.Equals(messageType, TypeViewUpdate, StringComparison.Ordinal)
                || string.Equals(messageType, TypeViewportUpdate, StringComparison.Ordinal);
        }

        /// <summary>
        /// The stated format wins, then the file's extension, then the payload type's format.
        /// </summary>
        public static string EffectiveFileFormat(string fileFormat, string filePath, string payloadType)
        {
            if (!string.IsNullOrWhiteSpace(fileFormat))
            {
                return fileFormat.Trim();
            }
            var extension = string.IsNullOrWhiteSpace(filePath) ? string.Empty : Path.GetExtension(filePath).TrimStart('.');
            if (extension.Length > 0)
            {
                return extension.ToLowerInvariant();
            }
            return string.Equals(payloadType, SyncPayloadType.Model3dm, StringComparison.OrdinalIgnoreCase) ? "3dm" : payloadType;
        }

        public static string MessageBridgeStatus()
        {
            return "SketchUp bridge protocol " + Version + " listening";
        }
    }

    public static class SyncPayloadType
    {
        public const string Model3dm = "Model3dm";
    }

    public static class SyncStages
    {
        public const string Import = "Import";
    }
}
