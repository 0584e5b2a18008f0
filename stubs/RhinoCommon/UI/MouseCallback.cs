// Stand-in for the CAD host's Rhino.UI.MouseCallback. There is no mouse here: a line typed at
// any prompt as "drag x1,y1 x2,y2 ..." presses the left button at the first viewport point,
// moves through the others and releases at the last, in the active view.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Display;

namespace Rhino.UI
{
    public enum MouseButton { Left = 1 }

    public abstract partial class MouseCallback
    {
        static readonly List<MouseCallback> enabled = new List<MouseCallback>();

        public bool Enabled
        {
            get => enabled.Contains(this);
            set
            {
                enabled.Remove(this);
                if (value) enabled.Add(this);
            }
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        /// <summary>
        /// Never raised in this stub; the host calls it when the cursor leaves a viewport.
        /// </summary>
        protected virtual void OnMouseLeave(MouseCallbackEventArgs e) { }

        /// <summary>False when the line is not a drag.</summary>
        internal static bool TryFeed(string line)
        {
            var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !parts[0].Equals("drag", StringComparison.OrdinalIgnoreCase)) return false;
            var points = new List<System.Drawing.Point>();
            foreach (var part in parts.Skip(1))
            {
                var xy = part.Split(',');
                if (xy.Length != 2 || !int.TryParse(xy[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
                    || !int.TryParse(xy[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)) return false;
                points.Add(new System.Drawing.Point(x, y));
            }
            var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
            MouseCallbackEventArgs Args(System.Drawing.Point p) => new MouseCallbackEventArgs(view, MouseButton.Left, p);
            foreach (var callback in enabled.ToList())
            {
                callback.OnMouseDown(Args(points[0]));
                foreach (var p in points.Skip(1))
                    callback.OnMouseMove(Args(p));
                callback.OnMouseUp(Args(points[points.Count - 1]));
            }
            return true;
        }
    }

    public partial class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, MouseButton button, System.Drawing.Point viewportPoint)
        {
            View = view;
            MouseButton = button;
            ViewportPoint = viewportPoint;
        }

        /// <summary>
        /// Nothing reads this in the stub, so setting it does not stop further handling of the
        /// event as it does in the host.
        /// </summary>
        public bool Cancel { get; set; }
        public RhinoView View { get; }
        public MouseButton MouseButton { get; }
        public System.Drawing.Point ViewportPoint { get; }
    }
}
