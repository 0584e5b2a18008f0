/*
 * Runs a background named-pipe server. Start launches RunAsync on the thread pool. The loop
 * accepts one client at a time, reads one line, deserializes it into an IpcMessage, builds a reply
 * in HandleMessage, writes one JSON line back and closes the connection. HandleMessage checks the
 * protocol and target identity, then turns export, selection, view and viewport messages into a
 * SyncTask handed to the runtime. Dispose cancels the loop and waits up to one second for it to
 * finish.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PriviRo.SketchUpLiveSync
{
    public sealed class IpcServer : IDisposable
    {
        private readonly RuntimeContext _runtime;
        /// <summary>
        /// Cancelling this ends a pending WaitForConnectionAsync and the retry delay, which stops
        /// the accept loop.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        private Task _runTask;

        public IpcServer(RuntimeContext runtime)
        {
            _runtime = runtime;
            _cts = new CancellationTokenSource();
        }

        public void Start()
        {
            _runTask = Task.Run(RunAsync);
        }

        private async Task RunAsync()
        {
            Logger.Log("SketchUp", SketchUpBridgeProtocol.MessageBridgeStatus() + ": Rhino App (pid " + SyncRuntime.ProcessId + ", instance " + SyncRuntime.InstanceId + ")");
            // Holds the pipe instance created in advance during the previous connection, carried
            // into the next iteration and disposed once the loop exits.
            NamedPipeServerStream next = null;
            while (!_cts.IsCancellationRequested)
            {
                string line;
                IpcMessage response;
                try
                {
                    // Clients are served one at a time. The next instance is created as soon as
                    // one connects, so a client connecting while this one is answered waits for it
                    // instead of being dropped when this instance closes.
                    var server = next ?? new NamedPipeServerStream(_runtime.PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    next = null;
                    // A wait that is cancelled or fails closes this instance, so it cannot hold the pipe name.
                    try { await server.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false); }
                    catch { server.Dispose(); throw; }
                    using (var reader = new StreamReader(server))
                    using (var writer = new StreamWriter(server) { AutoFlush = true })
                    {
                        // The instance limit passed is 2: the one serving now plus this waiting
                        // one. The current instance is disposed at the end of the using block
                        // before another is created, so the count never goes above two.
                        next = new NamedPipeServerStream(_runtime.PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        // Exactly one line is read per connection. If the client closes without
                        // writing, line is null, deserialization throws, and the catch below still
                        // tries to send a reply.
                        line = await reader.ReadLineAsync().ConfigureAwait(false);
                        IpcMessage incoming = null;
                        try
                        {
                            // A JSON body of "null" yields a null message, and HandleMessage
                            // throws "Empty IPC message." for it.
                            incoming = JsonConvert.DeserializeObject<IpcMessage>(line);
                            response = HandleMessage(incoming);
                        }
                        catch (Exception ex)
                        {
                            // The fallback reply is a Status message with a ProtocolMismatch code.
                            // It is addressed back to the sender when deserialization succeeded,
                            // and otherwise to "SketchUp" with process id 0.
                            Logger.LogError("IpcServer.HandleMessage", ex);
                            response = new IpcMessage
                            {
                                protocol_version = SketchUpBridgeProtocol.Version,
                                message_type = SketchUpBridgeProtocol.TypeStatus,
                                source_application = "Rhino",
                                target_application = incoming != null ? incoming.source_application : "SketchUp",
                                target_process_id = incoming != null ? incoming.source_process_id : 0,
                                target_instance_id = incoming != null ? incoming.source_instance_id : null,
                                task_id = incoming != null ? incoming.task_id : null,
                                source_process_id = SyncRuntime.ProcessId,
                                source_instance_id = SyncRuntime.InstanceId,
                                created_time = DateTimeOffset.UtcNow.ToString("o"),
                                timestamp = DateTimeOffset.UtcNow.ToString("o"),
                                error_code = SyncErrorCode.ProtocolMismatch,
                                error_message = ex.Message
                            };
                        }
                        Logger.Log("IpcServer", "Sending response: " + response.message_type + " task=" + (response.task_id ?? "-"));
                        // Each reply is a single JSON line, and AutoFlush pushes it into the pipe
                        // before the using blocks dispose the stream.
                        await writer.WriteLineAsync(JsonConvert.SerializeObject(response));
                        Logger.Log("IpcServer", "Response sent: " + response.message_type + " task=" + (response.task_id ?? "-"));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop, and the pre-created instance is disposed after
                    // it.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a broken pipe, is logged and followed by a
                    // one-second pause so that a repeating error does not spin the loop.
                    Logger.LogError("IpcServer.RunAsync", ex);
                    await Task.Delay(1000, _cts.Token).ConfigureAwait(false);
                }
            }
            next?.Dispose();
        }

        /// <summary>
        /// Parses a raw JSON string and delegates to the typed overload.
        /// </summary>
        private IpcMessage HandleMessage(string json)
        {
            var message = JsonConvert.DeserializeObject<IpcMessage>(json);
            return HandleMessage(message);
        }

        /// <summary>
        /// Checks run in order: a null request throws; an incompatible protocol gets an error
        /// reply; a hello gets an ack with no identity check; then identity is validated; then
        /// task-bearing types are handled, then status queries. Anything else gets an error reply.
        /// </summary>
        private IpcMessage HandleMessage(IpcMessage request)
        {
            if (request == null)
            {
                throw new InvalidOperationException("Empty IPC message.");
            }
            if (!SketchUpBridgeProtocol.IsCompatible(request.protocol_version))
            {
                Logger.Log(SyncErrorCode.ProtocolMismatch + ": unsupported protocol version " + request.protocol_version);
                return CreateErrorResponse(request.source_application, request);
            }
            if (string.Equals(request.message_type, SketchUpBridgeProtocol.TypeHello, StringComparison.Ordinal))
            {
                return CreateResponse(request, SketchUpBridgeProtocol.TypeHelloAck, request.source_application);
            }

            string identityError;
            // The message must target "Rhino" with this process's id and instance id, as reported
            // by SyncRuntime.
            if (!request.ValidateFor("Rhino", SyncRuntime.ProcessId, SyncRuntime.InstanceId, out identityError))
            {
                Logger.Log(identityError);
                var rejected = CreateErrorResponse(request.source_application, request);
                // Splits ValidateFor's "code: detail" text at its first colon into error_code and
                // error_message. If no colon appears after position 0, the code falls back to
                // TargetIdentityMismatch and the whole text becomes the message.
                var colon = identityError != null ? identityError.IndexOf(':') : -1;
                rejected.error_code = colon > 0 ? identityError.Substring(0, colon).Trim() : SyncErrorCode.TargetIdentityMismatch;
                rejected.error_message = colon > 0 ? identityError.Substring(colon + 1).Trim() : identityError;
                return rejected;
            }

            if (string.Equals(request.message_type, SketchUpBridgeProtocol.TypeExportRequest, StringComparison.Ordinal)
                || string.Equals(request.message_type, SketchUpBridgeProtocol.TypeSelectionUpdate, StringComparison.Ordinal)
                || string.Equals(request.message_type, SketchUpBridgeProtocol.TypeViewUpdate, StringComparison.Ordinal)
                || string.Equals(request.message_type, SketchUpBridgeProtocol.TypeViewportUpdate, StringComparison.Ordinal))
            {
                // View messages get an empty FilePath, and a blank payload type defaults to
                // Model3dm. A malformed created_time makes DateTimeOffset.Parse throw, which
                // produces the Status error reply in RunAsync. Only viewport updates convert
                // view_data through FromViewportMessage; the other types pass it through
                // unchanged.
                var task = new SyncTask
                {
                    TaskId = request.task_id,
                    FilePath = SketchUpBridgeProtocol.IsViewMessage(request.message_type) ? string.Empty : request.file_path,
                    Direction = SyncDirection.SketchUpToRhino,
                    SourceApplication = request.source_application,
                    SourceVersion = request.source_version,
                    SourceProcessId = request.source_process_id,
                    SourceInstanceId = request.source_instance_id,
                    TargetApplication = request.target_application,
                    TargetProcessId = request.target_process_id,
                    TargetInstanceId = request.target_instance_id,
                    PayloadType = string.IsNullOrWhiteSpace(request.payload_type) ? SyncPayloadType.Model3dm : request.payload_type,
                    FileFormat = request.EffectiveFileFormat(),
                    FileVersion = request.file_version,
                    FileSize = request.file_size,
                    FileHash = request.file_hash,
                    SourceUnit = request.source_unit,
                    CreatedAt = request.created_time != null ? DateTimeOffset.Parse(request.created_time) : DateTimeOffset.UtcNow,
                    View = request.message_type == SketchUpBridgeProtocol.TypeViewportUpdate
                        ? ViewSyncData.FromViewportMessage(request.view_data)
                        : request.view_data
                };
                // The Status reply is written only after HandleSketchUpTask returns, so the client
                // waits for that call.
                _runtime.HandleSketchUpTask(task);
                return CreateResponse(request, SketchUpBridgeProtocol.TypeStatus, request.source_application);
            }
            if (string.Equals(request.message_type, SketchUpBridgeProtocol.TypeStatusQuery, StringComparison.Ordinal))
            {
                return CreateResponse(request, SketchUpBridgeProtocol.TypeStatus, request.source_application);
            }
            // Unrecognised message types get an error reply carrying the ProtocolMismatch code.
            return CreateErrorResponse(request.source_application, request);
        }

        /// <summary>
        /// error_code is always ProtocolMismatch here, and callers may overwrite it.
        /// fallbackApplication is only used when the request is null.
        /// </summary>
        private static IpcMessage CreateErrorResponse(string fallbackApplication, IpcMessage request)
        {
            var response = CreateResponse(request, SketchUpBridgeProtocol.TypeError, request != null ? request.source_application : fallbackApplication);
            response.error_code = SyncErrorCode.ProtocolMismatch;
            return response;
        }

        /// <summary>
        /// Addresses the reply back to the requester: its source fields become the target fields
        /// and task_id is echoed. When the request has no source_application, the target falls back
        /// to fallbackApplication and then to "SketchUp".
        /// </summary>
        private static IpcMessage CreateResponse(IpcMessage request, string messageType, string fallbackApplication)
        {
            return new IpcMessage
            {
                protocol_version = SketchUpBridgeProtocol.Version,
                message_type = messageType,
                source_application = "Rhino",
                target_application = request != null && !string.IsNullOrEmpty(request.source_application) ? request.source_application : (fallbackApplication ?? "SketchUp"),
                target_process_id = request != null ? request.source_process_id : 0,
                target_instance_id = request != null ? request.source_instance_id : null,
                task_id = request != null ? request.task_id : null,
                source_process_id = SyncRuntime.ProcessId,
                source_instance_id = SyncRuntime.InstanceId,
                created_time = DateTimeOffset.UtcNow.ToString("o"),
                timestamp = DateTimeOffset.UtcNow.ToString("o")
            };
        }

        /// <summary>
        /// Cancels the loop, waits at most one second for it while ignoring any exception from the
        /// wait, then disposes the token source.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            try { _runTask?.Wait(1000); } catch { }
            _cts.Dispose();
        }
    }
}
