using System;

namespace Markers;
/// <summary>Snapshot of a Rhino render material assigned to an object or brep component.</summary>
internal sealed partial class MaterialSlot : IDisposable
{
    /// <summary>The Rhino material instance id.</summary>
    internal Guid MaterialId;
    /// <summary>The source Rhino material.</summary>
    internal Rhino.DocObjects.Material Material;
    /// <summary>Readable material name.</summary>
    internal string MaterialName;

    /// <summary>
    /// Snapshot of the object's render material. Component materials are not kept apart, so any
    /// component gives the object's material.
    /// </summary>
    internal static MaterialSlot FromObject(Rhino.DocObjects.RhinoObject Object, Rhino.Geometry.ComponentIndex Component)
    {
        var Index = Object.Attributes.MaterialIndex;
        var Material = Index >= 0 ? Rhino.RhinoDoc.ActiveDoc.Materials[Index] : null;
        return new MaterialSlot { MaterialId = Material?.Id ?? Guid.Empty, Material = Material, MaterialName = Material?.Name };
    }

    /// <summary>The material belongs to the document's table, so only the reference is dropped.</summary>
    public void Dispose()
    {
        Material = null;
    }
}
