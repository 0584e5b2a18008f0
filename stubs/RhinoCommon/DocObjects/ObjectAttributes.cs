// Stand-in for the CAD host's Rhino.DocObjects.ObjectAttributes.
using System;

namespace Rhino.DocObjects
{
    public partial class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectDecoration ObjectDecoration { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Guid ObjectId { get; set; }

        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }
}
