// Role "rhino": stands in for Rhino, the program the AutoCAD plug-in (part 001) exchanges drawings
// with. It registers as a Rhino instance in the live sync registry folder, serves its pipe (answers
// IMPORT_REQUEST, reads the payload and sends IMPORTING then IMPORT_SUCCESS or IMPORT_FAILED back),
// finds the AutoCAD instance in the registry, and sends IMPORT_REQUESTs with payload files it
// writes in the AutoCAD stand-in's drawing format.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace LiveSyncPeer
{
    internal static class RhinoForAutoCAD
    {
        private static readonly string Root = Registry.Root;
        private static readonly int Pid = Registry.Pid;
        private static readonly string InstanceId = Registry.InstanceId;
        /// <summary>
        /// Payloads written by the payload command, deleted when AutoCAD reports a final state.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> OwnPayloads = new ConcurrentDictionary<string, string>();
        private static bool _auto = true;

        public static int Run()
        {
            string pipeName = PipeWire.PipeNameFor("Rhino", Pid);
            var cts = new CancellationTokenSource();
            PipeWire.Serve(pipeName, Handle, cts.Token);
            Console.WriteLine("Rhino peer: pid " + Pid + " instance " + InstanceId + " pipe " + pipeName + " registry " + Registry.RegistryFile);
            Console.WriteLine("commands: instances | payload UNITS x,y,z x,y,z [x,y,z x,y,z ...] | send PATH [task=ID] [format=F] [size=N] [app=A] [pid=N] [instance=ID] | status TASK TYPE [CODE [MESSAGE]] | auto on|off | quit");
            Registry.RunConsole(new JObject { ["Application"] = "Rhino", ["PipeName"] = pipeName }, Command);
            cts.Cancel();
            return 0;
        }

        private static bool Command(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return true;
            switch (parts[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "auto": _auto = parts[1] == "on"; Console.WriteLine("auto import " + (_auto ? "on" : "off")); break;
                case "instances":
                    foreach (JObject entry in Registry.ReadAll())
                        Console.WriteLine(entry["Application"] + " pid " + entry["ProcessId"] + " instance " + entry["InstanceId"] + " pipe " + entry["PipeName"] + " heartbeat " + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)entry["HeartbeatUnixMs"]) + " ms ago");
                    break;
                case "payload": WritePayload(parts[1], parts.Skip(2).ToArray()); break;
                case "send": SendRequest(parts[1], parts.Skip(2).Where(p => p.Contains('=')).ToDictionary(p => p.Split('=')[0], p => p.Substring(p.IndexOf('=') + 1))); break;
                case "status":
                    JObject autocad = Registry.FindRunning("AutoCAD");
                    var status = Message(parts[2], parts[1], (string)autocad["Application"], (int)autocad["ProcessId"], (string)autocad["InstanceId"]);
                    if (parts.Length > 3) { status["error_code"] = parts[3]; status["error_message"] = string.Join(" ", parts.Skip(4)); }
                    Exchange((string)autocad["PipeName"], status);
                    break;
                default: Console.WriteLine("unknown command"); break;
            }
            return true;
        }

        private static JObject Message(string type, string taskId, string targetApplication, int targetProcessId, string targetInstanceId)
        {
            return new JObject
            {
                ["protocol_version"] = "1.1", ["message_type"] = type, ["task_id"] = taskId,
                ["source_application"] = "Rhino", ["source_version"] = "peer", ["source_process_id"] = Pid, ["source_instance_id"] = InstanceId,
                ["target_application"] = targetApplication, ["target_process_id"] = targetProcessId, ["target_instance_id"] = targetInstanceId,
                ["created_time"] = DateTime.UtcNow.ToString("o"), ["timestamp"] = DateTime.UtcNow.ToString("o")
            };
        }

        private static JObject Exchange(string pipeName, JObject message)
        {
            Console.WriteLine("-> " + message["message_type"] + " task=" + message["task_id"] + " to " + pipeName);
            JObject reply = PipeWire.Send(pipeName, message, 3000);
            Console.WriteLine("<- " + (reply == null ? "no reply" : reply["message_type"] + Error(reply)));
            return reply;
        }

        private static string Error(JObject message)
        {
            return string.IsNullOrWhiteSpace((string)message["error_code"]) ? string.Empty : " " + message["error_code"] + ": " + message["error_message"];
        }

        /// <summary>
        /// Writes lines (pairs of points) into a new task folder under RhinoToAutoCAD, in the
        /// AutoCAD stand-in's drawing format.
        /// </summary>
        private static void WritePayload(string units, string[] points)
        {
            string taskId = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N").Substring(0, 12);
            string directory = Path.Combine(Root, "RhinoToAutoCAD", taskId);
            Directory.CreateDirectory(directory);
            var lines = new List<string> { "PRIVIRO-STANDIN-DWG AC1027", "INSUNITS " + units, "BLOCK 0 0 0 *Model_Space" };
            for (int i = 0; i + 1 < points.Length; i += 2) lines.Add("LINE " + points[i].Replace(',', ' ') + " " + points[i + 1].Replace(',', ' '));
            string path = Path.Combine(directory, "payload.dwg");
            File.WriteAllLines(path, lines);
            OwnPayloads[taskId] = path;
            Console.WriteLine("payload task=" + taskId + " path=" + path + " (" + (lines.Count - 3) + " lines, " + units + ", " + new FileInfo(path).Length + " bytes)");
        }

        /// <summary>
        /// The task id defaults to the name of the file's folder; size and hash are taken from the
        /// file when it exists. Options override any field for the refusal cases.
        /// </summary>
        private static void SendRequest(string path, Dictionary<string, string> options)
        {
            JObject autocad = Registry.FindRunning("AutoCAD");
            string value;
            var request = Message("IMPORT_REQUEST", options.TryGetValue("task", out value) ? value : Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))),
                options.TryGetValue("app", out value) ? value : (string)autocad["Application"],
                options.TryGetValue("pid", out value) ? int.Parse(value) : (int)autocad["ProcessId"],
                options.TryGetValue("instance", out value) ? value : (string)autocad["InstanceId"]);
            request["file_path"] = path;
            request["file_format"] = options.TryGetValue("format", out value) ? value : "dwg";
            request["file_size"] = options.TryGetValue("size", out value) ? long.Parse(value) : File.Exists(path) ? new FileInfo(path).Length : 0;
            request["file_hash"] = File.Exists(path) ? PipeWire.Sha256(path) : null;
            Exchange((string)autocad["PipeName"], request);
        }

        /// <summary>
        /// Requests must name this instance; IMPORT_REQUEST is accepted and imported on a worker,
        /// any other type is a status for one of this peer's own requests and is echoed.
        /// </summary>
        private static JObject Handle(JObject message)
        {
            string type = (string)message["message_type"], taskId = (string)message["task_id"];
            Console.WriteLine("<< " + type + " task=" + taskId + " from " + message["source_application"] + " pid " + message["source_process_id"] + Error(message)
                + (type == "IMPORT_REQUEST" ? " file=" + message["file_path"] + " size=" + message["file_size"] + " unit=" + message["source_unit"] : string.Empty));
            if ((string)message["target_application"] != "Rhino" || (int?)message["target_process_id"] != Pid || (string)message["target_instance_id"] != InstanceId)
                return Reply(message, "IMPORT_FAILED", "INVALID_REQUEST", "Message target does not match this Rhino instance.");
            if (type == "IMPORT_REQUEST")
            {
                if (!string.Equals((string)message["file_format"], "dwg", StringComparison.OrdinalIgnoreCase))
                    return Reply(message, "IMPORT_FAILED", "INVALID_REQUEST", "Only DWG model payloads are supported.");
                if (_auto) ThreadPool.QueueUserWorkItem(_ => Import(message));
                return Reply(message, "IMPORT_ACCEPTED", null, null);
            }
            string own;
            if ((type == "IMPORT_SUCCESS" || type == "IMPORT_FAILED") && OwnPayloads.TryRemove(taskId, out own))
            {
                File.Delete(own);
                Directory.Delete(Path.GetDirectoryName(own));
                Console.WriteLine("   payload of task " + taskId + " deleted");
            }
            return Reply(message, type, null, null);
        }

        private static JObject Reply(JObject request, string type, string errorCode, string errorMessage)
        {
            JObject reply = Message(type, (string)request["task_id"], (string)request["source_application"], (int?)request["source_process_id"] ?? 0, (string)request["source_instance_id"]);
            reply["error_code"] = errorCode;
            reply["error_message"] = errorMessage;
            return reply;
        }

        /// <summary>
        /// Checks the payload as received (exists, size, hash), reads its entities and reports
        /// IMPORTING, then the outcome, to the requesting instance's pipe.
        /// </summary>
        private static void Import(JObject request)
        {
            // Gives the acknowledgement time to reach the sender before the first status.
            Thread.Sleep(300);
            string pipeName = PipeWire.PipeNameFor((string)request["source_application"], (int)request["source_process_id"]);
            try
            {
                Exchange(pipeName, Reply(request, "IMPORTING", null, null));
                string path = (string)request["file_path"], code = null, text = null;
                if (!File.Exists(path)) { code = "FILE_NOT_FOUND"; text = "DWG file does not exist."; }
                else if (new FileInfo(path).Length != (long)request["file_size"] || !string.Equals(PipeWire.Sha256(path), (string)request["file_hash"], StringComparison.OrdinalIgnoreCase)) { code = "FILE_CHANGED"; text = "DWG file changed."; }
                else
                {
                    string[] lines = File.ReadAllLines(path);
                    Console.WriteLine("   imported " + lines.Count(l => l.StartsWith("LINE ") || l.StartsWith("INSERT ")) + " entities (" + lines[1] + ") from " + path);
                    foreach (string entity in lines.Where(l => l.StartsWith("LINE ") || l.StartsWith("INSERT "))) Console.WriteLine("     " + entity);
                }
                Exchange(pipeName, Reply(request, code == null ? "IMPORT_SUCCESS" : "IMPORT_FAILED", code, text));
            }
            catch (Exception ex)
            {
                Console.WriteLine("status not delivered: " + ex.Message);
            }
        }
    }
}
