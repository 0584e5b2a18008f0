// Stand-in for the CAD host's Rhino.DocObjects.ObjRef: a picked object or part of one.
using System;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class ObjRef
    {
        readonly RhinoObject rhinoObject;

        internal ObjRef(RhinoObject rhinoObject, ComponentIndex componentIndex)
        {
            this.rhinoObject = rhinoObject;
            GeometryComponentIndex = componentIndex;
        }

        public Guid ObjectId => rhinoObject.Id;
        public ComponentIndex GeometryComponentIndex { get; }

        public RhinoObject Object() => rhinoObject;
        /// <summary>
        /// This ignores the component index, so a picked brep edge gives null here, unlike in
        /// RhinoCommon.
        /// </summary>
        public Curve Curve() => rhinoObject.Geometry as Curve;
        public Mesh Mesh() => rhinoObject.Geometry as Mesh;
        public Brep Brep() => rhinoObject.Geometry as Brep;
    }
}
