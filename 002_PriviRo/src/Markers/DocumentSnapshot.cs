/*
 * Records the state of document objects before a material match: one ObjectSnapshot per object,
 * plus a source id, layer id, index and color, and a display name. Each ObjectSnapshot copies an
 * object's attributes and keeps its Brep or Extrusion geometry, its texture mappings, its
 * object-level material and a per-index material dictionary. Dispose walks down the tree and
 * releases every owned snapshot and material slot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Markers;

/// <summary>Snapshot of document objects captured before a material match.</summary>
internal sealed partial class DocumentSnapshot : IDisposable
{
    private readonly List<ObjectSnapshot> Objects;
    private Guid SourceId;
    private Guid LayerId;
    private int LayerIndex;
    private Color LayerColor;
    internal string DisplayName;

    public void Dispose()
    {
        foreach (var Snapshot in Objects)
            Snapshot.Dispose();
        // The list is cleared after disposal, so a second Dispose call disposes no snapshot twice.
        Objects.Clear();
    }

    /// <summary>Captured attributes, geometry, mappings and materials of a single Rhino object.</summary>
    private sealed class ObjectSnapshot : IDisposable
    {
        internal Guid ObjectId;
        internal ObjectAttributes Attributes;
        internal Brep BrepGeometry;
        internal Extrusion ExtrusionGeometry;
        internal List<TextureMappingEntry> MappingEntries;
        internal MaterialSlot PrimaryMaterial;
        internal readonly Dictionary<int, MaterialSlot> MaterialsByIndex;

        /// <summary>Initializes a new <see cref="ObjectSnapshot"/> instance.</summary>
        internal ObjectSnapshot(RhinoObject Object, bool IncludeTextures)
        {
            ObjectId = Object.Id;
            // Duplicate keeps a separate copy, so later edits to the live object's attributes
            // don't change the snapshot.
            Attributes = Object.Attributes.Duplicate();
            // An as cast yields null for any other geometry type, so at most one of these two
            // fields is set. Both are null for types such as meshes.
            BrepGeometry = Object.Geometry as Brep;
            ExtrusionGeometry = Object.Geometry as Extrusion;
            // IncludeTextures false keeps only the channel and UVW transform of each mapping.
            MappingEntries = TextureMappingEntry.GetMappings(Object, IncludeTextures);
            // ComponentIndex.Unset asks for the object's own material rather than a component's.
            PrimaryMaterial = MaterialSlot.FromObject(Object, ComponentIndex.Unset);
            // Starts empty. Dispose disposes whatever slots are added to it.
            MaterialsByIndex = new Dictionary<int, MaterialSlot>();
        }

        public void Dispose()
        {
            foreach (var SurfaceMaterial in MaterialsByIndex.Values)
                SurfaceMaterial.Dispose();
            foreach (var Mapping in MappingEntries)
                Mapping.Dispose();
            // Clearing after disposing, and nulling PrimaryMaterial and Attributes, means a second
            // Dispose call disposes nothing twice.
            MaterialsByIndex.Clear();
            MappingEntries.Clear();
            PrimaryMaterial?.Dispose();
            PrimaryMaterial = null;
            Attributes?.Dispose();
            Attributes = null;
        }
    }
}
