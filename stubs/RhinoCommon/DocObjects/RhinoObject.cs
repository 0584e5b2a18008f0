// Stand-in for the CAD host's Rhino.DocObjects.RhinoObject and GripObject (a control point
// of a curve, shown for picking).
using System;
using System.Threading;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        static int lastSerialNumber;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
            RuntimeSerialNumber = (uint)Interlocked.Increment(ref lastSerialNumber);
        }

        public Guid Id => Attributes.ObjectId;
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public virtual ObjectType ObjectType => Geometry.Kind;
        public uint RuntimeSerialNumber { get; }
        public bool IsHidden { get; internal set; }

        public GeometryBase DuplicateGeometry() => Geometry.Duplicate();
    }

    public partial class GripObject : RhinoObject
    {
        internal GripObject(RhinoObject owner, int index, Point3d location)
            : base(null, new ObjectAttributes { ObjectId = Guid.NewGuid(), LayerIndex = owner.Attributes.LayerIndex })
        {
            OwnerId = owner.Id;
            Index = index;
            CurrentLocation = location;
        }

        public override ObjectType ObjectType => ObjectType.Grip;
        public Guid OwnerId { get; }
        public int Index { get; }
        public Point3d CurrentLocation { get; private set; }

        /// <summary>True after Move until the owner takes the new location (GripUpdate).</summary>
        internal bool Moved { get; set; }

        public void Move(Point3d newLocation)
        {
            CurrentLocation = newLocation;
            Moved = true;
        }
    }
}
