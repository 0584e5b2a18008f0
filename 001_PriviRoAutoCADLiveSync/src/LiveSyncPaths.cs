using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PriviRo.AutoCADLiveSync
{
    /// <summary>
    /// Folders under LocalApplicationData\PriviRo\LiveSync: Instances for the registry, one task
    /// folder per transfer under RhinoToAutoCAD (files Rhino sends here) and AutoCADToRhino (files
    /// this instance exports), and Logs.
    /// </summary>
    internal static class LiveSyncPaths
    {
        public static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviRo", "LiveSync"); }
        }

        public static string InstancesDirectory { get { return Path.Combine(Root, "Instances"); } }
        public static string IncomingDirectory { get { return Path.Combine(Root, "RhinoToAutoCAD"); } }
        public static string OutgoingDirectory { get { return Path.Combine(Root, "AutoCADToRhino"); } }
        public static string LogDirectory { get { return Path.Combine(Root, "Logs"); } }

        public static string CreateOutgoingTaskDirectory(string taskId)
        {
            string directory = Path.Combine(OutgoingDirectory, taskId);
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// Only a .dwg file inside a task folder under RhinoToAutoCAD may be imported; the path is
        /// made absolute first, so ".." segments cannot leave the folder.
        /// </summary>
        public static bool IsAllowedIncomingDwg(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string fullPath = Path.GetFullPath(path);
                return IsInside(fullPath, IncomingDirectory)
                    && string.Equals(Path.GetExtension(fullPath), ".dwg", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes an exported payload and its task folder once the folder is empty. Paths outside
        /// AutoCADToRhino are left alone; a failed delete is logged only.
        /// </summary>
        public static void DeletePayload(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                string fullPath = Path.GetFullPath(path);
                if (!IsInside(fullPath, OutgoingDirectory)) return;
                if (File.Exists(fullPath)) File.Delete(fullPath);
                string directory = Path.GetDirectoryName(fullPath);
                if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory);
            }
            catch (Exception ex)
            {
                LiveSyncLogger.Error("Delete payload " + path, ex);
            }
        }

        private static bool IsInside(string fullPath, string directory)
        {
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lower-case hex of the file's SHA-256.
        /// </summary>
        public static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                var builder = new StringBuilder();
                foreach (byte b in sha.ComputeHash(stream)) builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Removes export task folders left by earlier sessions. Only folders untouched for a day
        /// go, so another AutoCAD instance's running exports are kept.
        /// </summary>
        public static void RecoverCleanup()
        {
            if (!Directory.Exists(OutgoingDirectory)) return;
            foreach (string directory in Directory.GetDirectories(OutgoingDirectory))
            {
                try
                {
                    if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(directory) < TimeSpan.FromDays(1)) continue;
                    Directory.Delete(directory, true);
                }
                catch (Exception ex)
                {
                    LiveSyncLogger.Error("Recover cleanup " + directory, ex);
                }
            }
        }
    }
}
