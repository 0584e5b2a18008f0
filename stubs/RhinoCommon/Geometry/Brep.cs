// Stand-in for the CAD host's Rhino.Geometry.Brep: a set of planar polygon faces.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public partial class Brep : GeometryBase
    {
        readonly List<BrepFace> faces = new List<BrepFace>();

        public Brep() { Faces = new BrepFaceList(this); }

        public BrepFaceList Faces { get; }

        internal override ObjectType Kind => ObjectType.Brep;

        internal void AddFace(IEnumerable<Point3d> outline) => faces.Add(new BrepFace(this, outline));

        /// <summary>
        /// The accurate flag is ignored in this stub, which always bounds the face corners exactly;
        /// the host's Brep uses the flag to choose between a rough estimate and a tight box.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(faces.SelectMany(f => f.Outline));

        public override bool Transform(Transform xform)
        {
            foreach (var face in faces)
                face.Transform(xform);
            return true;
        }

        public override GeometryBase Duplicate() => DuplicateBrep();

        public Brep DuplicateBrep()
        {
            var copy = new Brep();
            foreach (var face in faces)
                copy.AddFace(face.Outline);
            return copy;
        }

        /// <summary>
        /// Here a brep is valid when it has at least one face; the host's Brep also checks its
        /// topology and geometry before calling itself valid.
        /// </summary>
        public override bool IsValid => faces.Count > 0;

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        /// <summary>
        /// One single-face brep per closed planar curve; open or non-planar curves give nothing.
        /// Null when no face could be made.
        /// </summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            // Each closed curve becomes its own one-face brep in this stub, whereas the host makes
            // a curve lying inside another one a hole in the same face.
            var breps = new List<Brep>();
            foreach (var curve in inputLoops)
            {
                if (curve == null || !curve.IsClosed) continue;
                var outline = curve.PointList.Take(curve.PointList.Count - 1).ToList();
                if (Plane.FitPlaneToPoints(outline, out var plane) != PlaneFitResult.Success) continue;
                var tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon * curve.GetBoundingBox(false).Diagonal.Length);
                if (outline.Any(p => Math.Abs(plane.DistanceTo(p)) > tol)) continue;
                var brep = new Brep();
                brep.AddFace(outline);
                breps.Add(brep);
            }
            return breps.Count == 0 ? null : breps.ToArray();
        }

        /// <summary>A closed box of six faces.</summary>
        internal static Brep CreateFromBox(BoundingBox box)
        {
            var a = box.Min; var b = box.Max;
            Point3d P(double x, double y, double z) => new Point3d(x, y, z);
            var brep = new Brep();
            brep.AddFace(new[] { P(a.X, a.Y, a.Z), P(a.X, b.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, a.Y, a.Z) });
            brep.AddFace(new[] { P(a.X, a.Y, b.Z), P(b.X, a.Y, b.Z), P(b.X, b.Y, b.Z), P(a.X, b.Y, b.Z) });
            brep.AddFace(new[] { P(a.X, a.Y, a.Z), P(b.X, a.Y, a.Z), P(b.X, a.Y, b.Z), P(a.X, a.Y, b.Z) });
            brep.AddFace(new[] { P(b.X, a.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, b.Y, b.Z), P(b.X, a.Y, b.Z) });
            brep.AddFace(new[] { P(b.X, b.Y, a.Z), P(a.X, b.Y, a.Z), P(a.X, b.Y, b.Z), P(b.X, b.Y, b.Z) });
            brep.AddFace(new[] { P(a.X, b.Y, a.Z), P(a.X, a.Y, a.Z), P(a.X, a.Y, b.Z), P(a.X, b.Y, b.Z) });
            return brep;
        }

        public sealed partial class BrepFaceList : IEnumerable<BrepFace>
        {
            readonly Brep brep;

            internal BrepFaceList(Brep brep) { this.brep = brep; }

            public int Count => brep.faces.Count;

            public BrepFace this[int index] => brep.faces[index];

            public IEnumerator<BrepFace> GetEnumerator() => brep.faces.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>One planar face bounded by a polygon (first point not repeated).</summary>
    public partial class BrepFace : Surface
    {
        internal BrepFace(Brep brep, IEnumerable<Point3d> outline)
        {
            Brep = brep;
            Outline = new List<Point3d>(outline);
        }

        internal Brep Brep { get; }
        internal List<Point3d> Outline { get; }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Outline);

        public override bool Transform(Transform xform)
        {
            for (var i = 0; i < Outline.Count; i++)
                Outline[i] = xform * Outline[i];
            return true;
        }

        public override GeometryBase Duplicate() => new BrepFace(null, Outline);
    }
}
