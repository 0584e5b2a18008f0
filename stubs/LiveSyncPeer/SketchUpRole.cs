// Role "sketchup": stands in for the SketchUp bridge extension that talks to the plug-in (part 002).
// It registers as a SketchUp instance in the live sync registry folder, finds the running Rhino
// instance there and sends it HELLO, STATUS_QUERY, VIEW_UPDATE / VIEWPORT_UPDATE with a camera,
// and EXPORT_REQUEST with a payload file it writes in the host stand-in's model file format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LiveSyncPeer
{
    internal static class SketchUpRole
    {
        private static readonly string Root = Registry.Root;
        private static readonly int Pid = Registry.Pid;
        private static readonly string InstanceId = Registry.InstanceId;

        public static int Run()
        {
            Console.WriteLine("SketchUp peer: pid " + Pid + " instance " + InstanceId + " registry " + Registry.RegistryFile);
            Console.WriteLine("commands: hello | status | view X,Y,Z X,Y,Z [up=X,Y,Z] [fov=DEG] [fovtype=vertical|horizontal] [unit=U] [projection=P] | viewport (as view)"
                + " | export OBJECT[; OBJECT ...] (host file lines: polyline/closed/box/mesh ...) | quit; any command takes version=V app=A pid=N instance=ID");
            Registry.RunConsole(new JObject { ["Application"] = "SketchUp" }, Command);
            return 0;
        }

        private static bool Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            var options = words.Skip(1).Where(w => w.Contains('=')).ToDictionary(w => w.Substring(0, w.IndexOf('=')), w => w.Substring(w.IndexOf('=') + 1));
            string[] rest = words.Skip(1).Where(w => !w.Contains('=')).ToArray();
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "hello": Send("HELLO", options, null); break;
                case "status": Send("STATUS_QUERY", options, null); break;
                case "view": Send("VIEW_UPDATE", options, m => m["view_data"] = View(rest, options)); break;
                case "viewport": Send("VIEWPORT_UPDATE", options, m => m["view_data"] = View(rest, options)); break;
                case "export": Send("EXPORT_REQUEST", options, m => Payload(m, string.Join(" ", rest))); break;
                default: Console.WriteLine("unknown command"); break;
            }
            return true;
        }

        /// <summary>
        /// Addressed to the Rhino instance found in the registry; options replace the protocol
        /// version or any part of the target, for the refusal cases.
        /// </summary>
        private static void Send(string type, Dictionary<string, string> options, Action<JObject> fill)
        {
            JObject rhino = Registry.FindRunning("Rhino");
            string value;
            var message = new JObject
            {
                ["protocol_version"] = options.TryGetValue("version", out value) ? value : "1.0", ["message_type"] = type,
                ["task_id"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N").Substring(0, 8),
                ["source_application"] = "SketchUp", ["source_version"] = "peer", ["source_process_id"] = Pid, ["source_instance_id"] = InstanceId,
                ["target_application"] = options.TryGetValue("app", out value) ? value : (string)rhino["Application"],
                ["target_process_id"] = options.TryGetValue("pid", out value) ? int.Parse(value) : (int)rhino["ProcessId"],
                ["target_instance_id"] = options.TryGetValue("instance", out value) ? value : (string)rhino["InstanceId"],
                ["created_time"] = DateTime.UtcNow.ToString("o"), ["timestamp"] = DateTime.UtcNow.ToString("o")
            };
            fill?.Invoke(message);
            Console.WriteLine("-> " + type + " task=" + message["task_id"] + " version=" + message["protocol_version"] + " to " + message["target_application"] + "#" + message["target_process_id"] + "#" + message["target_instance_id"] + " via " + rhino["PipeName"]);
            JObject reply = PipeWire.Send((string)rhino["PipeName"], message, 3000);
            Console.WriteLine("<- " + (reply == null ? "no reply" : reply["message_type"] + " task=" + reply["task_id"] + " from " + reply["source_application"] + "#" + reply["source_process_id"] + "#" + reply["source_instance_id"]
                + (string.IsNullOrWhiteSpace((string)reply["error_code"]) ? string.Empty : " " + reply["error_code"] + ": " + reply["error_message"])));
        }

        private static JObject View(string[] points, Dictionary<string, string> options)
        {
            string value;
            var view = new JObject
            {
                ["camera"] = new JObject { ["location"] = Point(points[0]), ["target"] = Point(points[1]), ["up"] = options.TryGetValue("up", out value) ? Point(value) : null }
            };
            if (options.TryGetValue("fov", out value)) view["fov"] = new JObject { ["value"] = double.Parse(value, CultureInfo.InvariantCulture), ["type"] = options.TryGetValue("fovtype", out value) ? value : null };
            if (options.TryGetValue("unit", out value)) view["unit"] = value;
            if (options.TryGetValue("projection", out value)) view["projection"] = value;
            return view;
        }

        private static JObject Point(string text)
        {
            double[] v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new JObject { ["x"] = v[0], ["y"] = v[1], ["z"] = v[2] };
        }

        /// <summary>
        /// Writes the objects, one per line, into sus{task}.3dm in a new task folder under
        /// SketchUpToRhino, and names it with its size and hash in the request.
        /// </summary>
        private static void Payload(JObject message, string objects)
        {
            string taskId = (string)message["task_id"];
            string directory = Path.Combine(Root, "SketchUpToRhino", taskId);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "sus" + taskId + ".3dm");
            File.WriteAllLines(path, objects.Split(';').Select(o => o.Trim()).Where(o => o.Length > 0));
            message["file_path"] = path;
            message["payload_type"] = "Model3dm";
            message["file_format"] = "3dm";
            message["file_size"] = new FileInfo(path).Length;
            message["source_unit"] = "mm";
            message["file_hash"] = PipeWire.Sha256(path);
            Console.WriteLine("payload " + path + " (" + File.ReadAllLines(path).Length + " objects, " + message["file_size"] + " bytes)");
        }
    }
}
