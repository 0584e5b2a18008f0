// Stand-in for the CAD host's Rhino.Input.Custom.GetOption, GetNumber and GetPoint.
using System;
using System.Globalization;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public partial class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask();
    }

    /// <summary>Reads a number; Enter gives the default number when one is set.</summary>
    public partial class GetNumber : GetBaseClass
    {
        double? defaultNumber;
        double? lowerLimit;
        bool strictlyGreater;

        public void SetDefaultNumber(double defaultNumber) => this.defaultNumber = defaultNumber;

        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan)
        {
            this.lowerLimit = lowerLimit;
            strictlyGreater = strictlyGreaterThan;
        }

        public GetResult Get() => Ask();

        internal override string DefaultText => defaultNumber?.ToString(CultureInfo.InvariantCulture) ?? base.DefaultText;

        internal override GetResult? ParseInput(string line)
        {
            double value;
            if (line.Length == 0 && defaultNumber.HasValue) value = defaultNumber.Value;
            else if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return null;
            if (lowerLimit is double min && (value < min || (strictlyGreater && value == min)))
            {
                RhinoApp.WriteLine($"The number must be {(strictlyGreater ? "greater than" : "at least")} {min.ToString(CultureInfo.InvariantCulture)}.");
                return GetResult.NoResult;
            }
            number = value;
            return GetResult.Number;
        }
    }

    /// <summary>Reads a point "x,y,z" (or "x,y"), or a plain number.</summary>
    public partial class GetPoint : GetBaseClass
    {
        Plane? constraint;

        /// <summary>
        /// Ignored in this stub; the host uses the base point for dynamic feedback such as the
        /// distance in the status bar.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }

        /// <summary>
        /// Does nothing here; the host draws a rubber-band line from the start point while the
        /// point is picked.
        /// </summary>
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }

        /// <summary>Typed points are projected onto the plane.</summary>
        public bool Constrain(Plane plane, bool allowElevator)
        {
            constraint = plane;
            return true;
        }

        public GetResult Get() => Ask();

        internal override GetResult? ParseInput(string line)
        {
            if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                number = value;
                return GetResult.Number;
            }
            if (!Point3d.TryParse(line, out var p)) return null;
            point = constraint is Plane plane ? plane.ClosestPoint(p) : p;
            return GetResult.Point;
        }
    }
}
