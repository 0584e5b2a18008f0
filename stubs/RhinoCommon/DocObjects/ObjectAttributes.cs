// Stand-in for the CAD host's Rhino.DocObjects.ObjectAttributes.
using System;
using System.Drawing;

namespace Rhino.DocObjects
{
    public partial class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectDecoration ObjectDecoration { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public Guid ObjectId { get; set; }

        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }
}
