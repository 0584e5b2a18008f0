// Stand-in for the CAD host's Rhino.Geometry.Transform (4x4 affine matrix, value type).
namespace Rhino.Geometry
{
    public partial struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Translation(double dx, double dy, double dz)
        {
            var xform = Identity;
            xform.M03 = dx; xform.M13 = dy; xform.M23 = dz;
            return xform;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            var w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w == 0) w = 1;
            return new Point3d(
                (m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w,
                (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }

        /// <summary>Moves a direction: the linear part only.</summary>
        internal Vector3d ApplyToVector(Vector3d v) => new Vector3d(
            M00 * v.X + M01 * v.Y + M02 * v.Z,
            M10 * v.X + M11 * v.Y + M12 * v.Z,
            M20 * v.X + M21 * v.Y + M22 * v.Z);
    }
}
