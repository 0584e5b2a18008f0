using System;
using System.Collections.Generic;
using Rhino;

namespace Analysis;

internal sealed class DocumentWatcher
{
    /// <summary>
    /// A single static instance, so every open document shares this watcher; per-document state
    /// lives in sessions.
    /// </summary>
    private static DocumentWatcher instance;

    private readonly Dictionary<uint, DocumentSession> sessions;

    private bool isAttached;

    private UndoTracker undoTracker;

    private sealed class ObjectLink
    {
        internal Guid SourceId;

        internal Guid TargetId;

        internal HistoryStack<LayerIndex>.Checkpoint SourceState;

        internal HistoryStack<LayerIndex>.Checkpoint TargetState;
    }

    private sealed class DocumentSession
    {
        internal readonly RhinoDoc Document;

        /// <summary>
        /// Readonly fixes only the reference; the stack's contents can still change during the
        /// session.
        /// </summary>
        internal readonly HistoryStack<LayerIndex> Cache;

        internal LayerIndex Current;

        internal readonly Dictionary<uint, ObjectLink> Links;

        internal bool IsDirty;

        internal bool IsLocked;

        internal bool IsClosed;

        internal bool IsActive;

        internal int Index;

        internal int Total;

        internal uint FirstId;

        internal uint LastId;

        internal bool IsFinal;

        internal HistoryStack<LayerIndex>.Checkpoint PendingState;
    }
}
