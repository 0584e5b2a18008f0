using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PriviRo.AutoCADLiveSync
{
    /// <summary>
    /// Sends one JSON line over the target's pipe and waits for the single reply line. Safe to
    /// use from several threads: each call has its own connection.
    /// </summary>
    internal sealed class IpcClient
    {
        /// <summary>
        /// Connect and read each get the full timeout. A timeout or pipe failure throws; a pipe
        /// closed without a reply gives null.
        /// </summary>
        public IpcMessage Send(InstanceInfo target, IpcMessage message, int timeoutMilliseconds)
        {
            using (var pipe = new NamedPipeClientStream(".", target.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                pipe.Connect(timeoutMilliseconds);
                // No byte order mark goes ahead of the line; both wrappers leave the pipe open.
                using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true))
                {
                    writer.WriteLine(JsonConvert.SerializeObject(message));
                    Task<string> line = reader.ReadLineAsync();
                    if (!line.Wait(timeoutMilliseconds)) throw new TimeoutException("No reply from " + target.PipeName + " within " + timeoutMilliseconds + " ms.");
                    return line.Result == null ? null : JsonConvert.DeserializeObject<IpcMessage>(line.Result);
                }
            }
        }
    }
}
