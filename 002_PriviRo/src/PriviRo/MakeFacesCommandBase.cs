/*
 * Builds planar surfaces from a set of curves as a shared base for commands. A subclass supplies
 * the working curves through GetWorkingCurves and says whether the base must dispose them.
 * RunCommand then checks that the curves have a valid bounding box and calls
 * Brep.CreatePlanarBreps. In interactive runs it shows the faces in a PreviewConduit until the
 * user presses Enter, and accepted faces are added to the document. Working curves are disposed in
 * a finally block when the subclass asks for it, and RememberedExtendLength is static, so every
 * subclass reads and writes the same value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace PriviRo
{
    public abstract class MakeFacesCommandBase : Command
    {
        /// <summary>
        /// Implementations set both out values on every path; when the result is not Success,
        /// RunCommand returns it at once and never reads the curves.
        /// </summary>
        protected abstract Result GetWorkingCurves(RhinoDoc doc, out List<Curve> workingCurves, out bool disposeWorkingCurves);
        #region Remembered selection state
        /// <summary>
        /// Null until a length is first computed or entered; shared by all subclasses because it is
        /// static.
        /// </summary>
        protected static double? RememberedExtendLength;

        /// <summary>
        /// Returns the remembered length, or else the length of the diagonal of all document
        /// objects' bounding box, which is then cached. Example: a diagonal vector of (3, 4, 0)
        /// gives 5. With no valid box, 0.1 is returned and nothing is cached, so the next call
        /// tries again.
        /// </summary>
        protected static double GetExtendLength(RhinoDoc doc)
        {
            if (RememberedExtendLength is { } extendLength) return extendLength;

            var bbox = doc.Objects.BoundingBox;
            if (!bbox.IsValid) return 0.1;

            var diagonal = bbox.Diagonal;
            RememberedExtendLength = Math.Sqrt(diagonal.X * diagonal.X + diagonal.Y * diagonal.Y + diagonal.Z * diagonal.Z);

            return RememberedExtendLength.Value;
        }
        #endregion

        #region Select curves
        /// <summary>
        /// Prompts for one or more curves with no upper limit, copies each curve's geometry into
        /// the returned list and hides the source objects; on any non-success prompt result the
        /// list is null.
        /// </summary>
        protected static Result SelectCurves(RhinoDoc doc, out List<Curve> curves)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select curves");
            go.GeometryFilter = ObjectType.Curve;
            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success)
            {
                curves = null;
                return go.CommandResult();
            }

            curves = new List<Curve>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                // DuplicateCurve gives the list its own geometry, so later extension or disposal
                // works on the copies rather than on the document objects.
                curves.Add(go.Object(i).Curve().DuplicateCurve());
                doc.Objects.Hide(go.Object(i), true);
            }

            doc.Views.Redraw();
            return Result.Success;
        }
        #endregion

        #region Preview

        /// <summary>
        /// Draws a list of Breps as temporary shaded, half-transparent geometry with one color per
        /// Brep while Enabled is true; it keeps a reference to the list and does not dispose the
        /// Breps.
        /// </summary>
        sealed class PreviewConduit : DisplayConduit, IDisposable
        {
            readonly IList<Brep> breps;
            readonly List<Color> colors;
            readonly List<DisplayMaterial> materials;
            readonly Random random;
            readonly BoundingBox boundingBox;

            public PreviewConduit(IList<Brep> breps)
            {
                this.breps = breps;

                this.colors = new List<Color>();
                this.materials = new List<DisplayMaterial>();
                this.random = new Random();

                // Hues are spread evenly by index: with 4 Breps they are 0, 0.25, 0.5 and 0.75,
                // while saturation and value are random per Brep.
                for (int i = 0; i < breps.Count; i++) {
                    double hue = (double)i / breps.Count;
                    var color = GetColorFromHue(hue);

                    this.colors.Add(color);
                    this.materials.Add(new DisplayMaterial(color, 0.5));
                }

                // The union box is computed once here and reused on every redraw.
                var bbox = BoundingBox.Empty;
                foreach (var brep in this.breps)
                    bbox.Union(brep.GetBoundingBox(false));

                this.boundingBox = bbox;
            }
            public void Initialize()
            {
                this.Enabled = true;
            }

            /// <summary>
            /// Adding the Breps' box lets the viewport's clipping include the preview geometry,
            /// which is not part of the document.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);
                e.IncludeBoundingBox(this.boundingBox);
            }

            /// <summary>
            /// colors and materials are indexed in step with breps, since the constructor builds
            /// them from breps.Count.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                base.PostDrawObjects(e);

                for (int i = 0; i < this.breps.Count; i++)
                {
                    e.Display.DrawBrepShaded(this.breps[i], this.materials[i]);
                    e.Display.DrawBrepWires(this.breps[i], this.colors[i], 1);
                }
            }

            Color GetColorFromHue(double hue)
            {
                // Saturation falls in [0.5, 0.75) and value in [0.6, 0.9).
                var saturation = 0.5 + this.random.NextDouble() * (0.75 - 0.5);
                var value = 0.6 + this.random.NextDouble() * (0.9 - 0.6);

                return HsvToColor(hue, saturation, value);
            }

            /// <summary>
            /// HSV-to-RGB conversion with hue as a fraction of a full turn. Example: hue 0.25 gives
            /// h 1.5, sector 1 and fraction 0.5, so red is q = value * (1 - saturation / 2), green
            /// is value and blue is p.
            /// </summary>
            static Color HsvToColor(double hue, double saturation, double value)
            {
                // Subtracting the floor wraps any hue into [0, 1), so h is in [0, 6) and sector is
                // 0 to 5; the default branch takes sector 5.
                var h = (hue - Math.Floor(hue)) * 6.0;
                var sector = (int)Math.Floor(h);
                var fraction = h - sector;

                var p = value * (1 - saturation);
                var q = value * (1 - saturation * fraction);
                var t = value * (1 - saturation * (1 - fraction));

                double r, g, b;
                switch (sector % 6)
                {
                    case 0: r = value; g = t; b = p; break;
                    case 1: r = q; g = value; b = p; break;
                    case 2: r = p; g = value; b = t; break;
                    case 3: r = p; g = q; b = value; break;
                    case 4: r = t; g = p; b = value; break;
                    default: r = value; g = p; b = q; break;
                }

                return Color.FromArgb(255,
                    (int)Math.Round(r * 255),
                    (int)Math.Round(g * 255),
                    (int)Math.Round(b * 255));
            }

            /// <summary>
            /// Only disables drawing; callers redraw afterwards to clear the preview from the view.
            /// </summary>
            public void Dispose()
            {
                this.Enabled = false;
            }
        }
        #endregion

        /// <summary>
        /// Sealed so every subclass keeps this order: get curves, check their extent, build faces,
        /// preview, add to the document.
        /// </summary>
        protected sealed override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var result = GetWorkingCurves(doc, out var workingCurves, out var disposeWorkingCurves);
            if (result != Result.Success)
                return result;

            // The working curves are disposed however the command ends.
            try
            {
                // Get the bounding box of the curves
                var boxCalculated = GetBoundingBox(doc, workingCurves, out var bbox);
                // The box is invalid when no curve gives a valid box, for example with an empty
                // list; computing it also calls GetExtendLength, which may cache a length for
                // later prompts.
                if (!boxCalculated)
                    return Result.Failure;
            
                // Generate the Breps
                if (Generate(doc, workingCurves, out var breps) is var generateResult && generateResult != Result.Success)
                    return generateResult;

                // Scripted runs skip the preview and add the faces at once; rejecting the preview
                // adds nothing.
                if (mode == RunMode.Interactive && !ConfirmPreview(doc, breps))
                    return Result.Cancel;

                foreach (var brep in breps)
                    doc.Objects.AddBrep(brep);

                doc.Views.Redraw();
                return Result.Success;
            }
            finally
            {
                // Only curves the subclass marked as created for this run are disposed here.
                if (disposeWorkingCurves)
                    DisposeCurves(workingCurves);
            }
        }
        protected static void DisposeCurves(IEnumerable<Curve> curves)
        {
            foreach (Curve crv in curves)
                crv.Dispose();
        }

        #region Generate
        
        /// <summary>
        /// CreatePlanarBreps returns null when it cannot build faces; a null or empty result
        /// becomes Failure, and the out list is then null or empty.
        /// </summary>
        static Result Generate(RhinoDoc doc, IList<Curve> workingCurves, out List<Brep> breps)
        {
            // Generate the planar faces
            breps = Brep.CreatePlanarBreps(workingCurves, doc.ModelAbsoluteTolerance)?.ToList();

            var notClosed = breps == null || breps.Count == 0;
            if (notClosed)
                return Result.Failure;

            return Result.Success;
        }
        #endregion

        #region Preview confirmation

        /// <summary>
        /// Enter with no input (GetResult.Nothing) accepts, while Escape or any other result
        /// rejects; the conduit is disabled and the view redrawn before returning in both cases.
        /// </summary>
        static bool ConfirmPreview(RhinoDoc doc, IList<Brep> result)
        {
            var preview = new PreviewConduit(result);
            preview.Initialize();
            doc.Views.Redraw();

            var confirm = new GetOption();
            confirm.SetCommandPrompt("Press Enter to accept the faces");
            confirm.AcceptNothing(true);
            var getResult = confirm.Get();

            preview.Dispose();
            doc.Views.Redraw();

            return getResult == GetResult.Nothing;
        }
        #endregion

        static bool GetBoundingBox(RhinoDoc doc, IEnumerable<Curve> workingCurves, out BoundingBox boundingBox)
        {
            boundingBox = BoundingBox.Empty;

            foreach (var crv in workingCurves)
                boundingBox.Union(crv.GetBoundingBox(false));

            if (!boundingBox.IsValid)
                return false;

            boundingBox.Inflate(GetExtendLength(doc));

            return true;
        }
    }
}
