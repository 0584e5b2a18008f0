// Stand-in for the AutoCAD application API (Autodesk.AutoCAD.ApplicationServices and .Core): the
// application with its idle event, version and document manager, and documents with their
// database, editor, lock and command input. The host example raises Idle and runs queued input.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document
    {
        private readonly object _lock = new object();

        public Document(Database database)
        {
            Database = database;
            Editor = new Editor();
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>
        /// Command strings sent with SendStringToExecute, waiting for the host to run them.
        /// </summary>
        public ConcurrentQueue<string> PendingInput { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Held until the returned lock is disposed; another thread asking for it waits.
        /// </summary>
        public DocumentLock LockDocument()
        {
            Monitor.Enter(_lock);
            return new DocumentLock(_lock);
        }

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            PendingInput.Enqueue(command);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        private object _lock;
        internal DocumentLock(object lockObject) { _lock = lockObject; }

        public void Dispose()
        {
            if (_lock == null) return;
            Monitor.Exit(_lock);
            _lock = null;
        }
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static event EventHandler Idle;

        public static Version Version { get; } = new Version(24, 3, 0, 0);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>
        /// Called by the host when it has nothing else to do; handlers may add or remove handlers
        /// while it runs, which takes effect from the next raise.
        /// </summary>
        public static void RaiseIdle()
        {
            EventHandler handlers = Idle;
            if (handlers != null) handlers(null, EventArgs.Empty);
        }
    }
}
