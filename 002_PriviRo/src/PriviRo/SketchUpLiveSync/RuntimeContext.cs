using System;
using Rhino;

namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// The host side of the link: this instance's registry entry, the pipe server SketchUp talks
    /// to, and the queue that applies what arrives on the Rhino thread.
    /// </summary>
    public sealed class RuntimeContext : IDisposable
    {
        private readonly InstanceRegistry _registry;
        private readonly ImportQueue _queue;
        private readonly IpcServer _server;

        public RuntimeContext(string version)
        {
            _registry = new InstanceRegistry("Rhino", version);
            SyncRuntime.InstanceId = _registry.Current.InstanceId;
            _queue = new ImportQueue(this);
            _server = new IpcServer(this);
        }

        /// <summary>
        /// The name published in the registry entry, where peers look it up.
        /// </summary>
        public string PipeName
        {
            get { return _registry.Current.PipeName; }
        }

        public InstanceRegistry Registry
        {
            get { return _registry; }
        }

        public void Start()
        {
            _registry.Start();
            _server.Start();
        }

        /// <summary>
        /// View tasks carry no file and are applied as a camera; every other task imports its file.
        /// </summary>
        public void HandleSketchUpTask(SyncTask task)
        {
            if (task.View != null && string.IsNullOrEmpty(task.FilePath))
            {
                task.Direction = SyncDirection.FromSketchUpView;
            }
            _queue.Enqueue(task);
        }

        public void ExecuteOnRhino(Action action)
        {
            RhinoApp.InvokeOnUiThread(action);
        }

        public void OnImportCompleted(string message)
        {
            RhinoApp.WriteLine(message);
        }

        public void OnExportProgress(SyncTask task)
        {
            RhinoApp.WriteLine("SketchUp Live Sync: " + task.Stage + " " + task.ProgressPercent + "% " + task.FilePath);
        }

        public void OnError(SyncTask task, Exception exception)
        {
            RhinoApp.WriteLine("SketchUp Live Sync: " + task.Error.Code + ": " + ExceptionMessage.ToUserText(exception));
        }

        /// <summary>
        /// Stops serving, then marks the registry entry unavailable.
        /// </summary>
        public void Dispose()
        {
            _server.Dispose();
            _registry.Dispose();
        }
    }
}
