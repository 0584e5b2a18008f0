// Stand-in for the CAD host's view capture (Rhino.Display.ViewCapture) and z-buffer capture
// (Rhino.Display.ZBufferCapture): draws the active document's objects as their bounding boxes,
// seen through the viewport camera, instead of the host's real display.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }

        /// <summary>A grey background, then each object's box edges; the plug-in asks for no grid,
        /// axes or transparent background, so none are drawn.</summary>
        public Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            var camera = new CameraProjection(sourceView.ActiveViewport, Width, Height);
            var bitmap = new Bitmap(Width, Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromArgb(190, 190, 190));
                float width = ScaleScreenItems ? Math.Max(1f, Width / 1000f) : 1f;
                foreach (BoundingBox box in CameraProjection.ObjectBoxes())
                    foreach (var edge in CameraProjection.Edges)
                        camera.DrawLine(graphics, new Pen(Color.Black, width), CameraProjection.Corner(box, edge.Item1), CameraProjection.Corner(box, edge.Item2));
            }
            return bitmap;
        }
    }

    public partial class ZBufferCapture : IDisposable
    {
        readonly RhinoViewport viewport;

        public ZBufferCapture(RhinoViewport viewport) { this.viewport = viewport; }

        /// <summary>Far is white and near is black: each object's projected box is filled with its
        /// distance from the camera, the farthest first.</summary>
        public Bitmap GrayscaleDib()
        {
            // In this stub the viewport Size is fixed at 1280 by 720, unlike RhinoCommon, where it
            // follows the viewport on screen.
            var camera = new CameraProjection(viewport, viewport.Size.Width, viewport.Size.Height);
            var boxes = CameraProjection.ObjectBoxes().Select(b => (box: b, depth: camera.Depth(b.Center))).Where(b => b.depth > 0).ToList();
            double far = boxes.Count == 0 ? 1 : boxes.Max(b => b.depth) * 1.5;
            var bitmap = new Bitmap(viewport.Size.Width, viewport.Size.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                foreach (var (box, depth) in boxes.OrderByDescending(b => b.depth))
                {
                    var points = Enumerable.Range(0, 8).Select(i => camera.Project(CameraProjection.Corner(box, i))).Where(p => p.HasValue).Select(p => p.Value).ToList();
                    if (points.Count == 0) continue;
                    // Unlike a real z-buffer, which shades each pixel by its own depth, this stub
                    // gives a whole box one level from its centre's depth: a centre at 10 with the
                    // farthest at 20 gives far 30 and level 255 * 10 / 30 = 85.
                    int level = (int)Math.Min(255, 255 * depth / far);
                    float left = points.Min(p => p.X), top = points.Min(p => p.Y);
                    graphics.FillRectangle(new SolidBrush(Color.FromArgb(level, level, level)), left, top, points.Max(p => p.X) - left, points.Max(p => p.Y) - top);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Empty in this stub, unlike RhinoCommon, whose ZBufferCapture releases its native capture
        /// when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public partial class RhinoViewport
    {
        /// <summary>Size of the viewport on screen, in pixels.</summary>
        public Size Size { get; } = new Size(1280, 720);
    }

    /// <summary>Perspective projection through a viewport camera onto an image.</summary>
    internal sealed class CameraProjection
    {
        internal static readonly (int, int)[] Edges =
            { (0, 1), (1, 3), (3, 2), (2, 0), (4, 5), (5, 7), (7, 6), (6, 4), (0, 4), (1, 5), (2, 6), (3, 7) };

        readonly Point3d location;
        readonly Vector3d forward, right, up;
        readonly double focal, width, height;

        internal CameraProjection(RhinoViewport viewport, int width, int height)
        {
            location = viewport.CameraLocation;
            forward = viewport.CameraDirection;
            forward.Unitize();
            right = Vector3d.CrossProduct(forward, viewport.CameraUp);
            right.Unitize();
            up = Vector3d.CrossProduct(right, forward);
            // A 35 mm lens length over the 36 mm film width.
            focal = viewport.Camera35mmLensLength / 36.0 * width;
            this.width = width;
            this.height = height;
        }

        internal static IEnumerable<BoundingBox> ObjectBoxes() =>
            RhinoDoc.ActiveDoc == null ? Enumerable.Empty<BoundingBox>() :
            RhinoDoc.ActiveDoc.Objects.Where(o => !o.IsHidden && o.Geometry != null).Select(o => o.Geometry.GetBoundingBox(true)).Where(b => b.IsValid);

        internal static Point3d Corner(BoundingBox box, int index) =>
            new Point3d((index & 1) == 0 ? box.Min.X : box.Max.X, (index & 2) == 0 ? box.Min.Y : box.Max.Y, (index & 4) == 0 ? box.Min.Z : box.Max.Z);

        internal double Depth(Point3d point) => (point - location) * forward;

        internal PointF? Project(Point3d point)
        {
            Vector3d offset = point - location;
            double z = offset * forward;
            if (z <= 1e-6) return null;
            return new PointF((float)(width / 2 + focal * (offset * right) / z), (float)(height / 2 - focal * (offset * up) / z));
        }

        internal void DrawLine(Graphics graphics, Pen pen, Point3d from, Point3d to)
        {
            PointF? a = Project(from), b = Project(to);
            if (a.HasValue && b.HasValue) graphics.DrawLine(pen, a.Value, b.Value);
        }
    }
}
