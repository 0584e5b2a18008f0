/*
 * Writes timestamped lines to one log file per UTC day under SyncRuntime.LogDir and echoes each
 * message to the console. A single lock serializes writing and cleanup across threads, and every
 * Log call also deletes expired daily files.
 */
using System;
using System.IO;
using System.Text;

namespace PriviRo.SketchUpLiveSync
{
    public static class Logger
    {
        private static readonly object SyncRoot = new object();
        private const int DefaultRetentionDays = 3;

        /// <summary>
        /// Age is counted in whole days between UTC calendar dates of the last write. With the
        /// default of 3, a file last written on day N is kept through day N+2 and deleted on day
        /// N+3. Files that fail to delete are skipped silently, and the return value counts only
        /// deleted files.
        /// </summary>
        public static int CleanupOldLogs(int retentionDays = DefaultRetentionDays)
        {
            lock (SyncRoot)
            {
                var dir = SyncRuntime.LogDir;
                if (!Directory.Exists(dir)) return 0;
                var removed = 0;
                foreach (var file in Directory.GetFiles(dir, "SketchUpLiveSync.*.log"))
                {
                    try
                    {
                        var age = (DateTime.UtcNow.Date - File.GetLastWriteTimeUtc(file).Date).TotalDays;
                        if (age < retentionDays) continue;
                        File.Delete(file);
                        removed++;
                    }
                    catch
                    {
                    }
                }
                return removed;
            }
        }

        public static void Log(string message)
        {
            Log("SketchUp", message);
        }

        public static void Log(string channel, string message)
        {
            lock (SyncRoot)
            {
                Directory.CreateDirectory(SyncRuntime.LogDir);
                // Runs inside the lock already held; C# lock is re-entrant, so this does not
                // deadlock. It rescans the directory on every message.
                CleanupOldLogs();
                var safeChannel = string.IsNullOrWhiteSpace(channel) ? "SketchUp" : channel.Trim();
                var file = Path.Combine(SyncRuntime.LogDir, "SketchUpLiveSync." + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log");
                var line = DateTime.UtcNow.ToString("O") + " [" + safeChannel + "] " + message + Environment.NewLine;
                File.AppendAllText(file, line, Encoding.UTF8);
                // Every message goes to stderr. Messages on a channel other than the default
                // "SketchUp" are also written to stdout.
                Console.Error.WriteLine("[SketchUpLiveSync:" + safeChannel + "] " + message);
                if (!string.IsNullOrWhiteSpace(channel) && !channel.Equals("SketchUp", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("[" + safeChannel + "] " + message);
                }
            }
        }

        public static void LogError(string context, Exception exception = null)
        {
            LogError("SketchUp", context, exception);
        }

        public static void LogError(string channel, string context, Exception exception)
        {
            // The detail is the exception's full type name and message, or "Unknown error" when no
            // exception is given.
            var detail = exception != null ? exception.GetType().FullName + ": " + exception.Message : "Unknown error";
            var text = context + ": " + detail;
            Log(channel, text);
            Console.Error.WriteLine(text);
            if (!string.IsNullOrWhiteSpace(channel) && !channel.Equals("SketchUp", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine(text);
            }
        }

        public static void LogTask(SyncTask task, string action)
        {
            // Null tasks are ignored. Everything else is logged on the default channel with the
            // error shown as "code:message" when present.
            if (task == null) return;
            Log(action + " task=" + task.TaskId + " direction=" + task.Direction + " state=" + task.State + " file=" + task.FilePath + " error=" + (task.Error != null ? task.Error.Code + ":" + task.Error.Message : ""));
        }
    }
}
