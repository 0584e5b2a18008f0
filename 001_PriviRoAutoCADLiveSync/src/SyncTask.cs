using System;
using System.Globalization;
using System.IO;

namespace PriviRo.AutoCADLiveSync
{
    /// <summary>
    /// One transfer in either direction. State holds the last message type seen for it, or
    /// "REQUEST_SENT" until the receiver answers.
    /// </summary>
    internal sealed class SyncTask
    {
        public string TaskId { get; set; }
        public string SourceApplication { get; set; }
        public string SourceVersion { get; set; }
        public int SourceProcessId { get; set; }
        public string SourceInstanceId { get; set; }
        public string TargetApplication { get; set; }
        public int TargetProcessId { get; set; }
        public string TargetInstanceId { get; set; }
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        public string FileHash { get; set; }
        public string SourceUnit { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime LastStateTime { get; set; }
        public string State { get; set; }

        /// <summary>
        /// Task ids name the task folders, so they hold only letters and digits.
        /// </summary>
        public static string CreateTaskId()
        {
            return DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Called after the request's file was found. A request without a size takes the file's
        /// length at acceptance, so the import still notices a file that changes afterwards.
        /// </summary>
        public static SyncTask FromRequest(IpcMessage message)
        {
            DateTime created;
            return new SyncTask
            {
                TaskId = message.task_id,
                SourceApplication = message.source_application,
                SourceVersion = message.source_version,
                SourceProcessId = message.source_process_id,
                SourceInstanceId = message.source_instance_id,
                TargetApplication = message.target_application,
                TargetProcessId = message.target_process_id,
                TargetInstanceId = message.target_instance_id,
                FilePath = message.file_path,
                FileSize = message.file_size > 0 ? message.file_size : new FileInfo(message.file_path).Length,
                FileHash = message.file_hash,
                SourceUnit = message.source_unit,
                CreatedTime = DateTime.TryParse(message.created_time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created) ? created.ToUniversalTime() : DateTime.UtcNow,
                LastStateTime = DateTime.UtcNow,
                State = "IMPORT_ACCEPTED"
            };
        }
    }
}
