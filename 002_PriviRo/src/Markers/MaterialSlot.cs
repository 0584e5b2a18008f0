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
}
