using System;
using System.Diagnostics;
using System.IO;

namespace PriviRo.AutoCADLiveSync
{
    /// <summary>
    /// Property names are the JSON keys on the wire, the same ones the Rhino plug-in's pipe
    /// messages use, so renaming one changes the protocol seen by the other application.
    /// </summary>
    internal sealed class IpcMessage
    {
        public const string ProtocolVersion = "1.1";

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
        public string file_format { get; set; }
        public long file_size { get; set; }
        public string file_hash { get; set; }
        public string source_unit { get; set; }
        public string created_time { get; set; }
        public string timestamp { get; set; }
        public string error_code { get; set; }
        public string error_message { get; set; }

        /// <summary>
        /// The reply is addressed back to the sender: its source ids become the target ids, and the
        /// ids it was sent to become the source ids. request may be null for an empty message.
        /// </summary>
        public static IpcMessage Reply(string messageType, IpcMessage request, string errorCode, string errorMessage)
        {
            return new IpcMessage
            {
                protocol_version = ProtocolVersion,
                message_type = messageType,
                task_id = request != null ? request.task_id : null,
                source_application = "AutoCAD",
                source_process_id = Process.GetCurrentProcess().Id,
                source_instance_id = request != null ? request.target_instance_id : null,
                target_application = request != null ? request.source_application : null,
                target_process_id = request != null ? request.source_process_id : 0,
                target_instance_id = request != null ? request.source_instance_id : null,
                created_time = DateTime.UtcNow.ToString("o"),
                timestamp = DateTime.UtcNow.ToString("o"),
                error_code = errorCode,
                error_message = errorMessage
            };
        }

        /// <summary>
        /// Status of an incoming task, sent back to the instance that requested it; this AutoCAD is
        /// the task's target, so the task's target ids are the status's source.
        /// </summary>
        public static IpcMessage Status(string messageType, SyncTask task, string errorCode, string errorMessage)
        {
            return new IpcMessage
            {
                protocol_version = ProtocolVersion,
                message_type = messageType,
                task_id = task.TaskId,
                source_application = "AutoCAD",
                source_process_id = task.TargetProcessId,
                source_instance_id = task.TargetInstanceId,
                target_application = task.SourceApplication,
                target_process_id = task.SourceProcessId,
                target_instance_id = task.SourceInstanceId,
                file_path = task.FilePath,
                file_size = task.FileSize,
                file_hash = task.FileHash,
                created_time = task.CreatedTime.ToString("o"),
                timestamp = DateTime.UtcNow.ToString("o"),
                error_code = errorCode,
                error_message = errorMessage
            };
        }

        /// <summary>
        /// Builds an outgoing request from one of this instance's tasks. created_time keeps the
        /// task's creation time and timestamp is the send time, both in round-trip "o" format.
        /// </summary>
        public static IpcMessage FromTask(string messageType, SyncTask task)
        {
            return new IpcMessage
            {
                protocol_version = ProtocolVersion,
                message_type = messageType,
                task_id = task.TaskId,
                source_application = task.SourceApplication,
                source_version = task.SourceVersion,
                source_process_id = task.SourceProcessId,
                source_instance_id = task.SourceInstanceId,
                target_application = task.TargetApplication,
                target_process_id = task.TargetProcessId,
                target_instance_id = task.TargetInstanceId,
                file_path = task.FilePath,
                file_format = "dwg",
                file_size = task.FileSize,
                file_hash = task.FileHash,
                source_unit = task.SourceUnit,
                created_time = task.CreatedTime.ToString("o"),
                timestamp = DateTime.UtcNow.ToString("o")
            };
        }

        /// <summary>
        /// file_format when given, else the file extension, lower-cased without the dot.
        /// </summary>
        public string EffectiveFormat()
        {
            string format = !string.IsNullOrWhiteSpace(file_format) ? file_format : Path.GetExtension(file_path ?? string.Empty);
            return format.Trim().TrimStart('.').ToLowerInvariant();
        }
    }
}
