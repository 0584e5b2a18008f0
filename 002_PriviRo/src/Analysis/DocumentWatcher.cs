using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects.Tables;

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

    internal static DocumentWatcher Instance => instance ??= new DocumentWatcher();

    private DocumentWatcher()
    {
        sessions = new Dictionary<uint, DocumentSession>();
        undoTracker = new UndoTracker();
    }

    /// <summary>
    /// Starts recording the layer changes of every document; attaching twice changes nothing.
    /// </summary>
    internal void Attach()
    {
        if (isAttached) return;
        RhinoDoc.LayerTableEvent += OnLayerTableEvent;
        isAttached = true;
    }

    /// <summary>
    /// Moves the document's history one step back and gives the layer state there; false when
    /// nothing is left to go back to.
    /// </summary>
    internal bool TryGetPrevious(RhinoDoc doc, out LayerState state)
    {
        state = null;
        return sessions.TryGetValue(doc.RuntimeSerialNumber, out var session) && session.History.TryStepBack(out state);
    }

    /// <summary>
    /// Records the layer state before and after each change; the stack skips a state equal to the
    /// one at its cursor. Changes a layer sync makes are not recorded.
    /// </summary>
    private void OnLayerTableEvent(object sender, LayerTableEventArgs e)
    {
        if (undoTracker.IsReplaying) return;
        if (!sessions.TryGetValue(e.Document.RuntimeSerialNumber, out var session))
            sessions.Add(e.Document.RuntimeSerialNumber, session = new DocumentSession(e.Document));
        session.History.Push(LayerStateTools.Capture(e.Document, e));
        session.History.Push(LayerStateTools.Capture(e.Document));
    }

    private sealed class ObjectLink
    {
        internal Guid SourceId;

        internal Guid TargetId;

        internal HistoryStack<LayerState>.Checkpoint SourceState;

        internal HistoryStack<LayerState>.Checkpoint TargetState;
    }

    private sealed class DocumentSession
    {
        internal readonly RhinoDoc Document;

        /// <summary>
        /// Readonly fixes only the reference; the stack's contents can still change during the
        /// session.
        /// </summary>
        internal readonly HistoryStack<LayerState> History;

        internal LayerState Current;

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

        internal HistoryStack<LayerState>.Checkpoint PendingState;

        internal DocumentSession(RhinoDoc document)
        {
            Document = document;
            History = new HistoryStack<LayerState>(LayerStateTools.SameState);
        }
    }
}

/// <summary>
/// Tells the watcher when layers change because a layer sync applies a state or undoes one.
/// </summary>
internal sealed class UndoTracker
{
    internal bool IsReplaying => DocumentLayerSync.IsSynchronizing;
}
