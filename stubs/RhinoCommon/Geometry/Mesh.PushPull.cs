// Part of the stand-in for the CAD host's Rhino.Geometry.Mesh: plane grids, appending, flipping,
// compacting and the closest mesh point.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Mesh
    {
        /// <summary>xCount by yCount quads over the intervals, in plane coordinates.</summary>
        public static Mesh CreateFromPlane(Plane plane, Interval xInterval, Interval yInterval, int xCount, int yCount)
        {
            var mesh = new Mesh();
            for (var j = 0; j <= yCount; j++)
                for (var i = 0; i <= xCount; i++)
                {
                    var p = plane.Origin + plane.XAxis * (xInterval.T0 + xInterval.Length * i / xCount) + plane.YAxis * (yInterval.T0 + yInterval.Length * j / yCount);
                    mesh.Vertices.Add(p.X, p.Y, p.Z);
                }
            for (var j = 0; j < yCount; j++)
                for (var i = 0; i < xCount; i++)
                {
                    var a = j * (xCount + 1) + i;
                    mesh.Faces.AddFace(a, a + 1, a + xCount + 2, a + xCount + 1);
                }
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>Adds the other mesh's vertices and faces; nothing is welded.</summary>
        public void Append(Mesh other)
        {
            var offset = vertices.Count;
            var keepNormals = normals.Count == offset && other.normals.Count == other.vertices.Count;
            var keepFaceNormals = faceNormals.Count == faces.Count && other.faceNormals.Count == other.faces.Count;
            vertices.AddRange(other.vertices);
            faces.AddRange(other.faces.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
            if (keepNormals) normals.AddRange(other.normals); else normals.Clear();
            if (keepFaceNormals) faceNormals.AddRange(other.faceNormals); else faceNormals.Clear();
        }

        /// <summary>Reverses the vertex normals, the face normals and the face winding, as asked.</summary>
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            Vector3f Negate(Vector3f v) => new Vector3f(-v.X, -v.Y, -v.Z);
            if (vertexNormals)
                for (var i = 0; i < normals.Count; i++) normals[i] = Negate(normals[i]);
            if (faceNormals)
                for (var i = 0; i < this.faceNormals.Count; i++) this.faceNormals[i] = Negate(this.faceNormals[i]);
            if (faceOrientation)
                for (var i = 0; i < faces.Count; i++)
                {
                    var f = faces[i];
                    faces[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
                }
        }

        /// <summary>Drops the vertices no face uses.</summary>
        public bool Compact()
        {
            var used = faces.SelectMany(f => f.Corners).Distinct().OrderBy(i => i).ToList();
            var map = new Dictionary<int, int>();
            for (var i = 0; i < used.Count; i++) map[used[i]] = i;
            if (normals.Count == vertices.Count)
            {
                var kept = used.Select(i => normals[i]).ToList();
                normals.Clear();
                normals.AddRange(kept);
            }
            var keptVertices = used.Select(i => vertices[i]).ToList();
            vertices.Clear();
            vertices.AddRange(keptVertices);
            for (var i = 0; i < faces.Count; i++)
            {
                var f = faces[i];
                faces[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            return true;
        }

        /// <summary>
        /// The nearest point on the faces (quads as two triangles); null when it is farther than
        /// maximumDistance (0 or less for no limit).
        /// </summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            MeshPoint best = null;
            for (var i = 0; i < faces.Count; i++)
            {
                var c = faces[i].Corners.Select(v => new Point3d(vertices[v])).ToArray();
                for (var k = 2; k < c.Length; k++)
                {
                    var p = ClosestOnTriangle(testPoint, c[0], c[k - 1], c[k]);
                    if (best == null || p.DistanceTo(testPoint) < best.Point.DistanceTo(testPoint))
                        best = new MeshPoint(p, i);
                }
            }
            return best == null || (maximumDistance > 0 && best.Point.DistanceTo(testPoint) > maximumDistance) ? null : best;
        }

        static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            var n = Vector3d.CrossProduct(b - a, c - a);
            if (n.Unitize())
            {
                var q = p - n * ((p - a) * n);
                if (Vector3d.CrossProduct(b - a, q - a) * n >= 0 && Vector3d.CrossProduct(c - b, q - b) * n >= 0 && Vector3d.CrossProduct(a - c, q - c) * n >= 0)
                    return q;
            }
            return new[] { ClosestOnSegment(p, a, b), ClosestOnSegment(p, b, c), ClosestOnSegment(p, c, a) }.OrderBy(x => x.DistanceTo(p)).First();
        }

        static Point3d ClosestOnSegment(Point3d p, Point3d a, Point3d b)
        {
            var d = b - a;
            var length2 = d * d;
            return length2 > 0 ? a + d * Math.Max(0, Math.Min(1, (p - a) * d / length2)) : a;
        }
    }

    /// <summary>A point on a mesh and the face it lies on.</summary>
    public partial class MeshPoint
    {
        internal MeshPoint(Point3d point, int faceIndex)
        {
            Point = point;
            FaceIndex = faceIndex;
        }

        /// <summary>
        /// This stub's MeshPoint carries only the point and the face index; the host's MeshPoint
        /// also gives the point's parameters on the face and its component index.
        /// </summary>
        public Point3d Point { get; }
        public int FaceIndex { get; }
    }
}
