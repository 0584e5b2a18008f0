// Stand-in for the CAD host's Rhino.Geometry.Plane and PlaneFitResult.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum PlaneFitResult { Success = 0, Inconclusive = 1, Failure = -1 }

    public partial struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            // Any unit vector perpendicular to the normal serves as X.
            var x = Math.Abs(normal.Z) < 0.9 ? Vector3d.CrossProduct(Vector3d.ZAxis, normal) : Vector3d.CrossProduct(normal, Vector3d.XAxis);
            x.Unitize();
            Origin = origin;
            ZAxis = normal;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(normal, x);
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            xDirection.Unitize();
            var z = Vector3d.CrossProduct(xDirection, yDirection);
            z.Unitize();
            Origin = origin;
            XAxis = xDirection;
            ZAxis = z;
            YAxis = Vector3d.CrossProduct(z, xDirection);
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldYZ => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);

        /// <summary>Orthogonal projection onto the plane.</summary>
        public Point3d ClosestPoint(Point3d point) => point - ZAxis * DistanceTo(point);

        /// <summary>Signed distance along the normal.</summary>
        public double DistanceTo(Point3d point) => (point - Origin) * ZAxis;

        /// <summary>
        /// Least-squares plane through the points: the normal is the direction of least spread.
        /// Coincident points fail; points on one line are inconclusive.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            plane = WorldXY;
            var list = points.ToList();
            if (list.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(list.Average(p => p.X), list.Average(p => p.Y), list.Average(p => p.Z));
            var m = new double[3, 3];
            foreach (var p in list)
            {
                var d = new[] { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (var i = 0; i < 3; i++)
                    for (var j = 0; j < 3; j++)
                        m[i, j] += d[i] * d[j];
            }
            Jacobi(m, out var values, out var vectors);
            var order = Enumerable.Range(0, 3).OrderByDescending(i => values[i]).ToArray();
            var scale = Math.Max(values[order[0]], 0);
            if (scale <= RhinoMath.SqrtEpsilon) return PlaneFitResult.Failure;
            Vector3d Column(int k) => new Vector3d(vectors[0, k], vectors[1, k], vectors[2, k]);
            plane = new Plane(c, Column(order[0]), Column(order[1]));
            return values[order[1]] <= scale * 1e-12 ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
        }

        static void Jacobi(double[,] a, out double[] values, out double[,] v)
        {
            v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (var sweep = 0; sweep < 50; sweep++)
            {
                var off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-300) break;
                for (var p = 0; p < 2; p++)
                    for (var q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0) continue;
                        var theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        var t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        var cs = 1 / Math.Sqrt(t * t + 1);
                        var sn = t * cs;
                        for (var k = 0; k < 3; k++)
                        {
                            var akp = a[k, p]; var akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq; a[k, q] = sn * akp + cs * akq;
                        }
                        for (var k = 0; k < 3; k++)
                        {
                            var apk = a[p, k]; var aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk; a[q, k] = sn * apk + cs * aqk;
                        }
                        for (var k = 0; k < 3; k++)
                        {
                            var vkp = v[k, p]; var vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
            }
            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
        }
    }
}
