// Part of the stand-in for the CAD host's Rhino.Geometry.Brep, BrepFace and NurbsSurface: breps
// from meshes and single curves, the plain boolean difference, face outlines, planes and their
// control-point surfaces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        /// <summary>The faces, each its own surface here.</summary>
        public IReadOnlyList<BrepFace> Surfaces => faces;

        public static Brep[] CreatePlanarBrep(Curve planarCurve) => CreatePlanarBreps(planarCurve, RhinoMath.ZeroTolerance);

        /// <summary>One face per mesh face, bounded by its corners in order.</summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            var brep = new Brep();
            for (var i = 0; i < mesh.Faces.Count; i++)
                brep.AddFace(mesh.Faces[i].Corners.Select(v => new Point3d(mesh.Vertices[v])));
            return brep;
        }

        /// <summary>
        /// The faces of the first brep that are not inside the second, and the faces of the second
        /// inside the first (reversed). Faces are kept or dropped whole, not split where they cross;
        /// faces without area bound nothing and are left out, and an open brep has no inside.
        /// Null when an operand is missing or nothing is left.
        /// </summary>
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            if (firstBrep == null || secondBrep == null) return null;
            var result = new Brep();
            foreach (var face in firstBrep.faces.Where(f => f.Normal.Length / 2 > tolerance * tolerance && !secondBrep.Encloses(f.Centroid)))
                result.AddFace(face.Outline);
            foreach (var face in secondBrep.faces.Where(f => f.Normal.Length / 2 > tolerance * tolerance && firstBrep.Encloses(f.Centroid)))
                result.AddFace(Enumerable.Reverse(face.Outline));
            return result.faces.Count == 0 ? null : new[] { result };
        }

        /// <summary>
        /// Inside a closed brep (every edge shared by two faces): a ray from the point crosses its
        /// faces an odd number of times.
        /// </summary>
        bool Encloses(Point3d point)
        {
            var edgeUse = new Dictionary<(Point3d, Point3d), int>();
            foreach (var f in faces)
                for (var i = 0; i < f.Outline.Count; i++)
                {
                    var a = f.Outline[i];
                    var b = f.Outline[(i + 1) % f.Outline.Count];
                    var key = edgeUse.ContainsKey((b, a)) ? (b, a) : (a, b);
                    edgeUse[key] = edgeUse.TryGetValue(key, out var n) ? n + 1 : 1;
                }
            if (edgeUse.Count == 0 || edgeUse.Values.Any(n => n != 2)) return false;
            var ray = new Vector3d(0.5771, 0.5774, 0.5778);
            var crossings = 0;
            foreach (var f in faces)
            {
                var normal = f.Normal;
                var along = normal * ray;
                if (Math.Abs(along) < 1e-12) continue;
                var t = normal * (f.Outline[0] - point) / along;
                if (t > 0 && f.Contains(point + ray * t, normal)) crossings++;
            }
            return crossings % 2 == 1;
        }
    }

    public partial class BrepFace
    {
        /// <summary>Newell normal of the outline: its length is twice the area.</summary>
        internal Vector3d Normal
        {
            get
            {
                var n = Vector3d.Zero;
                for (var i = 0; i < Outline.Count; i++)
                    n += Vector3d.CrossProduct((Vector3d)Outline[i], (Vector3d)Outline[(i + 1) % Outline.Count]);
                return n;
            }
        }

        internal Point3d Centroid => new Point3d(Outline.Average(p => p.X), Outline.Average(p => p.Y), Outline.Average(p => p.Z));

        /// <summary>Whether a point in the face's plane lies inside the outline.</summary>
        internal bool Contains(Point3d q, Vector3d normal)
        {
            double ax = Math.Abs(normal.X), ay = Math.Abs(normal.Y), az = Math.Abs(normal.Z);
            Func<Point3d, (double, double)> uv = ax >= ay && ax >= az ? p => (p.Y, p.Z) : ay >= az ? (Func<Point3d, (double, double)>)(p => (p.Z, p.X)) : p => (p.X, p.Y);
            var (x, y) = uv(q);
            var inside = false;
            for (int i = 0, j = Outline.Count - 1; i < Outline.Count; j = i++)
            {
                var (xi, yi) = uv(Outline[i]);
                var (xj, yj) = uv(Outline[j]);
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        /// <summary>The face's plane: origin at the outline's centre, normal by its winding.</summary>
        public bool TryGetPlane(out Plane plane)
        {
            var normal = Normal;
            plane = new Plane(Centroid, normal);
            return normal.Length > RhinoMath.ZeroTolerance;
        }

        public BrepLoop OuterLoop => new BrepLoop(Outline);

        /// <summary>A brep of this face alone.</summary>
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            var brep = new Brep();
            brep.AddFace(Outline);
            return brep;
        }

        /// <summary>
        /// A quad as its corners on a 2 by 2 grid, a triangle with its last corner repeated; a larger
        /// polygon gives the rectangle around it in its plane.
        /// </summary>
        public NurbsSurface ToNurbsSurface()
        {
            var c = Outline;
            if (c.Count == 3) c = new List<Point3d> { c[0], c[1], c[2], c[2] };
            if (c.Count > 4 && TryGetPlane(out var plane))
            {
                var xs = c.Select(p => (p - plane.Origin) * plane.XAxis).ToList();
                var ys = c.Select(p => (p - plane.Origin) * plane.YAxis).ToList();
                Point3d At(double x, double y) => plane.Origin + plane.XAxis * x + plane.YAxis * y;
                c = new List<Point3d> { At(xs.Min(), ys.Min()), At(xs.Max(), ys.Min()), At(xs.Max(), ys.Max()), At(xs.Min(), ys.Max()) };
            }
            if (c.Count != 4) return null;
            return new NurbsSurface(new[,] { { c[0], c[3] }, { c[1], c[2] } });
        }
    }

    /// <summary>A face's boundary.</summary>
    public partial class BrepLoop
    {
        readonly List<Point3d> outline;

        internal BrepLoop(List<Point3d> outline) { this.outline = outline; }

        /// <summary>The boundary as a closed polyline.</summary>
        public Curve To3dCurve() => new PolylineCurve(outline.Concat(new[] { outline[0] }));
    }

    /// <summary>Control points on a CountU by CountV grid (degree 1 here).</summary>
    public partial class NurbsSurface : Surface
    {
        readonly Point3d[,] grid;

        internal NurbsSurface(Point3d[,] grid)
        {
            this.grid = grid;
            Points = new NurbsSurfacePointList(this);
        }

        public NurbsSurfacePointList Points { get; }

        /// <summary>One face bounded by the outer rows and columns of the grid.</summary>
        public Brep ToBrep()
        {
            int nu = grid.GetLength(0), nv = grid.GetLength(1);
            var outline = new List<Point3d>();
            for (var u = 0; u < nu - 1; u++) outline.Add(grid[u, 0]);
            for (var v = 0; v < nv - 1; v++) outline.Add(grid[nu - 1, v]);
            for (var u = nu - 1; u > 0; u--) outline.Add(grid[u, nv - 1]);
            for (var v = nv - 1; v > 0; v--) outline.Add(grid[0, v]);
            var brep = new Brep();
            brep.AddFace(outline);
            return brep;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(grid.Cast<Point3d>());

        public override bool Transform(Transform xform)
        {
            for (var u = 0; u < grid.GetLength(0); u++)
                for (var v = 0; v < grid.GetLength(1); v++)
                    grid[u, v] = xform * grid[u, v];
            return true;
        }

        public override GeometryBase Duplicate() => new NurbsSurface((Point3d[,])grid.Clone());

        public sealed partial class NurbsSurfacePointList
        {
            readonly NurbsSurface surface;

            internal NurbsSurfacePointList(NurbsSurface surface) { this.surface = surface; }

            public int CountU => surface.grid.GetLength(0);
            public int CountV => surface.grid.GetLength(1);

            public ControlPoint GetControlPoint(int u, int v) => new ControlPoint(surface.grid[u, v], 1.0);

            public bool SetPoint(int u, int v, Point3d point)
            {
                if (u < 0 || u >= CountU || v < 0 || v >= CountV) return false;
                surface.grid[u, v] = point;
                return true;
            }
        }
    }
}
