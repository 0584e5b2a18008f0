// Stand-in for the CAD host's Rhino.Geometry.NurbsCurve: control points with weights, degree 1.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial struct ControlPoint
    {
        public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }

        public Point3d Location { get; set; }
        public double Weight { get; set; }
    }

    public partial class NurbsCurve : Curve
    {
        readonly List<Point3d> points;
        readonly List<double> weights;

        public NurbsCurve(IEnumerable<Point3d> controlPoints)
        {
            points = new List<Point3d>(controlPoints);
            weights = points.Select(p => 1.0).ToList();
        }

        internal override List<Point3d> PointList => points;

        public NurbsCurvePointList Points => new NurbsCurvePointList(this);

        public override bool IsValid => base.IsValid && weights.All(w => w > 0);

        public override GeometryBase Duplicate()
        {
            var copy = new NurbsCurve(points) { Domain = Domain };
            copy.weights.Clear();
            copy.weights.AddRange(weights);
            return copy;
        }

        public sealed partial class NurbsCurvePointList
        {
            readonly NurbsCurve curve;

            internal NurbsCurvePointList(NurbsCurve curve) { this.curve = curve; }

            public int Count => curve.points.Count;

            public ControlPoint this[int index] => new ControlPoint(curve.points[index], curve.weights[index]);

            public bool SetPoint(int index, Point3d point, double weight)
            {
                if (index < 0 || index >= Count) return false;
                curve.points[index] = point;
                curve.weights[index] = weight;
                return true;
            }
        }
    }
}
