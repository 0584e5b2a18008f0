// Stand-in for the CAD host's Rhino.Geometry.Mesh: vertices, triangle/quad faces, normals and
// naked edges.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>A triangle repeats C in D.</summary>
    public partial struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsQuad => C != D;

        internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
    }

    public partial class Mesh : GeometryBase
    {
        readonly List<Point3f> vertices = new List<Point3f>();
        readonly List<MeshFace> faces = new List<MeshFace>();
        readonly List<Vector3f> normals = new List<Vector3f>();
        readonly List<Vector3f> faceNormals = new List<Vector3f>();

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }

        internal override ObjectType Kind => ObjectType.Mesh;

        public override bool IsValid =>
            vertices.Count > 0 && faces.Count > 0
            && vertices.All(v => new Point3d(v).IsValid)
            && faces.All(f => f.Corners.All(i => i >= 0 && i < vertices.Count) && f.Corners.Distinct().Count() == f.Corners.Length);

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(vertices.Select(v => new Point3d(v)));

        public override bool Transform(Transform xform)
        {
            for (var i = 0; i < vertices.Count; i++)
                Vertices.SetVertex(i, xform * new Point3d(vertices[i]));
            if (normals.Count > 0) Normals.ComputeNormals();
            if (faceNormals.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.vertices.AddRange(vertices);
            copy.faces.AddRange(faces);
            copy.normals.AddRange(normals);
            copy.faceNormals.AddRange(faceNormals);
            return copy;
        }

        /// <summary>
        /// One flag per vertex: true when it lies on an edge used by only one face. Vertices at the
        /// same place count as one, as in the mesh topology.
        /// </summary>
        public bool[] GetNakedEdgePointStatus()
        {
            var topo = new Dictionary<Point3f, int>();
            var topoIndex = vertices.Select(v => topo.TryGetValue(v, out var t) ? t : topo[v] = topo.Count).ToArray();
            var edgeUse = new Dictionary<(int, int), int>();
            foreach (var f in faces)
            {
                var c = f.Corners;
                for (var i = 0; i < c.Length; i++)
                {
                    int a = topoIndex[c[i]], b = topoIndex[c[(i + 1) % c.Length]];
                    var key = a < b ? (a, b) : (b, a);
                    edgeUse[key] = edgeUse.TryGetValue(key, out var n) ? n + 1 : 1;
                }
            }
            var nakedTopo = new HashSet<int>(edgeUse.Where(e => e.Value == 1).SelectMany(e => new[] { e.Key.Item1, e.Key.Item2 }));
            return topoIndex.Select(nakedTopo.Contains).ToArray();
        }

        Vector3d FaceNormal(MeshFace f)
        {
            var c = f.Corners.Select(i => new Point3d(vertices[i])).ToArray();
            // Newell's method works for triangles and non-planar quads alike.
            var n = Vector3d.Zero;
            for (var i = 0; i < c.Length; i++)
            {
                var p = c[i]; var q = c[(i + 1) % c.Length];
                n += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
            }
            n.Unitize();
            return n;
        }

        static Vector3f ToFloat(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);

        public sealed partial class MeshVertexList
        {
            readonly Mesh mesh;
            internal MeshVertexList(Mesh mesh) { this.mesh = mesh; }

            public int Count => mesh.vertices.Count;
            public Point3f this[int index] => mesh.vertices[index];

            public int Add(double x, double y, double z)
            {
                mesh.vertices.Add(new Point3f((float)x, (float)y, (float)z));
                return mesh.vertices.Count - 1;
            }

            public bool SetVertex(int index, Point3f vertex)
            {
                if (index < 0 || index >= Count) return false;
                mesh.vertices[index] = vertex;
                return true;
            }

            public bool SetVertex(int index, Point3d vertex) => SetVertex(index, new Point3f((float)vertex.X, (float)vertex.Y, (float)vertex.Z));
        }

        public sealed partial class MeshFaceList
        {
            readonly Mesh mesh;
            internal MeshFaceList(Mesh mesh) { this.mesh = mesh; }

            public int Count => mesh.faces.Count;
            public MeshFace this[int index] => mesh.faces[index];

            public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
            public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));

            public int AddFace(MeshFace face)
            {
                mesh.faces.Add(face);
                return mesh.faces.Count - 1;
            }
        }

        public sealed partial class MeshVertexNormalList
        {
            readonly Mesh mesh;
            internal MeshVertexNormalList(Mesh mesh) { this.mesh = mesh; }

            /// <summary>Each vertex normal is the average of the normals of the faces using it.</summary>
            public bool ComputeNormals()
            {
                var sums = new Vector3d[mesh.vertices.Count];
                foreach (var f in mesh.faces)
                {
                    var n = mesh.FaceNormal(f);
                    foreach (var i in f.Corners.Where(i => i >= 0 && i < sums.Length))
                        sums[i] += n;
                }
                mesh.normals.Clear();
                foreach (var s in sums)
                {
                    var n = s;
                    n.Unitize();
                    mesh.normals.Add(ToFloat(n));
                }
                return true;
            }
        }

        public sealed partial class MeshFaceNormalList
        {
            readonly Mesh mesh;
            internal MeshFaceNormalList(Mesh mesh) { this.mesh = mesh; }

            public Vector3f this[int index] => mesh.faceNormals[index];

            public bool ComputeFaceNormals()
            {
                mesh.faceNormals.Clear();
                mesh.faceNormals.AddRange(mesh.faces.Select(f => ToFloat(mesh.FaceNormal(f))));
                return true;
            }
        }
    }
}
