/*
 * For each selected curve, reshapes the control polygon so its Z rises or falls linearly with
 * horizontal distance from the first control point to the last. The distance is the running XY
 * length along the polygon, so points close together in plan get similar heights. Weights, X and Y
 * stay, and the curve is replaced in the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace PriviRo
{
    /// <summary>
    /// Distributes the points of a curve uniformly in Z between start/end point
    /// </summary>
    public class pLinearDistributeInZ : Command
    {
        public pLinearDistributeInZ()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static pLinearDistributeInZ Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "pLinearDistributeInZ";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var getObject = new GetObject();
            getObject.SetCommandPrompt("Select curves to distribute");
            getObject.EnableTransparentCommands(false);
            getObject.GeometryFilter = ObjectType.Curve;
            // Whole curves are selected, not sub-objects.
            getObject.EnableSubObjectSelect(false);
            getObject.EnablePreSelect(true, true);
            getObject.GetMultiple(1, 0);

            var result = getObject.CommandResult();
            if (result != Result.Success)
                return result;

            var objRefs = new List<ObjRef>();
            for (int i = 0; i < getObject.ObjectCount; i++)
                objRefs.Add(getObject.Object(i));

            DistributeSelectedCurves(doc, objRefs);

            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            return Result.Success;
        }

        private void DistributeSelectedCurves(RhinoDoc doc, List<ObjRef> objRefs)
        {
            foreach (var selectedCurve in objRefs)
            {
                var nurbsCurve = selectedCurve.Curve()?.ToNurbsCurve();
                // Fewer than two control points leave no span to distribute over.
                if (nurbsCurve == null || nurbsCurve.Points.Count < 2)
                    continue;

                var controlPolygon = new Polyline(nurbsCurve.Points.Count);
                for (var i = 0; i < nurbsCurve.Points.Count; i++)
                    controlPolygon.Add(nurbsCurve.Points[i].Location);

                var startZ = controlPolygon.First.Z;
                var endZ = controlPolygon.Last.Z;

                var lengths = new double[controlPolygon.Count];
                for (var i = 1; i < controlPolygon.Count; i++)
                {
                    var previous = controlPolygon[i - 1];
                    var current = controlPolygon[i];
                    // Only X and Y count, so slopes already in the polygon do not change the
                    // spacing.
                    lengths[i] = lengths[i - 1] + new Vector2d(current.X - previous.X, current.Y - previous.Y).Length;
                }

                var totalLength = lengths[lengths.Length - 1];

                for (var i = 0; i < controlPolygon.Count; i++)
                {
                    // Example: plan positions (0,0), (3,0), (3,4) give lengths 0, 3 and 7, so with
                    // end heights 0 and 10 the middle point gets Z = 3/7 * 10, about 4.29. A
                    // polygon with no horizontal length falls back to even steps by index.
                    var t = totalLength > RhinoMath.ZeroTolerance
                        ? lengths[i] / totalLength
                        : (double)i / (controlPolygon.Count - 1);

                    var point = controlPolygon[i];
                    point.Z = startZ + (endZ - startZ) * t;
                    controlPolygon[i] = point;
                }

                var distributedCurve = WithControlPoints(nurbsCurve, controlPolygon);
                if (distributedCurve == null)
                    continue;

                doc.Objects.Replace(selectedCurve.ObjectId, distributedCurve);
            }
        }

        /// <summary>
        /// Returns a copy with the new locations and each point's existing weight, or null when the
        /// counts differ or the result is invalid, in which case the curve is skipped.
        /// </summary>
        private Curve WithControlPoints(NurbsCurve curve, Polyline controlPoints)
        {
            if (controlPoints.Count != curve.Points.Count)
                return null;

            var result = (NurbsCurve)curve.Duplicate();
            for (var i = 0; i < controlPoints.Count; i++)
                result.Points.SetPoint(i, controlPoints[i], result.Points[i].Weight);

            return result.IsValid
                ? result
                : null;
        }
    }
}
