/*
 * Holds what a pick read from an object: its material slot, display color, location and texture
 * mappings. Dispose releases each mapping, then the slot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Markers;

/// <summary>Material, display color, location and texture mappings picked from an object.</summary>
internal sealed partial class ObjectMaterialInfo : IDisposable
{
    internal uint Index;
    internal MaterialSlot Slot;
    internal Color DisplayColor;
    internal Point3d Location;
    internal List<TextureMappingEntry> Mappings;

    public void Dispose()
    {
        // Mappings may be null, and Slot is checked with a null-conditional, so a partly filled
        // instance still disposes without error.
        if (Mappings != null)
        {
            foreach (var Mapping in Mappings)
                Mapping.Dispose();
            Mappings.Clear();
        }
        Slot?.Dispose();
    }
}
