/*
 * Makes planar faces like its base class, but first extends every selected curve by a length the
 * user gives before selecting. The extended copies replace the working list and are marked for
 * disposal, so the base class frees them when the command ends.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace PriviRo
{
    /// <summary>
    /// Makes planar faces from the selected curves after extending them
    /// </summary>
    public class pMakeFacesOptional : MakeFacesCommandBase
    {
        public pMakeFacesOptional()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static pMakeFacesOptional Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "pMakeFacesOptional";

        protected override Result GetWorkingCurves(RhinoDoc doc, out List<Curve> workingCurves, out bool disposeWorkingCurves)
        {
            var r = GetExtendLength(doc, out var extendLength);
            if (r != Result.Success)
            {
                workingCurves = null;
                disposeWorkingCurves = false;
                return r;
            }

            r = SelectCurves(doc, out workingCurves);
            if (r != Result.Success)
            {
                disposeWorkingCurves = false;
                return r;
            }

            // If extension fails, workingCurves still holds the selected copies, with
            // disposeWorkingCurves false.
            r = GetExtendedCurves(workingCurves, extendLength, out var extendedCurves);
            if (r != Result.Success)
            {
                disposeWorkingCurves = false;
                return r;
            }

            workingCurves = extendedCurves;
            disposeWorkingCurves = true;
            return Result.Success;
        }

        #region Extend Length

        static Result GetExtendLength(RhinoDoc doc, out double extendLength)
        {
            // Get the extend length from the user
            var gn = new GetNumber();
            gn.SetCommandPrompt("Extend length");
            // The default is the last entered length or the document diagonal from the base class;
            // the static value is shared with the other face commands.
            gn.SetDefaultNumber(RememberedExtendLength ?? GetExtendLength(doc));

            // Any answer other than a number cancels with a length of 0; an entered number is
            // remembered for later runs.
            if (gn.Get() == GetResult.Number)
            {
                extendLength = gn.Number();
                RememberedExtendLength = gn.Number();
            }
            else
            {
                extendLength = 0d;
                return Result.Cancel;
            }

            return Result.Success;
        }

        // Used to extend the curves
        static Result GetExtendedCurves(IList<Curve> rawCurves, double extendLength, out List<Curve> extendedCurves)
        {
            extendedCurves = new List<Curve>(rawCurves.Count);
            foreach (var curve in rawCurves)
            {
                // Curves whose bounding-box diagonal is at most 1 are extended only at the start
                // with a line, and longer ones at both ends with an arc. Example: a diagonal of
                // 0.8 gives a start-only line extension, and 5 gives arcs at both ends.
                var crvExtended = curve.Extend(
                    curve.GetBoundingBox(false).Diagonal.Length <= 1 ? CurveEnd.Start : CurveEnd.Both,
                    extendLength,
                    GetCurveExtensionStyle(curve));

                if (crvExtended == null)
                {
                    // When Extend returns null, an unextended copy keeps the curve in the set.
                    extendedCurves.Add(curve.DuplicateCurve());
                    continue;
                }

                // An extended curve whose start and end points are exactly equal stops the whole
                // step: the copies made so far are disposed and Failure is returned.
                if (crvExtended.PointAt(crvExtended.Domain.Min) == crvExtended.PointAt(crvExtended.Domain.Max))
                {
                    DisposeCurves(extendedCurves);
                    return Result.Failure;
                }

                extendedCurves.Add(crvExtended);
            }

            return Result.Success;
        }
        #endregion

        // Used to determine if the curve extensions are linear or arc
        static CurveExtensionStyle GetCurveExtensionStyle(Curve curve)
        {
            return
                curve.GetBoundingBox(false).Diagonal.Length <= 1
                   ? CurveExtensionStyle.Line
                   : CurveExtensionStyle.Arc;
        }
    }
}
