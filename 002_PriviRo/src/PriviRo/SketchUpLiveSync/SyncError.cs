using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace PriviRo.SketchUpLiveSync
{
    public sealed class SyncError
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public static class ExceptionMessage
    {
        /// <summary>
        /// The innermost exception's message, which names the actual failure.
        /// </summary>
        public static string ToUserText(Exception exception)
        {
            return exception.GetBaseException().Message;
        }
    }

    /// <summary>
    /// One JSON object per line, as IpcServer reads and writes them.
    /// </summary>
    public static class IpcFraming
    {
        public static void WriteMessage(StreamWriter writer, IpcMessage message)
        {
            writer.WriteLine(JsonConvert.SerializeObject(message));
            writer.Flush();
        }

        /// <summary>
        /// A null line means the other side closed the pipe without replying.
        /// </summary>
        public static IpcMessage ReadMessage(string line)
        {
            if (line == null)
            {
                throw new IOException("IPC 连接已关闭，未收到响应");
            }
            return JsonConvert.DeserializeObject<IpcMessage>(line);
        }
    }

    public static class ProcessProbe
    {
        /// <summary>
        /// Asks the system whether the process is running; an id no process has is NotAlive.
        /// </summary>
        public static ProcessLiveness GetLiveness(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    return process.HasExited ? ProcessLiveness.NotAlive : ProcessLiveness.Alive;
                }
            }
            catch (ArgumentException)
            {
                return ProcessLiveness.NotAlive;
            }
        }
    }
}
