// Stand-in for the CAD host's Rhino.RhinoMath.
using System;

namespace Rhino
{
    public static partial class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386962890625e-10;
        public const double UnsetValue = -1.23432101234321e+308;
        public const double SqrtEpsilon = 1.490116119385000000e-8;

        public static bool EpsilonEquals(double x, double y, double epsilon) => Math.Abs(x - y) <= epsilon;

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
    }
}
