// Stand-in for the CAD host's Rhino.Geometry.GeometryBase (base of every geometry class).
using System;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract partial class GeometryBase : IDisposable
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);

        public abstract bool Transform(Transform xform);

        public abstract GeometryBase Duplicate();

        public virtual bool IsValid => true;

        public void Dispose() { }

        /// <summary>The kind the object table and pick filters see.</summary>
        internal abstract ObjectType Kind { get; }
    }
}
