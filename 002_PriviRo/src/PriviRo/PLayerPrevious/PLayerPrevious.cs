using System;
using System.Collections.Generic;
using System.Linq;
using Analysis;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace PriviRo.PLayerPrevious
{
  /// <summary>piggy layer previous command class.</summary>
  [System.Runtime.InteropServices.Guid("2B959C09-8B26-47E6-9E61-409D6E79F377")]
  public sealed partial class PLayerPreviousCommand : Command
  {
    public override string EnglishName => "PLayerPrevious";

    /// <summary>puts the layers back as they were before the last layer change; each run goes one step further back.</summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (!DocumentWatcher.Instance.TryGetPrevious(doc, out var state))
      {
        RhinoApp.WriteLine("No previous layer state.");
        return Result.Nothing;
      }
      using (var session = new DocumentLayerSync.LayerSyncSession(doc, EnglishName))
      {
        session.Apply(state);
        session.Commit();
      }
      return Result.Success;
    }
  }
}

namespace Analysis
{
  /// <summary>layer state class: the records of all layers.</summary>
  internal sealed class LayerState
  {
    /// <summary>stores layer records by identifier.</summary>
    internal Dictionary<Guid, LayerRecord> Records;
  }

  /// <summary>layer state tools class.</summary>
  internal static class LayerStateTools
  {
    /// <summary>record of a layer as it stands.</summary>
    internal static LayerRecord ToRecord(Layer layer, bool isCurrent)
    {
      return new LayerRecord
      {
        LayerId = layer.Id,
        ParentLayerId = layer.ParentLayerId,
        Name = layer.Name,
        IsVisible = layer.IsVisible,
        IsLocked = layer.IsLocked,
        IsExpanded = layer.IsExpanded,
        IsCurrent = isCurrent,
        ColorArgb = layer.Color.ToArgb(),
        LineTypeIndex = layer.LinetypeIndex,
        LineWeight = layer.PlotWeight,
      };
    }

    /// <summary>layer state of a document; with a change given, the state just before that change.</summary>
    internal static LayerState Capture(RhinoDoc doc, LayerTableEventArgs change = null)
    {
      var current = change?.EventType == LayerTableEventType.Current ? change.OldState.Index : doc.Layers.CurrentLayerIndex;
      var captured = new LayerState { Records = new Dictionary<Guid, LayerRecord>() };
      foreach (var layer in doc.Layers)
      {
        var state = change?.EventType == LayerTableEventType.Modified && change.OldState.Id == layer.Id ? change.OldState : layer;
        captured.Records[layer.Id] = ToRecord(state, layer.Index == current);
      }
      return captured;
    }

    /// <summary>true when both states hold the same layers with the same settings.</summary>
    internal static bool SameState(LayerState a, LayerState b)
    {
      return a.Records.Count == b.Records.Count && a.Records.All(p => b.Records.TryGetValue(p.Key, out var r) && SameRecord(p.Value, r));
    }

    /// <summary>true when both records hold the same settings.</summary>
    internal static bool SameRecord(LayerRecord a, LayerRecord b)
    {
      return a.ParentLayerId == b.ParentLayerId && a.Name == b.Name && a.IsVisible == b.IsVisible && a.IsLocked == b.IsLocked
        && a.IsExpanded == b.IsExpanded && a.IsCurrent == b.IsCurrent && a.ColorArgb == b.ColorArgb
        && a.LineTypeIndex == b.LineTypeIndex && a.LineWeight == b.LineWeight;
    }

    /// <summary>snapshot class.</summary>
    internal sealed class LayerSnapshot
    {
      /// <summary>stores layer identifiers.</summary>
      internal readonly List<Guid> Ids;

      /// <summary>stores layers by identifier.</summary>
      internal readonly Dictionary<Guid, Layer> LayersById;

      /// <summary>stores layer records by identifier.</summary>
      internal readonly Dictionary<Guid, LayerRecord> RecordsById;

      /// <summary>refers selected layer.</summary>
      internal Guid SelectedId;

      /// <summary>stores layer names.</summary>
      internal readonly List<string> Names;

      /// <summary>stores full paths.</summary>
      internal readonly List<string> FullPaths;
    }
  }

  /// <summary>layer record class.</summary>
  internal sealed class LayerRecord
  {
    /// <summary>stores layer identifier.</summary>
    internal Guid LayerId;

    /// <summary>refers parent identifier.</summary>
    internal Guid ParentLayerId;

    /// <summary>refers material identifier.</summary>
    internal Guid MaterialId;

    /// <summary>stores plot style identifier.</summary>
    internal Guid PlotStyleId;

    /// <summary>stores viewport identifier.</summary>
    internal Guid ViewportId;

    /// <summary>stores layer name.</summary>
    internal string Name;

    /// <summary>stores visible flag.</summary>
    internal bool IsVisible;

    /// <summary>stores locked flag.</summary>
    internal bool IsLocked;

    /// <summary>stores expanded flag.</summary>
    internal bool IsExpanded;

    /// <summary>stores selected flag.</summary>
    internal bool IsSelected;

    /// <summary>stores dirty flag.</summary>
    internal bool IsDirty;

    /// <summary>stores current flag.</summary>
    internal bool IsCurrent;

    /// <summary>stores hidden flag.</summary>
    internal bool IsHidden;

    /// <summary>stores printable flag.</summary>
    internal bool IsPrintable;

    /// <summary>stores colour as ARGB.</summary>
    internal int ColorArgb;

    /// <summary>stores line type index.</summary>
    internal int LineTypeIndex;

    /// <summary>stores line weight index.</summary>
    internal int LineWeightIndex;

    /// <summary>stores depth.</summary>
    internal int Depth;

    /// <summary>stores line weight.</summary>
    internal double LineWeight;
  }

  /// <summary>history stack class.</summary>
  internal sealed class HistoryStack<T>
  {
    /// <summary>default capacity.</summary>
    internal const int DefaultCapacity = 15;

    /// <summary>entry class.</summary>
    internal sealed class HistoryEntry
    {
      /// <summary>stores entry identifier.</summary>
      internal readonly Guid Id;

      /// <summary>stores stored item.</summary>
      private T payload;

      internal HistoryEntry(T payload)
      {
        Id = Guid.NewGuid();
        this.payload = payload;
      }

      /// <summary>gets stored item.</summary>
      internal T Payload => payload;
    }

    /// <summary>checkpoint class.</summary>
    internal sealed class Checkpoint
    {
      /// <summary>stores version.</summary>
      internal int Version;

      /// <summary>stores entries.</summary>
      internal System.Collections.Generic.List<HistoryStack<T>.HistoryEntry> Entries;
    }

    /// <summary>stores history entries.</summary>
    private readonly System.Collections.Generic.List<HistoryStack<T>.HistoryEntry> entries;

    /// <summary>stores item comparer.</summary>
    private readonly System.Func<T, T, bool> comparer;

    /// <summary>stores cursor.</summary>
    private int cursor;

    internal HistoryStack(System.Func<T, T, bool> comparer)
    {
      entries = new System.Collections.Generic.List<HistoryStack<T>.HistoryEntry>();
      this.comparer = comparer;
      cursor = -1;
    }

    /// <summary>adds an item after the cursor and drops the entries past it; an item equal to the one at the cursor is not added.
    /// beyond the capacity the oldest entry goes.</summary>
    internal bool Push(T item)
    {
      if (cursor >= 0 && comparer(entries[cursor].Payload, item)) return false;
      entries.RemoveRange(cursor + 1, entries.Count - cursor - 1);
      entries.Add(new HistoryEntry(item));
      if (entries.Count > DefaultCapacity) entries.RemoveAt(0);
      cursor = entries.Count - 1;
      return true;
    }

    /// <summary>moves the cursor one entry back and gives the item there; false when no earlier entry is left.</summary>
    internal bool TryStepBack(out T item)
    {
      item = default;
      if (cursor <= 0) return false;
      item = entries[--cursor].Payload;
      return true;
    }
  }
}
