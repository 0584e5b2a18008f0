// Part of the stand-in for the CAD host's Rhino.DocObjects.Layer: the settings of a layer besides its
// name and colour, and its id.
using System;

namespace Rhino.DocObjects
{
    public partial class Layer
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsExpanded { get; set; }
        public int LinetypeIndex { get; set; }
        public double PlotWeight { get; set; }

        internal Layer Copy() => (Layer)MemberwiseClone();
    }
}
