using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PriviRo.AutoCADLiveSync
{
    /// <summary>
    /// Serves this instance's pipe, one exchange per connection: it reads one JSON line, hands it
    /// to RuntimeContext.HandleIncoming and writes the returned reply as one JSON line.
    /// </summary>
    internal sealed class IpcServer : IDisposable
    {
        private readonly RuntimeContext _runtime;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private Task _runTask;

        public IpcServer(RuntimeContext runtime)
        {
            _runtime = runtime;
        }

        public void Start()
        {
            string pipeName = _runtime.Registry.Current.PipeName;
            _runTask = Task.Run(() => RunAsync(pipeName));
        }

        private async Task RunAsync(string pipeName)
        {
            NamedPipeServerStream next = null;
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // Byte mode: the protocol is line-framed, and message mode is not available on
                    // every platform. Clients are served one at a time; the next instance listens
                    // as soon as one connects, so a client connecting meanwhile is not dropped.
                    using (var server = next ?? new NamedPipeServerStream(pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        next = null;
                        await server.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                        next = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        using (var reader = new StreamReader(server, new UTF8Encoding(false), false, 4096, true))
                        using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                        {
                            string line = await reader.ReadLineAsync().ConfigureAwait(false);
                            IpcMessage response;
                            try
                            {
                                // A client that closes without sending gives a null line, which
                                // HandleIncoming answers as an empty message.
                                response = _runtime.HandleIncoming(line == null ? null : JsonConvert.DeserializeObject<IpcMessage>(line));
                            }
                            catch (Exception ex)
                            {
                                LiveSyncLogger.Error("IpcServer.HandleIncoming", ex);
                                response = IpcMessage.Reply("IMPORT_FAILED", null, "INVALID_REQUEST", ex.Message);
                            }
                            await writer.WriteLineAsync(JsonConvert.SerializeObject(response)).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (_cts.IsCancellationRequested) break;
                    LiveSyncLogger.Error("IpcServer.RunAsync", ex);
                    // A pause keeps a recurring pipe failure from spinning.
                    try { await Task.Delay(1000, _cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
            next?.Dispose();
        }

        public void Dispose()
        {
            _cts.Cancel();
            // Waits at most one second for the loop to stop.
            try { if (_runTask != null) _runTask.Wait(1000); } catch { }
        }
    }
}
