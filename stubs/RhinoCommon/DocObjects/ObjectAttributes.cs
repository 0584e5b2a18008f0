// Stand-in for the CAD host's Rhino.DocObjects.ObjectAttributes.
using System;

namespace Rhino.DocObjects
{
    public partial class ObjectAttributes : IDisposable
    {
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectDecoration ObjectDecoration { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Guid ObjectId { get; set; }

        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();

        /// <summary>The stand-in holds no native memory.</summary>
        public void Dispose() { }
    }
}
