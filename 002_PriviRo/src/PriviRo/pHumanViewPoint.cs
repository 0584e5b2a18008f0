/*
 * Puts the active viewport's camera at eye height above a chosen floor level, looking level along
 * its previous horizontal heading. A left-button drag then turns the view until Enter is pressed.
 * RunCommand saves the projection first, and a mouse callback, enabled only during the
 * confirmation prompt, turns drag distances into heading and pitch angles around the fixed camera
 * location. Any result other than Enter pops the saved projection.
 */
using System;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace PriviRo
{
    /// <summary>
    /// Places the camera of the active view at human eye level and lets the user look around
    /// </summary>
    public class pHumanViewPoint : Command
    {
        static bool restoreViewOnCancel = true;

        /// <summary>
        /// Raw value in model units, replaced by each entered number so the next run offers it as
        /// the default.
        /// </summary>
        static double eyeHeight = 1.60;

        public pHumanViewPoint()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static pHumanViewPoint Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "pHumanViewPoint";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!(doc.Views.ActiveView is RhinoView rView))
                return Result.Failure;

            var rViewport = rView.ActiveViewport;

            var getFloorLevel = new GetNumber();
            getFloorLevel.SetCommandPrompt("The floor level");
            getFloorLevel.SetDefaultNumber(0.0);
            if (getFloorLevel.Get() != GetResult.Number)
                return getFloorLevel.CommandResult();

            var getEyesLevel = new GetNumber();
            getEyesLevel.SetCommandPrompt("The eyes level");
            getEyesLevel.SetDefaultNumber(eyeHeight);
            // With the strict flag set, the eye height must be above zero.
            getEyesLevel.SetLowerLimit(0, true);
            if (getEyesLevel.Get() != GetResult.Number)
                return getEyesLevel.CommandResult();

            eyeHeight = getEyesLevel.Number();

            // Saves the current projection so PopViewProjection can restore it on cancel.
            rViewport.PushViewProjection();

            if (rViewport.IsParallelProjection)
                rViewport.ChangeToPerspectiveProjection(true, 50.0);

            var location = rViewport.CameraLocation;
            var direction = rViewport.CameraDirection;
            // Dropping Z makes the camera look level; a straight-down view becomes a zero vector
            // that cannot be unitized, so the Y axis is used instead.
            direction.Z = 0;
            if (!direction.Unitize())
                direction = Vector3d.YAxis;

            // The camera keeps its X and Y, and Z becomes floor plus eye height: floor 3 and eye
            // height 1.6 give 4.6.
            location.Z = getFloorLevel.Number() + eyeHeight;
            // The target sits one unit ahead, so only its direction from the camera matters.
            rViewport.SetCameraLocations(location + direction, location);
            rViewport.CameraUp = Vector3d.ZAxis;
            rView.Redraw();

            var grabber = new ViewPointMouseCallback(rView, rViewport);
            grabber.Enabled = true;

            var getConfirm = new GetOption();
            getConfirm.SetCommandPrompt("Drag to look around, press Enter to accept");
            getConfirm.AcceptNothing(true);
            var result = getConfirm.Get();

            // Disabled before either return, so dragging stops turning the view once the prompt
            // ends.
            grabber.Enabled = false;

            if (result != GetResult.Nothing)
            {
                if (restoreViewOnCancel)
                {
                    rViewport.PopViewProjection();
                    rView.Redraw();
                }
                return Result.Cancel;
            }

            rView.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Keeps heading (angle in the XY plane) and pitch (angle above it) and rebuilds the camera
        /// direction from them on each drag step.
        /// </summary>
        private sealed class ViewPointMouseCallback : MouseCallback
        {
            const double RadiansPerPixel = 0.004363323129985824;
            const double MaxPitch = 1.5533430342749535;

            readonly RhinoView rView;
            readonly RhinoViewport rViewport;

            bool tracking;

            int lastX;
            int lastY;

            double heading;
            double pitch;
            public ViewPointMouseCallback(RhinoView rView, RhinoViewport rViewport)
            {
                this.rView = rView;
                this.rViewport = rViewport;

                var direction = rViewport.CameraDirection;
                direction.Unitize();
                this.heading = Math.Atan2(direction.Y, direction.X);
                // Z is clamped before Asin because unitized components can drift just past plus or
                // minus 1; pitch is then kept within plus or minus MaxPitch.
                this.pitch = Clamp(Math.Asin(Clamp(direction.Z, -1.0, 1.0)), -MaxPitch, MaxPitch);
            }
            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                // Cancelling the event keeps Rhino's own mouse handling from also acting on this
                // press.
                if (StartTracking(e))
                    e.Cancel = true;
            }
            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                if (!this.tracking)
                    return;

                var xDelta = e.ViewportPoint.X - this.lastX;
                var yDelta = e.ViewportPoint.Y - this.lastY;
                this.lastX = e.ViewportPoint.X;
                this.lastY = e.ViewportPoint.Y;
                e.Cancel = true;

                if (xDelta == 0 && yDelta == 0)
                    return;

                // Dragging right lowers the heading and dragging down lowers the pitch, since
                // screen Y grows downward. Example: a 10-pixel move right with no vertical move
                // subtracts 10 * RadiansPerPixel from heading only.
                this.heading -= xDelta * RadiansPerPixel;
                this.pitch = Clamp(this.pitch - yDelta * RadiansPerPixel, -MaxPitch, MaxPitch);

                // The cosines and sines of the two angles give a unit vector, so the target is
                // again one unit from the camera.
                var direction = new Vector3d(
                    Math.Cos(this.pitch) * Math.Cos(this.heading),
                    Math.Cos(this.pitch) * Math.Sin(this.heading),
                    Math.Sin(this.pitch));

                var location = this.rViewport.CameraLocation;
                this.rViewport.SetCameraLocations(location + direction, location);
                this.rViewport.CameraUp = Vector3d.ZAxis;

                this.rView.Redraw();
            }

            protected override void OnMouseUp(MouseCallbackEventArgs e)
            {
                if (!this.tracking)
                    return;

                this.tracking = false;
                e.Cancel = true;
            }

            bool StartTracking(MouseCallbackEventArgs e)
            {
                // Only a left press in the view this callback was made for starts a drag; views
                // are matched by runtime serial number.
                if (e.View == null
                    || e.View.RuntimeSerialNumber != this.rView.RuntimeSerialNumber
                    || e.MouseButton != MouseButton.Left)
                    return false;

                this.tracking = true;
                this.lastX = e.ViewportPoint.X;
                this.lastY = e.ViewportPoint.Y;
                return true;
            }

            static double Clamp(double value, double min, double max)
            {
                return Math.Max(min, Math.Min(max, value));
            }
        }

    }
}
