/*
 * Registers each running process of an application as a JSON record in a shared folder under local
 * application data, and keeps that record fresh with a five-second timer. Other processes use the
 * records to pick a live target and talk to it over a named pipe. InstanceRegistry builds the
 * current record in its constructor; Start writes it and starts the timer, Heartbeat rewrites it
 * under a lock, and Dispose marks it unavailable, writes it and may delete it. ResolveTarget and
 * IsAvailable read every record back and judge liveness from recent activity or heartbeat age.
 * IpcClient sends one framed message and waits for a one-line reply, while the view classes carry
 * camera data whose gaps FromViewportMessage fills with defaults.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PriviRo.SketchUpLiveSync
{
    public sealed class IpcClient
    {
        /// <summary>
        /// Opens a new pipe connection per call, writes one message and reads exactly one line as
        /// the reply. Any failure, including a connect timeout, comes back as an error message
        /// carrying the request's task_id instead of an exception, so callers only need to inspect
        /// the result.
        /// </summary>
        public async Task<IpcMessage> SendAsync(InstanceInfo target, IpcMessage message, int timeoutMilliseconds = 3000)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(
                    ".",
                    target.PipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous))
                {
                    // Connect blocks, so it runs on the thread pool; if no server accepts within
                    // timeoutMilliseconds it throws and the catch turns that into an error reply.
                    // The same timeout then applies again to the read, so a call can take up to
                    // about twice the value.
                    await Task.Run(() => pipe.Connect(timeoutMilliseconds)).ConfigureAwait(false);

                    // leaveOpen is true for both writer and reader so that disposing one does not
                    // close the pipe the other still uses; the outer using closes the pipe.
                    // UTF8Encoding(false) writes no byte-order mark.
                    using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true))
                    using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true))
                    {
                        IpcFraming.WriteMessage(writer, message);
                        var task = reader.ReadLineAsync();
                        // The read races this delay; if the delay wins, the pending read is
                        // abandoned and leaving the using blocks disposes the pipe under it.
                        var timeout = Task.Delay(timeoutMilliseconds);
                        var completed = await Task.WhenAny(task, timeout).ConfigureAwait(false);
                        if (completed != task)
                        {
                            return IpcMessage.CreateError(message.task_id, "IPC 请求超时");
                        }

                        // The task has already finished here, so this await only unwraps the line
                        // or rethrows a read error into the catch below.
                        var text = await task.ConfigureAwait(false);
                        return IpcFraming.ReadMessage(text);
                    }
                }
            }
            catch (Exception ex)
            {
                return IpcMessage.CreateError(message.task_id, ExceptionMessage.ToUserText(ex));
            }
        }
    }

    /// <summary>
    /// Mirrors the JSON record field for field. Each timestamp is kept both as a DateTime and as
    /// Unix milliseconds, and readers prefer the millisecond value whenever it is positive.
    /// </summary>
    public sealed class InstanceInfo
    {
        public int ProcessId { get; set; }

        public string InstanceId { get; set; }

        public string Application { get; set; }

        public string Version { get; set; }

        public DateTime StartTime { get; set; }

        public long StartUnixMs { get; set; }

        public DateTime LastActiveTime { get; set; }

        public long ActiveUnixMs { get; set; }

        public DateTime LastHeartbeatTime { get; set; }

        public long HeartbeatUnixMs { get; set; }

        public bool IsForeground { get; set; }

        public bool IsAvailable { get; set; }

        public string PipeName { get; set; }
    }

    public sealed class InstanceRegistry : IDisposable
    {
        /// <summary>
        /// Serializes heartbeat writes with the availability change in Dispose.
        /// </summary>
        private readonly object _gate = new object();
        private Timer _heartbeat;
        private readonly string _rootPath;
        /// <summary>
        /// Throttles foreground checks so that at most one runs per ForegroundProbeInterval.
        /// </summary>
        private DateTime _lastForegroundProbeTime;
        private static readonly TimeSpan ForegroundProbeInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Records active within the last 15000 ms are checked against the real process instead of
        /// being judged by heartbeat age.
        /// </summary>
        private const long LiveProbeActiveWindowMs = 15000;
        private readonly InstanceInfo _current;

        public InstanceInfo Current
        {
            get { return _current; }
        }

        public InstanceRegistry(string application, string version)
        {
            _rootPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                IpcConstants.RootDirectory,
                "Instances");
            // Created up front so that the first Write cannot fail on a missing folder.
            Directory.CreateDirectory(_rootPath);

            var process = Process.GetCurrentProcess();
            // The instance id is a new GUID for each registry, but the file name uses only the
            // process id, so a later process that reuses the same id overwrites the old record.
            _current = new InstanceInfo
            {
                Application = application,
                Version = version,
                ProcessId = process.Id,
                InstanceId = Guid.NewGuid().ToString("N"),
                StartTime = DateTime.UtcNow,
                StartUnixMs = ToUnixMs(DateTime.UtcNow),
                LastActiveTime = DateTime.UtcNow,
                ActiveUnixMs = ToUnixMs(DateTime.UtcNow),
                LastHeartbeatTime = DateTime.UtcNow,
                HeartbeatUnixMs = ToUnixMs(DateTime.UtcNow),
                IsForeground = true,
                IsAvailable = true,
                PipeName = PipeNames.For(application, process.Id, null)
            };
            // Set to now so that the RefreshForeground call in Start, under one second later,
            // skips the probe and keeps IsForeground true from the initializer.
            _lastForegroundProbeTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Writes the record right away, so other processes can find this instance before the first
        /// timer tick five seconds later.
        /// </summary>
        public void Start()
        {
            RefreshForeground();
            Write();
            // The callback runs on a thread-pool thread, first 5000 ms after Start and then every
            // 5000 ms.
            _heartbeat = new Timer(Heartbeat, null, (int)HeartbeatInterval.TotalMilliseconds, (int)HeartbeatInterval.TotalMilliseconds);
        }

        /// <summary>
        /// Returns null when application is blank or no live record matches. For example, with two
        /// live matching records whose ActiveUnixMs are 1000 and 2000, the one with 2000 is
        /// returned.
        /// </summary>
        public InstanceInfo ResolveTarget(string application)
        {
            var instances = ReadAll();
            // The projection is lazy, so GetProcessState and any process probe run per record only
            // while the query below enumerates.
            var matches = instances.Where(info => info.IsAvailable && !string.IsNullOrWhiteSpace(application) && string.Equals(info.Application, application, StringComparison.OrdinalIgnoreCase)).Select(info => new { Info = info, State = GetProcessState(info), ActiveUnixMs = GetEffectiveActiveUnixMs(info) });
            // Entries marked unavailable, Unknown and NotAlive entries are all excluded. Among
            // live ones, the most recently active wins.
            var alive = matches.Where(match => match.State == ProcessLiveness.Alive).OrderByDescending(match => match.ActiveUnixMs).FirstOrDefault();
            if (alive != null)
            {
                return alive.Info;
            }

            return null;
        }

        /// <summary>
        /// Returns every readable *.json record in the folder, this process's own included.
        /// Creating the directory again covers a folder that was removed after construction.
        /// </summary>
        public IList<InstanceInfo> ReadAll()
        {
            var directory = new DirectoryInfo(_rootPath);
            directory.Create();

            var result = new List<InstanceInfo>();
            foreach (var file in directory.GetFiles("*.json"))
            {
                try
                {
                    var values = JObject.Parse(File.ReadAllText(file.FullName));
                    // A file that parses but lacks fields still yields a record, because ReadInfo
                    // fills in defaults.
                    result.Add(ReadInfo(values));
                }
                catch
                {
                    // 单个损坏注册文件不应阻断其他实例发现。
                }
            }

            return result;
        }

        /// <summary>
        /// Property names match case-insensitively; a missing property gives 0, null, false or
        /// DateTime.MinValue. A value that cannot be converted makes its cast throw, and ReadAll
        /// then skips the whole file.
        /// </summary>
        private static InstanceInfo ReadInfo(JObject obj)
        {
            return new InstanceInfo
            {
                ProcessId = ReadInt(obj, "ProcessId"),
                InstanceId = ReadString(obj, "InstanceId"),
                Application = ReadString(obj, "Application"),
                Version = ReadString(obj, "Version"),
                StartTime = ReadDateTime(obj, "StartTime"),
                StartUnixMs = ReadLong(obj, "StartUnixMs"),
                LastActiveTime = ReadDateTime(obj, "LastActiveTime"),
                ActiveUnixMs = ReadLong(obj, "ActiveUnixMs"),
                LastHeartbeatTime = ReadDateTime(obj, "LastHeartbeatTime"),
                HeartbeatUnixMs = ReadLong(obj, "HeartbeatUnixMs"),
                IsForeground = ReadBool(obj, "IsForeground"),
                IsAvailable = ReadBool(obj, "IsAvailable"),
                PipeName = ReadString(obj, "PipeName")
            };
        }

        private static string ReadString(JObject obj, string name)
        {
            JToken token;
            return obj.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) && token != null
                ? (string)token
                : null;
        }

        private static int ReadInt(JObject obj, string name)
        {
            JToken token;
            return obj.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) && token != null
                ? (int)token
                : 0;
        }

        private static long ReadLong(JObject obj, string name)
        {
            JToken token;
            return obj.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) && token != null
                ? (long)token
                : 0;
        }

        private static bool ReadBool(JObject obj, string name)
        {
            JToken token;
            return obj.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) && token != null
                && (bool)token;
        }

        private static DateTime ReadDateTime(JObject obj, string name)
        {
            JToken token;
            return obj.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) && token != null
                ? (DateTime)token
                : DateTime.MinValue;
        }

        /// <summary>
        /// Needs an exact match on process id, application (case-insensitive) and instance id
        /// (ordinal), plus the record's own flag and an Alive state.
        /// </summary>
        public bool IsAvailable(string application, int processId, string instanceId)
        {
            var info = ReadAll().FirstOrDefault(item =>
                item.ProcessId == processId &&
                string.Equals(item.Application, application, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.InstanceId, instanceId, StringComparison.Ordinal));
            return info != null && info.IsAvailable && GetProcessState(info) == ProcessLiveness.Alive;
        }

        /// <summary>
        /// Takes one of two paths. A record active within the last 15 s, or with no usable activity
        /// time, is checked through ProcessProbe on its process id. Otherwise heartbeat age
        /// decides: a record active 60 s ago with a heartbeat 6 s old is Alive, and one with a
        /// heartbeat 20 s old is NotAlive. Any exception yields Unknown, which ResolveTarget
        /// excludes.
        /// </summary>
        public ProcessLiveness GetProcessState(InstanceInfo info)
        {
            try
            {
                if (info == null || info.ProcessId <= 0)
                {
                    return ProcessLiveness.NotAlive;
                }

                var effectiveActiveUnixMs = GetEffectiveActiveUnixMs(info);
                if (IsLiveProbeRequired(effectiveActiveUnixMs))
                {
                    return ProcessProbe.GetLiveness(info.ProcessId);
                }

                var effectiveHeartbeatUnixMs = GetEffectiveHeartbeatUnixMs(info);
                // A record with no heartbeat fields maps to DateTime.MinValue, which gives a huge
                // age and therefore NotAlive.
                var age = DateTime.UtcNow - FromUnixMs(effectiveHeartbeatUnixMs);
                return age < TimeSpan.FromSeconds(15)
                    ? ProcessLiveness.Alive
                    : ProcessLiveness.NotAlive;
            }
            catch
            {
                return ProcessLiveness.Unknown;
            }
        }

        /// <summary>
        /// Only a foreground result moves the activity time, so ActiveUnixMs ends up as the last
        /// moment this process was seen in front.
        /// </summary>
        private void RefreshForeground()
        {
            var now = DateTime.UtcNow;
            if (now - _lastForegroundProbeTime < ForegroundProbeInterval)
            {
                return;
            }

            var foreground = IsForegroundProcess();
            _current.IsForeground = foreground;
            if (foreground)
            {
                _current.LastActiveTime = now;
                _current.ActiveUnixMs = ToUnixMs(now);
            }

            _lastForegroundProbeTime = now;
        }

        private void Heartbeat(object state)
        {
            lock (_gate)
            {
                // A beat that was already due when Dispose ran must not mark the instance available again.
                if (!_current.IsAvailable)
                {
                    return;
                }

                RefreshForeground();
                // Write stamps the heartbeat again right after this, so these two lines only
                // matter to code that reads _current between them.
                _current.LastHeartbeatTime = DateTime.UtcNow;
                _current.HeartbeatUnixMs = ToUnixMs(_current.LastHeartbeatTime);
                _current.IsAvailable = true;
                try
                {
                    Write();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A reader holding the file skips this beat; the next one writes it again.
                }
            }
        }

        /// <summary>
        /// Stamps the heartbeat before serializing, so every write, whether from Start, a beat or
        /// Dispose, counts as a heartbeat. The whole file is replaced each time; a reader that
        /// catches it mid-write fails to parse it, and ReadAll skips it for that pass.
        /// </summary>
        private void Write()
        {
            _current.LastHeartbeatTime = DateTime.UtcNow;
            _current.HeartbeatUnixMs = ToUnixMs(_current.LastHeartbeatTime);

            var json = new JObject
            {
                ["ProcessId"] = _current.ProcessId,
                ["InstanceId"] = _current.InstanceId,
                ["Application"] = _current.Application,
                ["Version"] = _current.Version,
                ["StartTime"] = _current.StartTime,
                ["StartUnixMs"] = _current.StartUnixMs,
                ["LastActiveTime"] = _current.LastActiveTime,
                ["ActiveUnixMs"] = _current.ActiveUnixMs,
                ["LastHeartbeatTime"] = _current.LastHeartbeatTime,
                ["HeartbeatUnixMs"] = _current.HeartbeatUnixMs,
                ["IsForeground"] = _current.IsForeground,
                ["IsAvailable"] = _current.IsAvailable,
                ["PipeName"] = _current.PipeName
            }.ToString();
            var path = Path.Combine(_rootPath, _current.ProcessId + ".json");
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Stops the timer, then flips the flag under the lock, so a beat already running either
        /// finishes first or sees false and returns. The final write with IsAvailable false lets
        /// readers drop this record even where the file is not deleted.
        /// </summary>
        public void Dispose()
        {
            _heartbeat?.Dispose();
            // Timer.Dispose does not wait for a running beat, so the flag is changed under its lock.
            lock (_gate)
            {
                _current.IsAvailable = false;
                _current.LastHeartbeatTime = DateTime.UtcNow;
                _current.HeartbeatUnixMs = ToUnixMs(_current.LastHeartbeatTime);
            }
            try
            {
                Write();
                var path = Path.Combine(_rootPath, _current.ProcessId + ".json");
                // The file is deleted only when the current process name matches this one;
                // otherwise the record marked unavailable stays on disk.
                if (string.Equals(Process.GetCurrentProcess().ProcessName, "SketchUp", StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                // 实例注册文件清理失败不影响当前进程退出
            }
        }

        /// <summary>
        /// Compares the process that owns the foreground window with this process; when there is no
        /// foreground window the result is false.
        /// </summary>
        private static bool IsForegroundProcess()
        {
            var handle = GetForegroundWindow();
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            uint processId;
            GetWindowThreadProcessId(handle, out processId);
            return processId == Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Falls back to the DateTime field for records whose millisecond field is zero or missing.
        /// </summary>
        private static long GetEffectiveActiveUnixMs(InstanceInfo info)
        {
            return info.ActiveUnixMs > 0 ? info.ActiveUnixMs : ToUnixMs(info.LastActiveTime);
        }

        private static long GetEffectiveHeartbeatUnixMs(InstanceInfo info)
        {
            return info.HeartbeatUnixMs > 0 ? info.HeartbeatUnixMs : ToUnixMs(info.LastHeartbeatTime);
        }

        private static bool IsLiveProbeRequired(long activeUnixMs)
        {
            // A non-positive time also forces a probe; a record with neither activity field yields
            // the negative Unix time of DateTime.MinValue and lands here.
            return activeUnixMs <= 0 || ToUnixMs(DateTime.UtcNow) - activeUnixMs <= LiveProbeActiveWindowMs;
        }

        /// <summary>
        /// Maps 0 to Alive and 1 to NotAlive; every other code gives Unknown.
        /// </summary>
        private static ProcessLiveness ToProcessLiveness(int code)
        {
            if (code == 0)
            {
                return ProcessLiveness.Alive;
            }
            if (code == 1)
            {
                return ProcessLiveness.NotAlive;
            }
            return ProcessLiveness.Unknown;
        }

        private static long ToUnixMs(DateTime value)
        {
            // SpecifyKind relabels the value as UTC without converting it, so the result is
            // correct only for values already in UTC, as the UtcNow stamps here are.
            return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        private static DateTime FromUnixMs(long value)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(value).UtcDateTime;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    }

    public static class PipeNames
    {
        /// <summary>
        /// Anyone who knows the application and the process id can rebuild the name, so it matches
        /// the PipeName that InstanceRegistry stores for the same process.
        /// </summary>
        public static string For(string application, int processId, string instanceId)
        {
            // Non-alphanumeric characters are stripped, so "Sketch-Up" with process 1234 gives
            // "PriviRo.SketchUp.1234". An empty result falls back to "app".
            var safeApp = new string((application ?? "app").Where(char.IsLetterOrDigit).ToArray());
            if (safeApp.Length == 0)
            {
                safeApp = "app";
            }
            return "PriviRo." + safeApp + "." + processId;
        }
    }

    public sealed class ViewPointData
    {
        public double x { get; set; }

        public double y { get; set; }

        public double z { get; set; }
    }

    public sealed class ViewCameraData
    {
        public ViewPointData location { get; set; }

        public ViewPointData target { get; set; }

        public ViewPointData up { get; set; }
    }

    public sealed class ViewFovData
    {
        public double value { get; set; }

        public string type { get; set; }
    }

    public sealed class ViewSyncData
    {
        public string version { get; set; }

        public string projection { get; set; }

        public ViewCameraData camera { get; set; }

        public ViewFovData fov { get; set; }

        public string unit { get; set; }

        /// <summary>
        /// A viewport update may leave out what SketchUp's camera implies: perspective
        /// projection, a vertical field of view and inches, SketchUp's internal unit.
        /// </summary>
        public static ViewSyncData FromViewportMessage(ViewSyncData viewport)
        {
            if (viewport == null)
            {
                return null;
            }
            // The camera object is passed through by reference, while fov is copied into a new
            // object. version is defaulted only when null, but the other strings are also
            // defaulted when blank: a fov with type "" becomes "vertical", and a unit of " "
            // becomes "inch".
            return new ViewSyncData
            {
                version = viewport.version ?? SketchUpBridgeProtocol.Version,
                projection = string.IsNullOrWhiteSpace(viewport.projection) ? "perspective" : viewport.projection,
                camera = viewport.camera,
                fov = viewport.fov == null ? null : new ViewFovData { value = viewport.fov.value, type = string.IsNullOrWhiteSpace(viewport.fov.type) ? "vertical" : viewport.fov.type },
                unit = string.IsNullOrWhiteSpace(viewport.unit) ? "inch" : viewport.unit
            };
        }
    }
}
