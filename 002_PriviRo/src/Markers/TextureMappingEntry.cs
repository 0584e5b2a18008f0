using System;
using Rhino.Geometry;

namespace Markers;
/// <summary>Immutable description of a single Rhino texture mapping attached to an object.</summary>
internal sealed partial class TextureMappingEntry : IDisposable
{
    private TextureMappingEntry(int Index,
                                Rhino.Render.TextureMapping Mapping,
                                Transform UvTransform)
    {
        // Private, so instances come from the class's own factory such as GetMappings.
        this.Index = Index;
        this.Mapping = Mapping;
        this.UvTransform = UvTransform;
    }

    internal readonly int Index;
    internal readonly Rhino.Render.TextureMapping Mapping;
    internal readonly Rhino.Geometry.Transform UvTransform;

    /// <inheritdoc/>
    public void Dispose()
    {
        // Only the mapping holds a disposable resource; Transform is a value type.
        Mapping?.Dispose();
    }
}
