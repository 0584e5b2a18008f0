// Stand-in for the CAD host's Rhino.Geometry.BoundingBox and Interval.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public partial struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(IEnumerable<Point3d> points) : this(Empty.Min, Empty.Max)
        {
            foreach (var p in points)
                Union(p);
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        /// <summary>An invalid box: min above max.</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Vector3d Diagonal => Max - Min;
        public Point3d Center => (Min + Max) / 2;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        public void Union(Point3d point) => Union(new BoundingBox(point, point));

        public void Inflate(double amount)
        {
            if (!IsValid) return;
            var d = new Vector3d(amount, amount, amount);
            Min -= d;
            Max += d;
        }
    }

    public partial struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
    }
}
