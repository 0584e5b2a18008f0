using System;
using System.Collections.Generic;
using Rhino.Commands;
using Rhino.DocObjects;

namespace PriviRo.PLayerPrevious
{
  /// <summary>piggy layer previous command class.</summary>
  [System.Runtime.InteropServices.Guid("2B959C09-8B26-47E6-9E61-409D6E79F377")]
  public sealed partial class PLayerPreviousCommand : Command
  {
  }
}

namespace Analysis
{
  /// <summary>layer index class.</summary>
  internal sealed class LayerIndex
  {
    /// <summary>stores layer records by identifier.</summary>
    internal Dictionary<Guid, LayerRecord> Records;
  }

  /// <summary>layer state tools class.</summary>
  internal static class LayerStateTools
  {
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

    /// <summary>stores color index.</summary>
    internal int ColorIndex;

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
  }
}
