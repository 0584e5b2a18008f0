// Stand-in for the AutoCAD geometry API (Autodesk.AutoCAD.Geometry): points, vectors, scale
// factors and 4x4 transforms, with only the members the plug-in, its host and the tests call.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }
        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z); }
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y); }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        internal double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        internal Vector3d GetNormal() { double l = Length; return new Vector3d(X / l, Y / l, Z / l); }
        internal Vector3d CrossProduct(Vector3d v) { return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z); }
    }

    public struct Scale3d
    {
        public Scale3d(double factor) { X = factor; Y = factor; Z = factor; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// Affine transform kept as a row-major 4x4 array; (A * B) applied to p is A applied to B applied to p.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] _m;

        private Matrix3d(double[] m) { _m = m; }

        private double[] M { get { return _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; } }

        internal static Matrix3d Identity { get { return new Matrix3d(null); } }

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }

        internal static Matrix3d Scaling(Scale3d s)
        {
            return new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
        }

        /// <summary>
        /// Frame whose Z axis is the normal; X is chosen by the arbitrary axis rule (world Y crossed
        /// with the normal when the normal is near the world Z axis, else world Z crossed with it).
        /// </summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            Vector3d z = normal.GetNormal();
            Vector3d x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1)).CrossProduct(z).GetNormal();
            Vector3d y = z.CrossProduct(x);
            return new Matrix3d(new double[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1 });
        }

        /// <summary>
        /// Right-hand rotation by angle (radians) about the axis through center.
        /// </summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d a = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[]
            {
                t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y, 0,
                t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X, 0,
                t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c, 0,
                0, 0, 0, 1
            });
            return Displacement(center - Point3d.Origin) * r * Displacement(Point3d.Origin - center);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.M, y = b.M, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        /// <summary>
        /// This stub inverts only the upper 3x3 part and the translation, taking the last row as 0
        /// 0 0 1. AutoCAD inverts the full 4x4 matrix, so a projective matrix would give a
        /// different result here.
        /// </summary>
        public Matrix3d Inverse()
        {
            double[] m = M;
            double a = m[0], b = m[1], c = m[2], d = m[4], e = m[5], f = m[6], g = m[8], h = m[9], i = m[10];
            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (Math.Abs(det) < 1e-300) throw new InvalidOperationException("Matrix is singular.");
            double[] n =
            {
                (e * i - f * h) / det, (c * h - b * i) / det, (b * f - c * e) / det, 0,
                (f * g - d * i) / det, (a * i - c * g) / det, (c * d - a * f) / det, 0,
                (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det, 0,
                0, 0, 0, 1
            };
            for (int r = 0; r < 3; r++) n[r * 4 + 3] = -(n[r * 4] * m[3] + n[r * 4 + 1] * m[7] + n[r * 4 + 2] * m[11]);
            return new Matrix3d(n);
        }

        internal Point3d Apply(Point3d p)
        {
            double[] m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3], m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7], m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }
    }
}
