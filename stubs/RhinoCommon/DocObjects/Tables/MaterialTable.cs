// Stand-in for the CAD host's material table (RhinoDoc.Materials): the document's materials by index.
using System;
using System.Collections.Generic;

namespace Rhino.DocObjects.Tables
{
    public partial class MaterialTable
    {
        readonly List<Material> materials = new List<Material>();

        public Material this[int index] => materials[index];

        /// <summary>Adds a copy under a new id; returns its index.</summary>
        public int Add(Material material)
        {
            materials.Add(new Material { Name = material.Name, DiffuseColor = material.DiffuseColor, Index = materials.Count });
            return materials.Count - 1;
        }

        /// <summary>Index of the material of that name (any case), or -1.</summary>
        public int Find(string materialName, bool ignoreDeletedMaterials) =>
            materials.FindIndex(m => string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase));
    }
}
