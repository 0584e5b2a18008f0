// Stand-in for the CAD host's Rhino.Geometry.Line and Polyline.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public partial struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Vector3d Direction => To - From;
        public double Length => Direction.Length;

        public NurbsCurve ToNurbsCurve() => Length > RhinoMath.ZeroTolerance ? new NurbsCurve(new[] { From, To }) : null;
    }

    public partial class Polyline : List<Point3d>
    {
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
    }
}
