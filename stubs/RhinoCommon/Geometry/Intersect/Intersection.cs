// Stand-in for the CAD host's Rhino.Geometry.Intersect.Intersection (curve/plane of the
// curve's straight segments).
using System.Collections.Generic;

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        /// <summary>Points where the curve meets the plane, in curve order; null when none.</summary>
        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            var pts = curve.PointList;
            var hits = new List<IntersectionEvent>();
            void Hit(Point3d p)
            {
                if (hits.Count == 0 || !hits[hits.Count - 1].PointA.EpsilonEquals(p, tolerance))
                    hits.Add(new IntersectionEvent(p));
            }
            for (var i = 0; i < pts.Count; i++)
            {
                var d0 = plane.DistanceTo(pts[i]);
                // A segment lying in the plane gives only its two end points as separate hits in
                // this stub, whereas the host reports such a stretch as one overlap event.
                if (System.Math.Abs(d0) <= tolerance) { Hit(pts[i]); continue; }
                if (i + 1 >= pts.Count) continue;
                var d1 = plane.DistanceTo(pts[i + 1]);
                if (System.Math.Abs(d1) > tolerance && d0 * d1 < 0)
                    Hit(pts[i] + (pts[i + 1] - pts[i]) * (d0 / (d0 - d1)));
            }
            return hits.Count == 0 ? null : new CurveIntersections(hits);
        }
    }

    public partial class CurveIntersections : List<IntersectionEvent>
    {
        internal CurveIntersections(IEnumerable<IntersectionEvent> events) : base(events) { }
    }

    public partial class IntersectionEvent
    {
        internal IntersectionEvent(Point3d pointA) { PointA = pointA; }

        public Point3d PointA { get; }
    }
}
