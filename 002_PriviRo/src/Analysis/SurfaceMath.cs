/*
 * Sets sampling limits and a finiteness check for surface math, with weighted-direction and
 * scored-point types.
 */
using Rhino.Geometry;

namespace Analysis;

internal static class SurfaceMath
{
    private const int SampleLimit = 12000;

    private const double SampleFraction = 0.03;

    /// <summary>
    /// False for NaN and either infinity, true for all other values.
    /// </summary>
    internal static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private sealed class WeightedPoint
    {
        public Vector3d Direction;

        public double Weight;
    }

    private struct SamplePoint
    {
        public Point3d Location;

        public double Score;
    }
}
