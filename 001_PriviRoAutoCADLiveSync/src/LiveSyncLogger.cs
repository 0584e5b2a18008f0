using System;
using System.IO;
using System.Text;

namespace PriviRo.AutoCADLiveSync
{
    /// <summary>
    /// One log file per UTC date in LiveSyncPaths.LogDirectory; every line is also echoed to the
    /// console. All writes run under SyncRoot.
    /// </summary>
    internal static class LiveSyncLogger
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Age is counted in whole UTC calendar days from the last write. With 3, a file last
        /// written on the 7th is deleted on the 10th. A file that fails to delete is skipped.
        /// </summary>
        public static int CleanupOldLogs(int retentionDays)
        {
            lock (SyncRoot)
            {
                string directory = LiveSyncPaths.LogDirectory;
                if (!Directory.Exists(directory)) return 0;
                int removed = 0;
                foreach (string file in Directory.GetFiles(directory, "AutoCADLiveSync.*.log"))
                {
                    try
                    {
                        if ((DateTime.UtcNow.Date - File.GetLastWriteTimeUtc(file).Date).TotalDays < retentionDays) continue;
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

        public static void Log(string channel, string message)
        {
            lock (SyncRoot)
            {
                string safeChannel = string.IsNullOrWhiteSpace(channel) ? "AutoCAD" : channel.Trim();
                Console.WriteLine("[" + safeChannel + "] " + message);
                try
                {
                    Directory.CreateDirectory(LiveSyncPaths.LogDirectory);
                    string file = Path.Combine(LiveSyncPaths.LogDirectory, "AutoCADLiveSync." + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log");
                    File.AppendAllText(file, DateTime.UtcNow.ToString("O") + " [" + safeChannel + "] " + message + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // A failed log write must not stop the exchange.
                }
            }
        }

        public static void Error(string context, Exception exception)
        {
            Log("Error", context + ": " + (exception != null ? exception.GetType().FullName + ": " + exception.Message : "Unknown error"));
        }
    }
}
