/*
 * Defines the message exchanged over the pipe, one JSON object per line. The properties are
 * snake_case so that Newtonsoft uses them unchanged as JSON keys. The factory methods build
 * outgoing messages from a SyncTask or from an error, always naming Rhino as the source.
 * ValidateFor decides whether an incoming message is compatible with this protocol and addressed
 * to this process and instance.
 */
using System;
using Newtonsoft.Json;

namespace PriviRo.SketchUpLiveSync
{
    public sealed class IpcMessage
    {
        public string protocol_version { get; set; }
        public string message_type { get; set; }
        public string task_id { get; set; }
        public string source_application { get; set; }
        public string source_version { get; set; }
        public int source_process_id { get; set; }
        public string source_instance_id { get; set; }
        public string target_application { get; set; }
        public int target_process_id { get; set; }
        public string target_instance_id { get; set; }
        public string file_path { get; set; }
        public string payload_type { get; set; }
        public string file_format { get; set; }
        public string file_version { get; set; }
        public long file_size { get; set; }
        public string file_hash { get; set; }
        public string source_unit { get; set; }
        public string created_time { get; set; }
        public string timestamp { get; set; }
        public string error_code { get; set; }
        public string error_message { get; set; }
        public ViewSyncData view_data { get; set; }

        /// <summary>
        /// Copies the task's identity and file metadata into a new message. The source is fixed as
        /// "Rhino" and the target as "SketchUp", whatever the task says. created_time is the task's
        /// creation time in round-trip "o" format, timestamp is the moment of building, and the
        /// error fields stay null.
        /// </summary>
        public static IpcMessage FromTask(string type, SyncTask task)
        {
            return new IpcMessage
            {
                protocol_version = SketchUpBridgeProtocol.Version,
                message_type = type,
                task_id = task.TaskId,
                source_application = "Rhino",
                source_version = task.SourceVersion,
                source_process_id = task.SourceProcessId,
                source_instance_id = task.SourceInstanceId,
                target_application = "SketchUp",
                target_process_id = task.TargetProcessId,
                target_instance_id = task.TargetInstanceId,
                file_path = task.FilePath,
                payload_type = task.PayloadType,
                file_format = task.FileFormat,
                file_version = task.FileVersion,
                file_size = task.FileSize,
                file_hash = task.FileHash,
                source_unit = task.SourceUnit,
                created_time = task.CreatedAt.ToString("o"),
                timestamp = DateTimeOffset.UtcNow.ToString("o"),
                view_data = task.View
            };
        }

        /// <summary>
        /// Same as FromTask, but error_code and error_message are filled only when the task carries
        /// an Error.
        /// </summary>
        public static IpcMessage StatusFromTask(string type, SyncTask task)
        {
            var message = FromTask(type, task);
            if (task.Error != null)
            {
                message.error_code = task.Error.Code;
                message.error_message = task.Error.Message;
            }
            return message;
        }

        /// <summary>
        /// Checks run in a fixed order: protocol version, the hello exemption, presence of
        /// target_instance_id, then the application, process and instance match. Each error text is
        /// "code: detail", and IpcServer splits it at the first colon. The application name is
        /// compared ignoring case, while the instance id must match exactly, so "rhino" passes but
        /// an instance id differing only in case fails.
        /// </summary>
        public bool ValidateFor(string currentApplication, int currentProcessId, string currentInstanceId, out string error)
        {
            if (!SketchUpBridgeProtocol.IsCompatible(protocol_version))
            {
                error = SyncErrorCode.ProtocolMismatch + ": unsupported protocol version " + protocol_version;
                return false;
            }
            // A hello passes with only a compatible protocol version, and no target identity is
            // required.
            if (string.Equals(message_type, SketchUpBridgeProtocol.TypeHello, StringComparison.Ordinal))
            {
                error = null;
                return true;
            }
            if (string.IsNullOrWhiteSpace(target_instance_id))
            {
                error = SyncErrorCode.TargetIdentityMissing + ": task is missing target_instance_id";
                return false;
            }
            if (!string.Equals(target_application, currentApplication, StringComparison.OrdinalIgnoreCase)
                || target_process_id != currentProcessId
                || !string.Equals(target_instance_id, currentInstanceId, StringComparison.Ordinal))
            {
                error = SyncErrorCode.TargetIdentityMismatch + ": task targets " + target_application + "#" + target_process_id + "#" + target_instance_id + ", current is " + currentApplication + "#" + currentProcessId + "#" + currentInstanceId;
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// An error reply for a request that got no answer from the other side; it carries the
        /// request's task_id.
        /// </summary>
        public static IpcMessage CreateError(string taskId, string errorMessage)
        {
            // Not tied to any task: the source process and instance come from SyncRuntime, the
            // target fields stay unset, and error_code is always IpcFailed.
            return new IpcMessage
            {
                protocol_version = SketchUpBridgeProtocol.Version,
                message_type = SketchUpBridgeProtocol.TypeError,
                task_id = taskId,
                source_application = "Rhino",
                source_process_id = SyncRuntime.ProcessId,
                source_instance_id = SyncRuntime.InstanceId,
                created_time = DateTimeOffset.UtcNow.ToString("o"),
                timestamp = DateTimeOffset.UtcNow.ToString("o"),
                error_code = SyncErrorCode.IpcFailed,
                error_message = errorMessage
            };
        }

        /// <summary>
        /// Defers to the protocol helper, which is given the explicit format, the file path and the
        /// payload type.
        /// </summary>
        public string EffectiveFileFormat()
        {
            return SketchUpBridgeProtocol.EffectiveFileFormat(file_format, file_path, payload_type);
        }
    }
}
