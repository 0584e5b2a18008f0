// Stand-in for the CAD host's Rhino.UnitSystem and RhinoMath.UnitScale.
using System;

namespace Rhino
{
    public enum UnitSystem { Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

    public static partial class RhinoMath
    {
        /// <summary>The factor that turns a length in one unit system into the other.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPer(from) / MetersPer(to);

        static double MetersPer(UnitSystem units)
        {
            switch (units)
            {
                case UnitSystem.Millimeters: return 0.001;
                case UnitSystem.Centimeters: return 0.01;
                case UnitSystem.Meters: return 1;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                default: return 1;
            }
        }
    }
}
