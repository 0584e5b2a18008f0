/*
 * Applies recorded layer states to a Rhino document and turns each committed change into one undo
 * step. A LayerSyncSession captures every layer when it is created. It then applies LayerState
 * records through the shared Apply helper and keeps only those that actually changed. Dispose
 * opens an undo record, stores the before and after groups under the document and undo serial
 * pair, and adds a custom undo event. OnCustomUndo finds that entry and reapplies Before or After,
 * alternating on each call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Analysis;

internal static class DocumentLayerSync
{
    /// <summary>
    /// Keyed by document runtime serial plus undo record serial, so records from different open
    /// documents stay apart; entries are only ever added, in Dispose.
    /// </summary>
    private static readonly Dictionary<Tuple<uint, uint>, UndoRecord> PendingCaptures = new();
    private static readonly Dictionary<uint, LayerGroup> Snapshots = new();
    private static bool isSynchronizingLayers;
    private static bool handlersAttached;
    private static int captureCounter;

    /// <summary>
    /// True while a session applies a layer state or an undo puts one back.
    /// </summary>
    internal static bool IsSynchronizing => isSynchronizingLayers;

    private static LayerGroup Capture(RhinoDoc doc)
    {
        var group = new LayerGroup { Id = Guid.NewGuid(), Layers = new Dictionary<Guid, LayerEntry>() };
        foreach (var record in LayerStateTools.Capture(doc).Records.Values)
            group.Layers[record.LayerId] = new LayerEntry { Layer = record, LayerId = record.LayerId };
        return group;
    }

    /// <summary>
    /// Gives the layer the recorded settings and makes it current when it was; true when anything
    /// changed. A layer that is gone is left out.
    /// </summary>
    private static bool Apply(RhinoDoc doc, LayerRecord record)
    {
        // Matches by Id rather than index or name, so a renamed or reordered layer is still found.
        var layer = doc.Layers.FirstOrDefault(l => l.Id == record.LayerId);
        if (layer == null) return false;
        var changed = false;
        // The comparison record is built with the recorded IsCurrent, so the current-layer flag
        // plays no part in this check and is handled below.
        if (!LayerStateTools.SameRecord(LayerStateTools.ToRecord(layer, record.IsCurrent), record))
        {
            var settings = new Layer
            {
                Name = record.Name,
                ParentLayerId = record.ParentLayerId,
                IsVisible = record.IsVisible,
                IsLocked = record.IsLocked,
                IsExpanded = record.IsExpanded,
                Color = Color.FromArgb(record.ColorArgb),
                LinetypeIndex = record.LineTypeIndex,
                PlotWeight = record.LineWeight,
            };
            // The true argument is the quiet flag; changed takes whatever Modify reports.
            changed = doc.Layers.Modify(settings, layer.Index, true);
        }
        // Only switches to a layer recorded as current; a record with IsCurrent false never clears
        // the current layer.
        if (record.IsCurrent && doc.Layers.CurrentLayerIndex != layer.Index)
            changed |= doc.Layers.SetCurrentLayerIndex(layer.Index, true);
        return changed;
    }

    /// <summary>
    /// Undo puts the layers back as they were before the session; redo as it left them.
    /// </summary>
    private static void OnCustomUndo(object sender, CustomUndoEventArgs e)
    {
        // Undo events for records that Dispose did not store are ignored.
        if (!PendingCaptures.TryGetValue(Tuple.Create(e.Document.RuntimeSerialNumber, e.UndoSerialNumber), out var undo)) return;
        isSynchronizingLayers = true;
        // IsRestored starts false, so the first call (undo) applies Before and the next (redo)
        // applies After; undo, redo, undo gives Before, After, Before. Before holds every layer
        // captured at session start, After only the layers the session changed.
        foreach (var entry in (undo.IsRestored ? undo.Record.After : undo.Record.Before).Layers.Values)
            Apply(e.Document, entry.Layer);
        isSynchronizingLayers = false;
        undo.IsRestored = !undo.IsRestored;
    }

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
        internal Dictionary<Guid, LayerEntry> Layers;
    }

    private sealed class DocumentRecord
    {
        internal uint SerialNumber;
        internal int Depth;
        internal string Description;
        internal LayerGroup Before;
        internal LayerGroup After;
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

        internal LayerSyncSession(RhinoDoc document, string label)
        {
            this.document = document;
            this.label = label;
            // Captured before any Apply call, so undo can restore every layer, including the ones
            // the session later changes.
            beforeGroup = Capture(document);
            afterGroup = new LayerGroup { Id = Guid.NewGuid(), Layers = new Dictionary<Guid, LayerEntry>() };
            // The shared flag stays raised for the whole life of the session, until Dispose.
            isActive = isSynchronizingLayers = true;
        }

        /// <summary>
        /// Puts every layer of the state back as recorded.
        /// </summary>
        internal void Apply(LayerState state)
        {
            foreach (var record in state.Records.Values)
            {
                // A missing or already matching layer is not recorded, so After lists only real
                // changes and hasChanges stays false when nothing moved.
                if (!DocumentLayerSync.Apply(document, record)) continue;
                afterGroup.Layers[record.LayerId] = new LayerEntry { Layer = record, LayerId = record.LayerId, IsModified = true };
                hasChanges = true;
            }
        }

        /// <summary>
        /// Must be called before Dispose, or no undo record is written.
        /// </summary>
        internal void Commit() => isCommitted = true;

        /// <summary>
        /// Ends the sync; a committed session that changed layers leaves one undo record.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed) return;
            isDisposed = true;
            isActive = isSynchronizingLayers = false;
            // Changes already applied stay in the document either way; an uncommitted or unchanged
            // session only skips the undo record.
            if (!isCommitted || !hasChanges) return;
            if (!handlersAttached)
            {
                // Assigned once; every AddCustomUndoEvent passes this same delegate, so all of
                // these undo steps reach OnCustomUndo.
                UndoEventHub.CustomUndoRaised = OnCustomUndo;
                handlersAttached = true;
            }
            var serial = document.BeginUndoRecord(label);
            var record = new DocumentRecord { SerialNumber = serial, Description = label, Before = beforeGroup, After = afterGroup };
            // Stored between BeginUndoRecord and EndUndoRecord under the same serial pair that
            // OnCustomUndo looks up.
            PendingCaptures[Tuple.Create(document.RuntimeSerialNumber, serial)] = new UndoRecord { Record = record };
            document.AddCustomUndoEvent(label, UndoEventHub.CustomUndoRaised);
            document.EndUndoRecord(serial);
        }
    }

    private static class UndoEventHub
    {
        public static EventHandler<CustomUndoEventArgs> CustomUndoRaised;
    }
}
