// Stand-in for the CAD host's Rhino.Geometry.Vector3d, Vector3f and Vector2d.
using System;

namespace Rhino.Geometry
{
    public partial struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        /// <summary>
        /// Squares the components directly, so a component beyond about 1e154 makes the length
        /// overflow to infinity; RhinoCommon scales by the largest component first, which avoids
        /// that overflow.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        /// <summary>Scales to length 1; false (and unchanged) for a zero or invalid vector.</summary>
        public bool Unitize()
        {
            var length = Length;
            if (!IsValid || length <= RhinoMath.ZeroTolerance) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public bool EpsilonEquals(Vector3d other, double epsilon) =>
            RhinoMath.EpsilonEquals(X, other.X, epsilon) && RhinoMath.EpsilonEquals(Y, other.Y, epsilon) && RhinoMath.EpsilonEquals(Z, other.Z, epsilon);

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Goes through Point3d's text form, so it gets the same three-decimal rounding as points.
        /// </summary>
        public override string ToString() => new Point3d(X, Y, Z).ToString();
    }

    public partial struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
    }

    public partial struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y);
    }
}
