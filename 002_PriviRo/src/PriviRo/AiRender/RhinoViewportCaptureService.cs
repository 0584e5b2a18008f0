/*
 * Captures the active Rhino view as PNG files in the cache folder and returns their paths in a
 * ViewportCapturePackage, together with the pixel size, view name and capture time. CaptureAsync
 * builds one unique file stem per call and saves the colour image at it; when a depth map is asked
 * for, it saves a resized z-buffer image beside it under the same stem. DeleteCacheOlderThanAsync
 * later prunes both kinds of file by their write time. Both methods do all their work
 * synchronously and return already completed tasks.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PriviRo.AiRender.Core.Abstractions;
using PriviRo.AiRender.Core.Capture;
using Rhino;
using Rhino.Display;

namespace PriviRo
{
    /// <summary>
    /// Captures the active Rhino view with the host's view capture into the capture cache: a colour
    /// PNG and, when asked, a depth PNG of the same size from the viewport's z-buffer.
    /// </summary>
    public sealed class RhinoViewportCaptureService : IViewportCaptureService
    {
        private readonly string _cacheFolder;

        public RhinoViewportCaptureService(string cacheFolder)
        {
            _cacheFolder = cacheFolder ?? throw new ArgumentNullException(nameof(cacheFolder));
        }

        /// <summary>
        /// Runs on the caller's thread, which for the window is the host's UI thread the capture
        /// needs.
        /// </summary>
        public Task<ViewportCapturePackage> CaptureAsync(CaptureRequest request, CancellationToken cancellationToken)
        {
            // Cancellation is checked only here, before any file is written; once the capture
            // starts it runs to the end.
            cancellationToken.ThrowIfCancellationRequested();
            // With no active document or no active view this throws, so callers never get a
            // package with empty paths.
            RhinoView view = RhinoDoc.ActiveDoc?.Views.ActiveView ?? throw new InvalidOperationException("没有可截图的 Rhino 视窗。");
            DateTimeOffset capturedAt = DateTimeOffset.UtcNow;
            Directory.CreateDirectory(_cacheFolder);
            // The stem is "capture-" plus the UTC time to the second plus the GUID's 32 hex
            // digits, so two captures within the same second still get different files.
            string stem = Path.Combine(_cacheFolder, string.Format(CultureInfo.InvariantCulture, "capture-{0:yyyyMMdd-HHmmss}-{1:N}", capturedAt.UtcDateTime, Guid.NewGuid()));

            var capture = new ViewCapture
            {
                Width = request.PixelSize.Width,
                Height = request.PixelSize.Height,
                DrawGrid = request.DrawGrid,
                DrawAxes = request.DrawAxes,
                DrawGridAxes = request.DrawGridAxes,
                TransparentBackground = request.TransparentBackground,
                ScaleScreenItems = request.ScaleScreenItems
            };
            // A null bitmap from the host throws instead of saving; the bitmap is disposed once it
            // is written.
            using (Bitmap color = capture.CaptureToBitmap(view) ?? throw new InvalidOperationException("Rhino 视窗截图失败。"))
            {
                color.Save(stem + ".png", ImageFormat.Png);
            }

            // Stays null when no depth map is requested, and the package's DepthImagePath is then
            // null.
            string depthPath = null;
            if (request.IncludeDepthMap)
            {
                // The z-buffer image is rescaled to the requested width and height so it matches
                // the colour image pixel for pixel; all three objects are disposed in reverse
                // order.
                using (var zBuffer = new ZBufferCapture(view.ActiveViewport))
                using (Bitmap depth = zBuffer.GrayscaleDib())
                using (var scaled = new Bitmap(depth, request.PixelSize.Width, request.PixelSize.Height))
                {
                    depthPath = stem + "-depth.png";
                    scaled.Save(depthPath, ImageFormat.Png);
                }
            }

            return Task.FromResult(new ViewportCapturePackage
            {
                ColorImagePath = stem + ".png",
                DepthImagePath = depthPath,
                PixelSize = request.PixelSize,
                Camera = new ViewportCameraMetadata { ViewName = view.ActiveViewport.Name },
                CapturedAtUtc = capturedAt
            });
        }

        /// <summary>
        /// Counts colour captures; a capture's depth image goes with it.
        /// </summary>
        public Task<int> DeleteCacheOlderThanAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken)
        {
            int removed = 0;
            if (Directory.Exists(_cacheFolder))
            {
                foreach (string path in Directory.GetFiles(_cacheFolder, "capture-*.png"))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Files written at or after the cutoff are kept; both sides are compared in
                    // UTC.
                    if (File.GetLastWriteTimeUtc(path) >= cutoffUtc.UtcDateTime) continue;
                    File.Delete(path);
                    // Depth files also match the pattern and are deleted by their own write time
                    // but not counted: an old colour and depth pair deletes two files and adds 1.
                    if (!path.EndsWith("-depth.png", StringComparison.OrdinalIgnoreCase)) removed++;
                }
            }
            return Task.FromResult(removed);
        }
    }
}
