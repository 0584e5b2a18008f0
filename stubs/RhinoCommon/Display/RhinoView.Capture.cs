// Stand-in for the CAD host's RhinoViewport.ChangeToParallelProjection and RhinoView.CaptureToBitmap.
// Nothing is drawn here, so a capture is a blank image of the view's size.
using System.Drawing;

namespace Rhino.Display
{
    public partial class RhinoView
    {
        public Size ClientSize { get; set; } = new Size(800, 600);

        public Bitmap CaptureToBitmap() => new Bitmap(ClientSize.Width, ClientSize.Height);
    }

    public partial class RhinoViewport
    {
        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            IsParallelProjection = true;
            return true;
        }
    }
}
