// Part of the stand-in for the CAD host's Rhino.DocObjects.RhinoObject: render meshes and texture
// mappings (one per mapping channel).
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        internal readonly SortedDictionary<int, TextureMapping> textureMappings = new SortedDictionary<int, TextureMapping>();

        /// <summary>A mesh object gives itself, a brep one mesh per face; other objects none.</summary>
        public Mesh[] GetMeshes(MeshType meshType)
        {
            if (Geometry is Mesh mesh) return new[] { mesh.DuplicateMesh() };
            if (!(Geometry is Brep brep)) return new Mesh[0];
            return brep.Faces.Select(face =>
            {
                var faceMesh = new Mesh();
                foreach (var p in face.Outline) faceMesh.Vertices.Add(p.X, p.Y, p.Z);
                for (var i = 1; i + 1 < face.Outline.Count; i++) faceMesh.Faces.AddFace(0, i, i + 1);
                return faceMesh;
            }).ToArray();
        }

        public int[] GetTextureChannels() => textureMappings.Keys.ToArray();

        /// <summary>A copy of the channel's mapping, or null.</summary>
        public TextureMapping GetTextureMapping(int channel) =>
            textureMappings.TryGetValue(channel, out var mapping) ? mapping.Duplicate() : null;
    }
}
