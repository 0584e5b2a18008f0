// Part of the stand-in for the CAD host's Rhino.Geometry.Curve: the polyline form and the planar
// offset (every curve here is made of straight segments).
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>False only for an invalid curve.</summary>
        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = IsValid ? new Polyline(PointList) : null;
            return polyline != null;
        }

        /// <summary>
        /// Projects the curve onto the plane and moves every segment by the distance to its right
        /// (segment direction × plane normal); neighbouring segments meet at sharp corners. Null
        /// when a segment has no length in the plane.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var pts = PointList.Select(plane.ClosestPoint).ToList();
            var n = pts.Count - 1;
            var sides = new Vector3d[n];
            for (var i = 0; i < n; i++)
            {
                sides[i] = Vector3d.CrossProduct(pts[i + 1] - pts[i], plane.ZAxis);
                if (!sides[i].Unitize()) return null;
            }
            var closed = IsClosed;
            var result = new List<Point3d>();
            for (var i = 0; i <= n; i++)
            {
                var before = closed && i == 0 ? n - 1 : i - 1;
                var after = closed && i == n ? 0 : i;
                if (before < 0) result.Add(pts[i] + sides[after] * distance);
                else if (after >= n) result.Add(pts[i] + sides[before] * distance);
                else
                {
                    // Mitre point: on both moved segments.
                    var cos = sides[before] * sides[after];
                    result.Add(pts[i] + (sides[before] + sides[after]) * (distance / (1 + cos > 1e-9 ? 1 + cos : 1)));
                }
            }
            return new Curve[] { new PolylineCurve(result) };
        }
    }
}
