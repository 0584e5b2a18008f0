// Stand-in for the CAD host's Rhino.DocObjects.Layer.
using System.Drawing;

namespace Rhino.DocObjects
{
    public partial class Layer
    {
        public string Name { get; set; }
        public int Index { get; internal set; }
        public Color Color { get; set; }
        public bool IsDeleted { get; internal set; }
    }
}
