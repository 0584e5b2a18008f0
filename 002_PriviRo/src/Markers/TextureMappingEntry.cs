using System;
using System.Collections.Generic;
using Rhino.DocObjects;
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

    /// <summary>
    /// One entry per mapping channel of the object. Without textures an entry keeps only the
    /// channel and the UVW transform, and its Mapping is null.
    /// </summary>
    internal static List<TextureMappingEntry> GetMappings(RhinoObject Object, bool IncludeTextures)
    {
        var Entries = new List<TextureMappingEntry>();
        foreach (var Channel in Object.GetTextureChannels())
        {
            var Mapping = Object.GetTextureMapping(Channel);
            Entries.Add(new TextureMappingEntry(Channel, IncludeTextures ? Mapping : null, Mapping.UvwTransform));
            if (!IncludeTextures)
                Mapping.Dispose();
        }
        return Entries;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Only the mapping holds a disposable resource; Transform is a value type.
        Mapping?.Dispose();
    }
}
