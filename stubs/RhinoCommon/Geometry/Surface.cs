// Stand-in for the CAD host's Rhino.Geometry.Surface and Extrusion: a profile swept along a
// straight direction.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract partial class Surface : GeometryBase
    {
        internal override ObjectType Kind => ObjectType.Surface;

        public static Surface CreateExtrusion(Curve profile, Vector3d direction) =>
            profile == null || direction.Length <= RhinoMath.ZeroTolerance ? null : new Extrusion(profile.PointList, direction, false);
    }

    public partial class Extrusion : Surface
    {
        internal Extrusion(IEnumerable<Point3d> profile, Vector3d path, bool capped)
        {
            Profile = new List<Point3d>(profile);
            Path = path;
            IsCapped = capped;
        }

        internal List<Point3d> Profile { get; }
        internal Vector3d Path { get; private set; }
        internal bool IsCapped { get; }

        internal override ObjectType Kind => ObjectType.Extrusion;

        /// <summary>
        /// Sweeps the profile along the normal of its plane (turned to point up), or straight up
        /// for a line that is not vertical (along X for a vertical one).
        /// </summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.IsValid || Math.Abs(height) <= RhinoMath.ZeroTolerance) return null;
            var pts = planarCurve.PointList;
            Vector3d normal;
            var fit = Plane.FitPlaneToPoints(pts.Distinct(), out var plane);
            if (fit == PlaneFitResult.Success)
            {
                if (pts.Any(p => Math.Abs(plane.DistanceTo(p)) > RhinoMath.SqrtEpsilon * (1 + planarCurve.GetBoundingBox(false).Diagonal.Length))) return null;
                normal = plane.ZAxis;
                if (normal.Z < 0 || (normal.Z == 0 && normal.X + normal.Y < 0)) normal = -normal;
            }
            else
            {
                var dir = pts[pts.Count - 1] - pts[0];
                if (!dir.Unitize()) return null;
                normal = Math.Abs(dir.Z) < 1 - RhinoMath.SqrtEpsilon ? Vector3d.ZAxis : Vector3d.XAxis;
            }
            return new Extrusion(pts, normal * height, cap && planarCurve.IsClosed);
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = new BoundingBox(Profile);
            box.Union(new BoundingBox(Profile.Select(p => p + Path)));
            return box;
        }

        public override bool Transform(Transform xform)
        {
            for (var i = 0; i < Profile.Count; i++)
                Profile[i] = xform * Profile[i];
            Path = xform.ApplyToVector(Path);
            return true;
        }

        public override GeometryBase Duplicate() => new Extrusion(Profile, Path, IsCapped);
    }
}
