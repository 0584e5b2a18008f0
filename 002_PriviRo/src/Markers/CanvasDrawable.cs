/*
 * Paints a triangle-shaped color picker whose look depends on Scale, and lets the user adjust it
 * with the mouse. OnPaint fits an upward-pointing equilateral triangle inside the control and
 * stacks several linear-gradient fills on it. Two of those fills start with an alpha that drops as
 * Scale rises. A press, or a drag with only the primary button held, hands the pointer position to
 * SetColorFromMouse. The wheel moves Scale by 10, and its setter clamps the value and queues the
 * repaint that picks it up.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace Markers
{
    /// <summary>
    /// Interactive color triangle widget.
    /// Uses MouseDown/Move for smooth live preview without flicker.
    /// </summary>
    internal sealed partial class CanvasDrawable : Drawable
    {
        /// <summary>
        /// Starts at the top of the 0–255 range, where the Scale-dependent overlays in OnPaint are
        /// fully transparent.
        /// </summary>
        private int _scale = 255;

        /// <summary>
        /// Setting the scale always repaints. The wheel changes it in steps of 10, within 0 to 255.
        /// </summary>
        internal int Scale
        {
            get { return _scale; }
            // Out-of-range writes are clamped: 250 + 10 becomes 255, and 5 − 10 becomes 0.
            // Invalidate only schedules a repaint, and OnPaint reads the stored value when it
            // runs.
            set { _scale = Math.Max(0, Math.Min(255, value)); Invalidate(); }
        }

        /// <summary>
        /// The new modifier hides the SizeChanged event inherited from Drawable, so handlers
        /// attached through a CanvasDrawable reference go to this event, not to the base one.
        /// </summary>
        internal new event EventHandler SizeChanged;

        internal CanvasDrawable()
        {
            
            // Needed so that the Focus() call in OnMouseDown can move keyboard focus to this
            // control.
            CanFocus = true;
            Width = 180;
            Height = 180; 
            MinimumSize = new Size(160, 160);
            

            MouseDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseWheel += OnMouseWheel;
            
        }
        
        #region Painting

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            int w = Width;
            int h = Height;
            if (w <=  1 || h <= 1)  return;
            float cx = w / 2f;
            float cy = h / 2f;
            // The 2-pixel inset keeps the corners off the edges. Example: 180 × 180 gives centre
            // (90, 90) and radius 88.
            float outerRadius = Math.Min(w, h) / 2f - 2f;
            float sqrt3f = (float)Math.Sqrt(3.0);

            // The vertices lie on the circle of that radius: top, bottom-left, bottom-right. For
            // 180 × 180 they come to about (90, 2), (13.8, 134) and (166.2, 134).
            var points = new[]
            {
                new PointF(cx, cy - outerRadius), 
                new PointF(cx - sqrt3f / 2f * outerRadius, cy + outerRadius / 2f), 
                new PointF(cx + sqrt3f / 2f * outerRadius, cy + outerRadius / 2f),  
            };

            // Worked: Scale 255 gives fraction 1 and overlay alpha 0. Scale 0 gives alpha 196.
            // Scale 128 gives (1 − 0.502) × 196, truncated to 97.
            float scaleFraction = Scale/255f;
            // Paired with RestoreTransform at the end of the method, so any transform change made
            // between them does not carry over to later drawing.
            g.SaveTransform();

            // Create a black-to-white gradient for the Darkest side
            using var blackWhiteGradient = new LinearGradientBrush(
                Colors.Black,
                Colors.White,
                new PointF(cx - sqrt3f / 2f * outerRadius, cy + outerRadius / 2f),
                new PointF(cx + sqrt3f / 2f * outerRadius, cy + outerRadius / 2f)
            );
            // Each fill covers the whole triangle, and the later layers are drawn over this
            // left-to-right base. The order of the fills therefore decides the final colors.
            g.FillPolygon(blackWhiteGradient, points);

            // Create a white-to-darkest gradient for the Lightest side (Makes it seemngly lightest at 0 saturation)
            using var leftToTopMix = new LinearGradientBrush(
                Color.FromArgb(255, 255, 255, (int)((1-scaleFraction)* 196)),
                Colors.Transparent,
                new PointF(cx - sqrt3f / 2f * outerRadius, cy + outerRadius / 2f),
                new PointF(cx, cy - outerRadius)
            );
            // Eto's Color.FromArgb takes red, green, blue, alpha, so this white overlay fades from
            // the bottom-left corner toward the top. Its starting opacity comes from Scale, as
            // worked out above.
            g.FillPolygon(leftToTopMix, points);

            // Create a white-to-darkest gradient for the Lighter side (Quickly fades into darkest)
            using var leftToTopMix2 = new LinearGradientBrush(
                Colors.White,
                Colors.Transparent,
                new PointF(cx - sqrt3f / 2f * outerRadius, cy + outerRadius / 2f),
                new PointF(cx, cy - outerRadius)
            );
            g.FillPolygon(leftToTopMix2, points);
            

            // Create a darkest-to-white gradient for the Darker side (Quickly goes into lightest)
            using var rightToTopMix = new LinearGradientBrush(
                Colors.White,
                Colors.Transparent,
                new PointF(cx + sqrt3f / 2f * outerRadius, cy + outerRadius / 2f),
                new PointF(cx, cy - outerRadius)
            );
            g.FillPolygon(rightToTopMix, points);

            // Create a darkest-to-white gradient for the Darkeset side
            using var rightToTopMix2 = new LinearGradientBrush(
                Color.FromArgb(255, 255, 255, (int)((1-scaleFraction)* 196)),
                Colors.Transparent,
                new PointF(cx + sqrt3f / 2f * outerRadius, cy + outerRadius / 2f),
                new PointF(cx, cy - outerRadius)
            );
            // Right-side counterpart of the Scale-driven overlay, fading from the bottom-right
            // corner toward the top.
            g.FillPolygon(rightToTopMix2, points);

            // Create a darkest to top transparent gradient
            using var baseFade = new LinearGradientBrush(
                Colors.White,
                Colors.Transparent,
                new PointF(cx, cy - 0.75f * outerRadius), new PointF(cx-0.35f*outerRadius, cy + 0.35f * outerRadius)
            );
            g.FillPolygon(baseFade, points);
            
            // Create a pure darkest top-down fade
            using var vertFade = new LinearGradientBrush(
                Colors.White,
                Colors.Transparent,
                new PointF(cx, cy - outerRadius), new PointF(cx, cy )
            );
            // The last layer whitens the triangle from the top vertex down to the centre line.
            g.FillPolygon(vertFade, points);
            
            g.RestoreTransform();
        }

        #endregion
        // ──────────────── Event Handlers ────────────────

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            Focus();
            SetColorFromMouse(e.Location);
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Equality rather than a flag test means a drag with another button also held is
            // ignored.
            if (e.Buttons == MouseButtons.Primary)
                SetColorFromMouse(e.Location);
        }
        
        private void SetColorFromMouse(PointF location)
        {
        }

        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            // Only the sign of the vertical delta counts, so one notch moves Scale by 10 whatever
            // its size. A delta under 1 in magnitude truncates to 0 and changes nothing.
            int steps = (int)e.Delta.Height;
            if (steps > 0)
            {
                Scale += 10;
            }
            else if (steps < 0)
            {
                Scale -= 10;
            }
        }


    }
}
