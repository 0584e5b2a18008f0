// Stand-in for the other applications' side of the live sync registry folder, shared by the roles:
// this peer's identity, its registry entry kept fresh while the console is read, and the lookup of
// a running instance of the application a role talks to.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace LiveSyncPeer
{
    internal static class Registry
    {
        public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviRo", "LiveSync");
        public static readonly int Pid = Process.GetCurrentProcess().Id;
        public static readonly string InstanceId = Guid.NewGuid().ToString("N");
        public static readonly string RegistryFile = Path.Combine(Root, "Instances", Pid + ".json");
        private static readonly object RegistryGate = new object();
        private static bool _stopped;

        /// <summary>
        /// Writes this peer's entry (the role's fields plus identity and heartbeat) every 5 s and
        /// hands each console line to the role until it returns false; then removes the entry.
        /// </summary>
        public static void RunConsole(JObject entry, Func<string, bool> command)
        {
            var heartbeat = new Timer(_ => Register(entry), null, 0, 5000);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                try { if (!command(line.Trim())) break; }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
            heartbeat.Dispose();
            lock (RegistryGate) { _stopped = true; File.Delete(RegistryFile); }
        }

        private static void Register(JObject entry)
        {
            lock (RegistryGate)
            {
                if (_stopped) return;
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                entry["ProcessId"] = Pid; entry["InstanceId"] = InstanceId; entry["Version"] = "peer";
                entry["ActiveUnixMs"] = now; entry["HeartbeatUnixMs"] = now; entry["IsAvailable"] = true;
                Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile));
                File.WriteAllText(RegistryFile, entry.ToString());
            }
        }

        public static IEnumerable<JObject> ReadAll()
        {
            var entries = new List<JObject>();
            foreach (string file in Directory.Exists(Path.Combine(Root, "Instances")) ? Directory.GetFiles(Path.Combine(Root, "Instances"), "*.json") : new string[0])
            {
                try { entries.Add(JObject.Parse(File.ReadAllText(file))); }
                catch (Exception) { }
            }
            return entries;
        }

        /// <summary>
        /// The available entry of the application with the newest heartbeat, at most 15 s old.
        /// </summary>
        public static JObject FindRunning(string application)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            JObject found = ReadAll().Where(e => (string)e["Application"] == application && (bool?)e["IsAvailable"] == true && now - ((long?)e["HeartbeatUnixMs"] ?? 0) < 15000)
                .OrderByDescending(e => (long)e["HeartbeatUnixMs"]).FirstOrDefault();
            if (found == null) throw new InvalidOperationException("no running " + application + " instance in " + Path.Combine(Root, "Instances"));
            return found;
        }
    }
}
