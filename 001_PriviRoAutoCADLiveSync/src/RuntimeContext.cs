/*
 * Runs live sync inside AutoCAD. Startup waits for the first Idle event, then starts an instance
 * registry, an IPC server, a one-second monitor timer and a ribbon. Incoming import requests are
 * validated, recorded in _incomingStates and queued. OnIdle imports one queued task at a time and
 * reports IMPORTING and then the result to the sender through an ordered, retried chain of status
 * deliveries. Exports sent to Rhino stay in _outgoing until a final status arrives or the monitor
 * times them out; in both cases their payload file is deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace PriviRo.AutoCADLiveSync
{
    internal sealed class RuntimeContext : IDisposable
    {
        /// <summary>
        /// Filled by HandleIncoming and drained by OnIdle, one task per Idle event.
        /// </summary>
        private readonly ConcurrentQueue<SyncTask> _incoming = new ConcurrentQueue<SyncTask>();
        /// <summary>
        /// Holds the last state for each incoming task id: IMPORT_ACCEPTED, IMPORT_SUCCESS or
        /// IMPORT_FAILED. It decides how a repeated request is answered.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _incomingStates = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Holds exports sent to Rhino, keyed by task id, until a final status or a timeout removes
        /// them.
        /// </summary>
        private readonly ConcurrentDictionary<string, SyncTask> _outgoing = new ConcurrentDictionary<string, SyncTask>();
        private readonly IpcClient _client = new IpcClient();
        private readonly object _statusSendGate = new object();
        /// <summary>
        /// The last task in the status chain. Each new status continues from it, so deliveries run
        /// one at a time in call order; it is guarded by _statusSendGate.
        /// </summary>
        private Task _statusSendTail;
        private IpcServer _server;
        private Timer _monitor;
        private RibbonService _ribbon;
        private int _processing;
        private bool _bootstrapScheduled;
        private bool _started;
        private bool _disposed;
        public InstanceRegistry Registry { get; private set; }

        /// <summary>
        /// Only subscribes to Idle; the real startup runs in OnBootstrapIdle. Calls made while a
        /// startup is scheduled, after it has finished, or after Dispose do nothing.
        /// </summary>
        public void Start()
        {
            if (_bootstrapScheduled || _started || _disposed) return;
            _bootstrapScheduled = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnBootstrapIdle;
        }

        private void OnBootstrapIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes the bootstrap run once per scheduling.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnBootstrapIdle;
            _bootstrapScheduled = false;
            if (_started || _disposed) return;
            try
            {
                int removedLogs = LiveSyncLogger.CleanupOldLogs(3);
                LiveSyncPaths.RecoverCleanup();
                // The registry is created before the server because Validate reads
                // Registry.Current for every incoming message.
                Registry = new InstanceRegistry(Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString());
                Registry.Start();
                _server = new IpcServer(this);
                _server.Start();
                // The timer first fires after 1000 milliseconds and then every 1000 milliseconds.
                _monitor = new Timer(MonitorOutgoing, null, 1000, 1000);
                _ribbon = new RibbonService();
                _ribbon.Start();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                _started = true;
                System.Reflection.Assembly assembly = typeof(AutoCADLiveSyncApplication).Assembly;
                LiveSyncLogger.Log("AutoCADToRhino", "AUTOCAD_LIVESYNC_STARTED pid=" + System.Diagnostics.Process.GetCurrentProcess().Id
                    + " autocad_version=" + Autodesk.AutoCAD.ApplicationServices.Core.Application.Version
                    + " plugin_version=" + assembly.GetName().Version
                    + " instance=" + Registry.Current.InstanceId
                    + " elevated=" + GetElevationState()
                    + " assembly=" + assembly.Location
                    + " lease=" + Registry.LeasePath
                    + " heartbeat_schema=unix_ms log_retention_days=3 logs_removed=" + removedLogs);
            }
            catch (Exception ex)
            {
                LiveSyncLogger.Error("Deferred startup", ex);
                // Tears down whatever was created before the failure. Because _started stays
                // false, Start can schedule the startup again.
                DisposeStartedServices();
            }
        }

        private static string GetElevationState()
        {
            try
            {
                var principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
                // Gives "true" or "false" for the log, or "unknown" if the check throws.
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator).ToString().ToLowerInvariant();
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Answers every message. A validation failure comes back as IMPORT_FAILED with
        /// INVALID_REQUEST, and any message type other than IMPORT_REQUEST is treated as a status
        /// update for an outgoing task.
        /// </summary>
        public IpcMessage HandleIncoming(IpcMessage message)
        {
            string error = Validate(message);
            if (error != null) return IpcMessage.Reply("IMPORT_FAILED", message, "INVALID_REQUEST", error);

            if (message.message_type == "IMPORT_REQUEST")
            {
                string existingState;
                // A task whose import failed may be sent again; it is checked and queued anew.
                if (_incomingStates.TryGetValue(message.task_id, out existingState) && existingState != "IMPORT_FAILED")
                    return IpcMessage.Reply(existingState == "IMPORT_SUCCESS" ? "IMPORT_SUCCESS" : "IMPORT_ACCEPTED", message, null, null);
                if (!LiveSyncPaths.IsAllowedIncomingDwg(message.file_path))
                    return IpcMessage.Reply("IMPORT_FAILED", message, "UNSAFE_FILE_PATH", "DWG path is outside the RhinoToAutoCAD task directory.");
                if (!System.IO.File.Exists(message.file_path))
                    return IpcMessage.Reply("IMPORT_FAILED", message, "FILE_NOT_FOUND", "DWG file does not exist.");
                var file = new System.IO.FileInfo(message.file_path);
                // An empty file is always rejected; the size is compared only when the request
                // gives a positive file_size.
                if (file.Length <= 0 || (message.file_size > 0 && file.Length != message.file_size))
                    return IpcMessage.Reply("IMPORT_FAILED", message, "FILE_CHANGED", "DWG file size does not match.");
                var task = SyncTask.FromRequest(message);
                // TryAdd, or TryUpdate for a retry of a failed import, makes enqueueing happen at
                // most once per attempt even when two identical requests race past the state check.
                if (_incomingStates.TryAdd(task.TaskId, "IMPORT_ACCEPTED") || _incomingStates.TryUpdate(task.TaskId, "IMPORT_ACCEPTED", "IMPORT_FAILED"))
                {
                    _incoming.Enqueue(task);
                    LiveSyncLogger.Log("RhinoToAutoCAD", "IMPORT_ACCEPTED task=" + task.TaskId + " file=" + task.FilePath);
                }
                // When neither TryAdd nor TryUpdate wins, another copy of the request is already
                // queued or done, and the reply is still IMPORT_ACCEPTED.
                return IpcMessage.Reply("IMPORT_ACCEPTED", message, null, null);
            }

            SyncTask outgoing;
            // A status for an unknown task id, such as one that has already timed out, is only
            // echoed back.
            if (_outgoing.TryGetValue(message.task_id, out outgoing))
            {
                outgoing.State = message.message_type;
                outgoing.LastStateTime = DateTime.UtcNow;
                LiveSyncLogger.Log("AutoCADToRhino", message.message_type + " task=" + message.task_id + (string.IsNullOrWhiteSpace(message.error_message) ? string.Empty : " error=" + message.error_message));
                // IMPORT_SUCCESS and IMPORT_FAILED end the task: it leaves _outgoing and its
                // payload file is deleted.
                if (message.message_type == "IMPORT_SUCCESS" || message.message_type == "IMPORT_FAILED")
                {
                    SyncTask removed;
                    _outgoing.TryRemove(message.task_id, out removed);
                    LiveSyncPaths.DeletePayload(outgoing.FilePath);
                }
            }
            return IpcMessage.Reply(message.message_type, message, null, null);
        }

        /// <summary>
        /// Exports on the calling thread, then sends the request on the thread pool so the caller
        /// does not wait for Rhino. Throws before startup completes or when no Rhino instance can
        /// be resolved.
        /// </summary>
        public void SendSelectionToRhino(Database database, ObjectIdCollection ids)
        {
            if (!_started || Registry == null) throw new InvalidOperationException("AutoCAD LiveSync 正在初始化，请稍后重试。");
            InstanceInfo target = Registry.ResolveRhino();
            if (target == null) throw new InvalidOperationException("没有可用的 Rhino 实例，请先启动 Rhino 并确认插件已加载。");
            SyncTask task = new SyncTask {
                TaskId = SyncTask.CreateTaskId(), SourceApplication = "AutoCAD",
                SourceVersion = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString(),
                SourceProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                SourceInstanceId = Registry.Current.InstanceId, TargetApplication = "Rhino",
                TargetProcessId = target.ProcessId, TargetInstanceId = target.InstanceId,
                SourceUnit = database.Insunits.ToString(), CreatedTime = DateTime.UtcNow, LastStateTime = DateTime.UtcNow, State = "REQUEST_SENT"
            };
            task.FilePath = AutoCADDwgService.ExportSelection(database, ids, task.TaskId);
            // The size and hash go with the request so the receiver can confirm it reads the same
            // file that was written here.
            task.FileSize = new System.IO.FileInfo(task.FilePath).Length;
            task.FileHash = LiveSyncPaths.Sha256(task.FilePath);
            // The task is registered before the request is sent, so an acknowledgement or an early
            // status can find it.
            _outgoing[task.TaskId] = task;
            LiveSyncLogger.Log("AutoCADToRhino", "DWG_EXPORT_SUCCESS task=" + task.TaskId + " bytes=" + task.FileSize + " source_unit=" + task.SourceUnit);
            ThreadPool.QueueUserWorkItem(_ => {
                // Rhino's reply goes back through HandleIncoming, which updates the task's state
                // and LastStateTime. Any failure, including no reply, drops the task and deletes
                // its payload.
                try { IpcMessage response = _client.Send(target, IpcMessage.FromTask("IMPORT_REQUEST", task), 3000); if (response == null) throw new System.IO.IOException("Rhino returned no acknowledgement."); HandleIncoming(response); }
                catch (Exception ex) { SyncTask removed; _outgoing.TryRemove(task.TaskId, out removed); LiveSyncPaths.DeletePayload(task.FilePath); LiveSyncLogger.Error("Send IMPORT_REQUEST", ex); }
            });
        }

        private void OnIdle(object sender, EventArgs e)
        {
            // Exchange returns the previous value, so a call made while another is inside
            // ProcessIncoming returns at once instead of starting a second import.
            if (Interlocked.Exchange(ref _processing, 1) != 0) return;
            try { SyncTask task; if (_incoming.TryDequeue(out task)) ProcessIncoming(task); }
            finally { Interlocked.Exchange(ref _processing, 0); }
        }

        private void ProcessIncoming(SyncTask task)
        {
            // IMPORTING is sent before the import starts, and the status chain keeps it ahead of
            // the final status.
            SendStatusAsync(task, "IMPORTING", null, null);
            try
            {
                ObjectId rootId = AutoCADDwgService.ImportIntoCurrentDocument(task);
                // If selecting or zooming fails, the error is logged and the import still counts
                // as successful.
                try { AutoCADDwgService.FocusImportedRoot(rootId); }
                catch (Exception focusError) { LiveSyncLogger.Error("Focus imported root task=" + task.TaskId, focusError); }
                // The state is stored before the status is sent, so any later repeat of the
                // request gets IMPORT_SUCCESS.
                _incomingStates[task.TaskId] = "IMPORT_SUCCESS";
                LiveSyncLogger.Log("RhinoToAutoCAD", "IMPORT_SUCCESS task=" + task.TaskId);
                SendStatusAsync(task, "IMPORT_SUCCESS", null, null);
            }
            catch (Exception ex)
            {
                // Marking the task IMPORT_FAILED lets HandleIncoming accept and queue the same
                // task id again.
                _incomingStates[task.TaskId] = "IMPORT_FAILED";
                LiveSyncLogger.Error("Import task=" + task.TaskId, ex);
                SendStatusAsync(task, "IMPORT_FAILED", "IMPORT_FAILED", ex.Message);
            }
        }

        /// <summary>
        /// Returns immediately. The pipe name is derived from the task's source application,
        /// process id and instance id, so the status goes back to the sender of the request.
        /// </summary>
        private void SendStatusAsync(SyncTask task, string type, string errorCode, string errorMessage)
        {
            var target = new InstanceInfo { Application = task.SourceApplication, ProcessId = task.SourceProcessId, InstanceId = task.SourceInstanceId, PipeName = PipeNames.For(task.SourceApplication, task.SourceProcessId, task.SourceInstanceId) };
            var delivery = new StatusDelivery { Target = target, Message = IpcMessage.Status(type, task, errorCode, errorMessage) };
            lock (_statusSendGate)
            {
                // ContinueWith with TaskContinuationOptions.None runs even if the previous
                // delivery faulted, and DeliverStatus catches its own errors, so one failed status
                // does not block later ones.
                _statusSendTail = _statusSendTail == null
                    ? Task.Factory.StartNew(() => DeliverStatus(delivery), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                    : _statusSendTail.ContinueWith(_ => DeliverStatus(delivery), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        private sealed class StatusDelivery { public InstanceInfo Target { get; set; } public IpcMessage Message { get; set; } }

        /// <summary>
        /// Makes up to three attempts; a null response or one carrying an error_code counts as a
        /// failure. Only the last error is logged.
        /// </summary>
        private void DeliverStatus(StatusDelivery delivery)
        {
            Exception lastError = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    IpcMessage response = _client.Send(delivery.Target, delivery.Message, 3000);
                    if (response == null) throw new System.IO.IOException("Status receiver returned an empty response.");
                    if (!string.IsNullOrWhiteSpace(response.error_code)) throw new InvalidOperationException(response.error_message ?? response.error_code);
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // Waits 150 ms after the first failure and 300 ms after the second, with no
                    // wait after the third.
                    if (attempt < 3) Thread.Sleep(150 * attempt);
                }
            }
            LiveSyncLogger.Error("Send status " + delivery.Message.message_type, lastError);
        }

        /// <summary>
        /// Runs on the timer. Tasks in IMPORT_ACCEPTED or IMPORTING get two minutes since their
        /// last state change, and all others, such as REQUEST_SENT, get ten seconds. For example, a
        /// request still unacknowledged after 11 seconds is dropped and its payload deleted.
        /// </summary>
        private void MonitorOutgoing(object state)
        {
            var now = DateTime.UtcNow;
            // Enumerating a ConcurrentDictionary while it changes does not throw, so removals here
            // and in HandleIncoming can overlap.
            foreach (SyncTask task in _outgoing.Values)
            {
                TimeSpan timeout = string.Equals(task.State, "IMPORT_ACCEPTED", StringComparison.OrdinalIgnoreCase) || string.Equals(task.State, "IMPORTING", StringComparison.OrdinalIgnoreCase)
                    ? TimeSpan.FromMinutes(2) : TimeSpan.FromSeconds(10);
                if (now - task.LastStateTime <= timeout) continue;
                SyncTask removed;
                // The timeout is logged and the payload deleted here only when this TryRemove
                // succeeds.
                if (_outgoing.TryRemove(task.TaskId, out removed))
                {
                    LiveSyncLogger.Log("AutoCADToRhino", "TIMEOUT task=" + task.TaskId + " state=" + task.State);
                    LiveSyncPaths.DeletePayload(task.FilePath);
                }
            }
        }

        /// <summary>
        /// Returns null when the message can be handled, or otherwise the error text used in the
        /// INVALID_REQUEST reply.
        /// </summary>
        private string Validate(IpcMessage message)
        {
            if (message == null) return "Empty message.";
            if (message.protocol_version != "1.0" && message.protocol_version != "1.1") return "Unsupported protocol version.";
            if (string.IsNullOrWhiteSpace(message.task_id) || string.IsNullOrWhiteSpace(message.message_type)) return "TaskId or message type is missing.";
            // The target must name AutoCAD in any letter case and match this instance's process id
            // and instance id.
            if (!string.Equals(message.target_application, "AutoCAD", StringComparison.OrdinalIgnoreCase) || message.target_process_id != Registry.Current.ProcessId || !string.Equals(message.target_instance_id, Registry.Current.InstanceId, StringComparison.OrdinalIgnoreCase))
                return "Message target does not match this AutoCAD instance.";
            if (message.message_type == "IMPORT_REQUEST" && message.EffectiveFormat() != "dwg") return "Only DWG model payloads are supported.";
            return null;
        }

        /// <summary>
        /// Repeated calls do nothing. A startup that is scheduled but has not yet run is cancelled.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_bootstrapScheduled)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnBootstrapIdle;
                _bootstrapScheduled = false;
            }
            DisposeStartedServices();
        }

        private void DisposeStartedServices()
        {
            // Removing a handler that was never added has no effect, so this also works after a
            // partial startup.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            if (_ribbon != null) _ribbon.Dispose();
            if (_monitor != null) _monitor.Dispose();
            if (_server != null) _server.Dispose();
            if (Registry != null) Registry.Dispose();
            // Clearing _started makes SendSelectionToRhino throw after teardown.
            _ribbon = null; _monitor = null; _server = null; Registry = null; _started = false;
        }
    }
}
