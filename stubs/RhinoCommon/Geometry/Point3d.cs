// Stand-in for the CAD host's Rhino.Geometry.Point3d and Point3f (points in model space).
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }
        public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public double DistanceTo(Point3d other) => (this - other).Length;

        public bool EpsilonEquals(Point3d other, double epsilon) =>
            RhinoMath.EpsilonEquals(X, other.X, epsilon) && RhinoMath.EpsilonEquals(Y, other.Y, epsilon) && RhinoMath.EpsilonEquals(Z, other.Z, epsilon);

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Vector3d v, Point3d p) => p + v;
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public static explicit operator Point3d(Point3f p) => new Point3d(p);

        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        /// <summary>
        /// Rounds each coordinate to at most three decimals in the invariant culture, for example
        /// 1.23456 gives "1.235"; RhinoCommon's Point3d text does not round to three places.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", X, Y, Z);

        /// <summary>Reads "x,y,z" or "x,y" (z = 0).</summary>
        internal static bool TryParse(string text, out Point3d point)
        {
            point = Origin;
            var parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var values = new double[3];
            for (var i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }
    }

    public partial struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
