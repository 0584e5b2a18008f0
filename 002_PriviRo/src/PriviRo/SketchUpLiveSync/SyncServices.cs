/*
 * Applies SketchUp data to Rhino and captures Rhino views for SketchUp. RhinoViewportSyncService
 * converts an incoming camera into the active document's units and projection.
 * SketchUpViewportSyncService writes a PNG of the active view into the link's Screenshots folder.
 * SketchUpSceneSyncService imports a payload file through SketchUpApi and reports how many objects
 * it added. Failures are InvalidOperationExceptions whose message starts with a SyncErrorCode
 * value followed by a colon.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// Puts the active view's camera where the SketchUp camera is.
    /// </summary>
    public static class RhinoViewportSyncService
    {
        public static string ApplySketchUpView(ViewSyncData view)
        {
            // Every check (camera, document, unit, projection) runs before the viewport is
            // changed, so a bad message throws without moving the view.
            if (view == null || view.camera == null || view.camera.location == null || view.camera.target == null)
            {
                throw new InvalidOperationException(SyncErrorCode.InvalidViewData + ": view data has no camera");
            }
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                throw new InvalidOperationException(SyncErrorCode.NoDocument + ": no active document");
            }
            var viewport = doc.Views.ActiveView.ActiveViewport;
            // The scale converts SketchUp coordinates into model units: "inch" with a millimeter
            // document gives 25.4, so a camera at x = 10 lands at x = 254. A missing or unknown
            // unit throws.
            var scale = RhinoMath.UnitScale(ToUnitSystem(view.unit), doc.ModelUnitSystem);
            var location = new Point3d(view.camera.location.x, view.camera.location.y, view.camera.location.z) * scale;
            var target = new Point3d(view.camera.target.x, view.camera.target.y, view.camera.target.z) * scale;

            if (string.Equals(view.projection, "parallel", StringComparison.OrdinalIgnoreCase))
            {
                viewport.ChangeToParallelProjection(true);
            }
            else if (string.Equals(view.projection, "perspective", StringComparison.OrdinalIgnoreCase))
            {
                // A missing or non-positive field of view keeps the viewport's current lens
                // length.
                viewport.ChangeToPerspectiveProjection(true, view.fov != null && view.fov.value > 0 ? LensLength(view.fov) : viewport.Camera35mmLensLength);
            }
            else
            {
                throw new InvalidOperationException(SyncErrorCode.UnsupportedProjection + ": " + view.projection);
            }
            // The target is passed first in this call, and the camera location second.
            viewport.SetCameraLocations(target, location);
            // Without an up vector, the viewport keeps the up direction it had.
            if (view.camera.up != null)
            {
                viewport.CameraUp = new Vector3d(view.camera.up.x, view.camera.up.y, view.camera.up.z);
            }
            doc.Views.Redraw();
            return "SketchUp view applied to " + viewport.Name + ": camera " + location + " target " + target;
        }

        /// <summary>
        /// The 35 mm lens whose frame (36 x 24 mm) spans the field of view, in degrees, across its
        /// height or, for a horizontal field of view, its width.
        /// </summary>
        private static double LensLength(ViewFovData fov)
        {
            // The field of view is in degrees, and value * PI / 360 is half the angle in radians.
            // For example, 60 degrees vertical gives 12 / tan(30°) ≈ 20.8 mm, and 90 degrees
            // horizontal gives 18 / tan(45°) = 18 mm.
            var halfFrame = string.Equals(fov.type, "horizontal", StringComparison.OrdinalIgnoreCase) ? 18.0 : 12.0;
            return halfFrame / Math.Tan(fov.value * Math.PI / 360.0);
        }

        private static UnitSystem ToUnitSystem(string unit)
        {
            // Null becomes empty and falls to the default case; matching ignores case and
            // surrounding spaces.
            switch ((unit ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "inch": case "inches": case "in": return UnitSystem.Inches;
                case "foot": case "feet": case "ft": return UnitSystem.Feet;
                case "mm": case "millimeter": case "millimeters": return UnitSystem.Millimeters;
                case "cm": case "centimeter": case "centimeters": return UnitSystem.Centimeters;
                case "m": case "meter": case "meters": return UnitSystem.Meters;
                default: throw new InvalidOperationException(SyncErrorCode.InvalidViewData + ": unknown unit " + unit);
            }
        }
    }

    /// <summary>
    /// Screenshots of the active view for SketchUp, saved in the link's Screenshots folder.
    /// </summary>
    public static class SketchUpViewportSyncService
    {
        public static bool IsAvailable
        {
            get { return RhinoDoc.ActiveDoc != null && RhinoDoc.ActiveDoc.Views.ActiveView != null; }
        }

        public static string CaptureCurrentScreenshot()
        {
            // CreateDirectory also returns a folder that already exists, so the first capture
            // creates Screenshots and later captures reuse it.
            var folder = Directory.CreateDirectory(Path.Combine(IpcConstants.RootPath, "Screenshots")).FullName;
            // The file name is the UTC time down to milliseconds.
            var path = Path.Combine(folder, "view-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".png");
            // The active view is read without a null check; IsAvailable tests the same two
            // conditions.
            var view = RhinoDoc.ActiveDoc.Views.ActiveView;
            // Capturing at the viewport's own pixel size keeps the image's proportions the same as
            // on screen.
            var capture = new ViewCapture { Width = view.ActiveViewport.Size.Width, Height = view.ActiveViewport.Size.Height };
            using (var bitmap = capture.CaptureToBitmap(view))
            {
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }
    }

    public sealed class SketchUpSceneSyncService
    {
        public string Import(string filePath)
        {
            var count = SketchUpApi.Import(filePath);
            return "Imported " + count + " object(s) from " + filePath;
        }
    }

    public static class SketchUpApi
    {
        /// <summary>
        /// Imports the payload file into the active document and returns the number of objects
        /// it added.
        /// </summary>
        public static int Import(string filePath)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                throw new InvalidOperationException(SyncErrorCode.NoDocument + ": no active document");
            }
            // The count is taken before the import, so the difference is the number of objects the
            // import added, or 0 if it added none.
            var before = doc.Objects.Count();
            // A false return throws, so no count is ever returned for a failed import.
            if (!doc.Import(filePath))
            {
                throw new InvalidOperationException(SyncErrorCode.ImportFailed + ": cannot import " + filePath);
            }
            return doc.Objects.Count() - before;
        }
    }
}
