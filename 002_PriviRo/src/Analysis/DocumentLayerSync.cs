using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;

namespace Analysis;

internal static class DocumentLayerSync
{
    /// <summary>
    /// Tuple keys compare by value, so a freshly built pair with the same two numbers finds the
    /// existing pending record.
    /// </summary>
    private static readonly Dictionary<Tuple<uint, uint>, UndoRecord> PendingCaptures = new();
    private static readonly Dictionary<uint, LayerGroup> Snapshots = new();
    private static bool isSynchronizingLayers;
    private static bool handlersAttached;
    private static int captureCounter;

    private sealed class LayerEntry
    {
        internal LayerRecord Layer;
        internal string LayerName;
        internal Guid LayerId;
        internal Guid ParentId;
        internal bool IsVisible;
        internal bool IsLocked;
        internal bool IsModified;
    }

    private sealed class LayerGroup
    {
        internal Guid Id;
        /// <summary>
        /// Keyed by layer id, so a group holds at most one entry per layer.
        /// </summary>
        internal Dictionary<Guid, LayerEntry> Layers;
    }

    private sealed class DocumentRecord
    {
        internal uint SerialNumber;
        internal int Depth;
        internal string Description;
        internal LayerGroup Before;
        internal LayerGroup After;
        /// <summary>
        /// The readonly modifier fixes only the set reference; ids can still be added or removed.
        /// </summary>
        internal readonly HashSet<Guid> ChangedIds;
    }

    private sealed class UndoRecord
    {
        internal DocumentRecord Record;
        internal bool IsRestored;
    }

    internal sealed partial class LayerSyncSession : IDisposable
    {
        private readonly RhinoDoc document;
        private readonly string label;
        private readonly LayerGroup beforeGroup;
        private readonly LayerGroup afterGroup;
        private bool isCommitted;
        private bool isDisposed;
        private bool hasChanges;
        private readonly HashSet<Guid> touchedIds;
        private bool isActive;
    }

    private static class UndoEventHub
    {
        /// <summary>
        /// This is a plain field, not an event, so assigning with "=" replaces every earlier
        /// handler.
        /// </summary>
        public static EventHandler<CustomUndoEventArgs> CustomUndoRaised;
    }
}
