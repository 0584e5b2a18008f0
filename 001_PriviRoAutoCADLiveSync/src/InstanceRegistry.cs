using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace PriviRo.AutoCADLiveSync
{
    /// <summary>
    /// Registry entry of one running instance, stored as a JSON file in the Instances folder. The
    /// keys are the ones the Rhino plug-in writes, so either side can read the other's files.
    /// </summary>
    internal sealed class InstanceInfo
    {
        public int ProcessId { get; set; }
        public string InstanceId { get; set; }
        public string Application { get; set; }
        public string Version { get; set; }
        public long StartUnixMs { get; set; }
        public long ActiveUnixMs { get; set; }
        public long HeartbeatUnixMs { get; set; }
        public bool IsAvailable { get; set; }
        public string PipeName { get; set; }
    }

    /// <summary>
    /// Holds this AutoCAD's lease file in the Instances folder, stamped every 5 s, and finds the
    /// Rhino instance to send to among the other files there.
    /// </summary>
    internal sealed class InstanceRegistry : IDisposable
    {
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Three missed heartbeats and an entry counts as gone.
        /// </summary>
        private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(15);
        private readonly object _gate = new object();
        private Timer _heartbeat;

        public InstanceRegistry(string version)
        {
            int processId = Process.GetCurrentProcess().Id;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Current = new InstanceInfo
            {
                ProcessId = processId,
                InstanceId = Guid.NewGuid().ToString("N"),
                Application = "AutoCAD",
                Version = version,
                StartUnixMs = now,
                ActiveUnixMs = now,
                HeartbeatUnixMs = now,
                IsAvailable = true,
                PipeName = PipeNames.For("AutoCAD", processId, null)
            };
            // The file name carries the application, so a Rhino entry of the same process id never
            // overwrites it.
            LeasePath = Path.Combine(LiveSyncPaths.InstancesDirectory, "AutoCAD." + processId + ".json");
        }

        public InstanceInfo Current { get; }

        public string LeasePath { get; }

        public void Start()
        {
            Write();
            _heartbeat = new Timer(_ => Write(), null, HeartbeatInterval, HeartbeatInterval);
        }

        /// <summary>
        /// The Rhino entry with a fresh heartbeat that was active most recently, or null.
        /// Unreadable files are skipped.
        /// </summary>
        public InstanceInfo ResolveRhino()
        {
            if (!Directory.Exists(LiveSyncPaths.InstancesDirectory)) return null;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var candidates = new List<InstanceInfo>();
            foreach (string file in Directory.GetFiles(LiveSyncPaths.InstancesDirectory, "*.json"))
            {
                try
                {
                    var info = JsonConvert.DeserializeObject<InstanceInfo>(File.ReadAllText(file));
                    if (info != null && string.Equals(info.Application, "Rhino", StringComparison.OrdinalIgnoreCase) && info.IsAvailable
                        && !string.IsNullOrWhiteSpace(info.PipeName) && now - info.HeartbeatUnixMs < StaleAfter.TotalMilliseconds)
                        candidates.Add(info);
                }
                catch (Exception)
                {
                }
            }
            return candidates.OrderByDescending(info => Math.Max(info.ActiveUnixMs, info.HeartbeatUnixMs)).FirstOrDefault();
        }

        private void Write()
        {
            // Timer callbacks and Dispose serialize here, so the file is never written twice at once.
            lock (_gate)
            {
                try
                {
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    Current.HeartbeatUnixMs = now;
                    Current.ActiveUnixMs = now;
                    Directory.CreateDirectory(LiveSyncPaths.InstancesDirectory);
                    File.WriteAllText(LeasePath, JsonConvert.SerializeObject(Current, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    LiveSyncLogger.Error("Registry heartbeat", ex);
                }
            }
        }

        public void Dispose()
        {
            if (_heartbeat != null) _heartbeat.Dispose();
            lock (_gate)
            {
                Current.IsAvailable = false;
                try { File.Delete(LeasePath); }
                catch (Exception ex) { LiveSyncLogger.Error("Registry release", ex); }
            }
        }
    }

    internal static class PipeNames
    {
        /// <summary>
        /// Non-alphanumeric characters are stripped, so "Auto-CAD" with process 1234 gives
        /// "PriviRo.AutoCAD.1234". An empty result falls back to "app"; instanceId is not used.
        /// </summary>
        public static string For(string application, int processId, string instanceId)
        {
            string safeApp = new string((application ?? "app").Where(char.IsLetterOrDigit).ToArray());
            if (safeApp.Length == 0) safeApp = "app";
            return "PriviRo." + safeApp + "." + processId;
        }
    }
}
