// Stand-in for the CAD host's display conduits: nothing is drawn here, so the hooks are never
// called and drawing calls do nothing.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public abstract partial class DisplayConduit
    {
        public bool Enabled { get; set; }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
    }

    public partial class DrawEventArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    public partial class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        public void IncludeBoundingBox(BoundingBox box) { }
    }

    public partial class DisplayPipeline
    {
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
    }

    public partial class DisplayMaterial
    {
        /// <summary>Nothing is drawn here, so the colour and transparency are not kept.</summary>
        public DisplayMaterial(Color diffuse, double transparency) { }
    }
}
