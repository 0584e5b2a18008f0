using System;

namespace Markers;

/// <summary>Finds the object and component under a viewport point.</summary>
internal sealed partial class PointSnapper : IDisposable
{
    /// <summary>
    /// Fixed at construction for the snapper's lifetime.
    /// </summary>
    private readonly bool SnapEnabled;

    /// <summary>The snapper holds nothing to free.</summary>
    public void Dispose()
    {
    }
}
