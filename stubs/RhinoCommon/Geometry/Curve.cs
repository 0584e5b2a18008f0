// Stand-in for the CAD host's Rhino.Geometry.Curve. Every curve here is a sequence of points
// joined by straight segments (a polyline, or a degree-1 NURBS curve).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public enum CurveEnd { Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1 }
    public enum CurveOffsetCornerStyle { Sharp = 1 }

    public abstract partial class Curve : GeometryBase
    {
        Interval? domain;

        internal abstract List<Point3d> PointList { get; }

        internal override ObjectType Kind => ObjectType.Curve;

        public override bool IsValid => PointList.Count >= 2 && PointList.All(p => p.IsValid);

        public bool IsClosed => PointList.Count >= 4 && PointList[0].EpsilonEquals(PointList[PointList.Count - 1], RhinoMath.ZeroTolerance);

        /// <summary>Defaults to 0 .. segment count; setting it reparameterises this curve.</summary>
        public Interval Domain
        {
            get => domain ?? new Interval(0, Math.Max(1, PointList.Count - 1));
            set => domain = value;
        }

        public Point3d PointAt(double t)
        {
            var pts = PointList;
            var d = Domain;
            var s = d.Length == 0 ? 0 : (t - d.T0) / d.Length * (pts.Count - 1);
            var i = (int)Math.Floor(s);
            if (i < 0) i = 0;
            if (i > pts.Count - 2) i = pts.Count - 2;
            var f = s - i;
            return pts[i] + (pts[i + 1] - pts[i]) * f;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(PointList);

        public override bool Transform(Transform xform)
        {
            var pts = PointList;
            for (var i = 0; i < pts.Count; i++)
                pts[i] = xform * pts[i];
            return true;
        }

        public Curve DuplicateCurve() => (Curve)Duplicate();

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(PointList);

        /// <summary>
        /// Lengthens the end segments along their own direction (straight segments have no
        /// curvature, so an arc extension is the same line). Closed curves cannot be extended.
        /// </summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            var pts = new List<Point3d>(PointList);
            if (IsClosed || pts.Count < 2 || length <= 0) return null;
            if (side == CurveEnd.Start || side == CurveEnd.Both)
                pts[0] = Lengthen(pts[1], pts[0], length);
            if (side == CurveEnd.End || side == CurveEnd.Both)
                pts[pts.Count - 1] = Lengthen(pts[pts.Count - 2], pts[pts.Count - 1], length);
            return new PolylineCurve(pts);
        }

        static Point3d Lengthen(Point3d from, Point3d end, double length)
        {
            var dir = end - from;
            return dir.Unitize() ? end + dir * length : end;
        }

        /// <summary>Splits segments so none is longer than maximumLength (when above 0).</summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            // This stub ignores tolerance, angleTolerance and minimumLength and only splits by
            // maximumLength; the host's conversion uses all four when it builds the polyline.
            var pts = PointList;
            var result = new List<Point3d> { pts[0] };
            for (var i = 1; i < pts.Count; i++)
            {
                var length = pts[i].DistanceTo(pts[i - 1]);
                var pieces = maximumLength > 0 && RhinoMath.IsValidDouble(maximumLength) ? Math.Max(1, (int)Math.Ceiling(length / maximumLength)) : 1;
                for (var k = 1; k <= pieces; k++)
                    result.Add(pts[i - 1] + (pts[i] - pts[i - 1]) * ((double)k / pieces));
            }
            return new PolylineCurve(result);
        }
    }

    public partial class PolylineCurve : Curve
    {
        readonly List<Point3d> points;

        public PolylineCurve(IEnumerable<Point3d> points) { this.points = new List<Point3d>(points); }

        internal override List<Point3d> PointList => points;

        public int PointCount => points.Count;

        public Polyline ToPolyline() => new Polyline(points);

        public override GeometryBase Duplicate() => new PolylineCurve(points) { Domain = Domain };
    }
}
