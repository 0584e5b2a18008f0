// Stand-in for the CAD host's object table (RhinoDoc.Objects): the document's objects in the
// order they were added, with their grips.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();
        readonly Dictionary<Guid, List<GripObject>> grips = new Dictionary<Guid, List<GripObject>>();

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>All objects, hidden ones included; invalid when the document is empty.</summary>
        public BoundingBox BoundingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var o in objects)
                    box.Union(o.Geometry.GetBoundingBox(false));
                return box;
            }
        }

        public RhinoObject Find(Guid id) => objects.FirstOrDefault(o => o.Id == id);

        public RhinoObject FindId(Guid id) => Find(id);

        /// <summary>Adds a copy on the attributes' layer (the current layer without attributes) under a
        /// new id unless the attributes carry one not in use. Guid.Empty when nothing was added.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            attributes = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };
            if (attributes.ObjectId == Guid.Empty || Find(attributes.ObjectId) != null)
                attributes.ObjectId = Guid.NewGuid();
            if (!doc.Layers.Exists(attributes.LayerIndex))
                attributes.LayerIndex = doc.Layers.CurrentLayerIndex;
            objects.Add(new RhinoObject(geometry.Duplicate(), attributes));
            return attributes.ObjectId;
        }

        public Guid AddCurve(Curve curve) => Add(curve, null);
        public Guid AddBrep(Brep brep) => Add(brep, null);
        public Guid AddSurface(Surface surface) => Add(surface, null);
        public Guid AddMesh(Mesh mesh) => Add(mesh, null);

        public bool Delete(Guid objectId, bool quiet)
        {
            grips.Remove(objectId);
            return objects.RemoveAll(o => o.Id == objectId) > 0;
        }

        /// <summary>Puts new geometry under the same id; false for an unknown id or invalid geometry.</summary>
        public bool Replace(Guid objectId, Curve curve) => ReplaceGeometry(objectId, curve?.DuplicateCurve());
        public bool Replace(Guid objectId, Mesh mesh) => ReplaceGeometry(objectId, mesh?.DuplicateMesh());

        bool ReplaceGeometry(Guid objectId, GeometryBase geometry)
        {
            var o = Find(objectId);
            if (o == null || geometry == null || !geometry.IsValid) return false;
            o.Geometry = geometry;
            grips.Remove(objectId);
            return true;
        }

        public bool Hide(ObjRef objref, bool ignoreLayerMode) => Hide(objref?.Object(), ignoreLayerMode);

        public bool Hide(RhinoObject obj, bool ignoreLayerMode)
        {
            if (obj == null || !objects.Contains(obj)) return false;
            obj.IsHidden = true;
            return true;
        }

        /// <summary>Moves the object (same id when deleteOriginal) or adds a moved copy; Guid.Empty
        /// for an unknown id.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = Find(objectId);
            if (o == null) return Guid.Empty;
            var geometry = o.DuplicateGeometry();
            if (!geometry.Transform(xform)) return Guid.Empty;
            if (!deleteOriginal) return Add(geometry, o.Attributes.Duplicate());
            o.Geometry = geometry;
            grips.Remove(objectId);
            return objectId;
        }

        /// <summary>Nothing stays selected after a pick here, so nothing is unselected.</summary>
        public int UnselectAll() => 0;

        /// <summary>Writes the moved grips of the owner into its control points.</summary>
        public RhinoObject GripUpdate(RhinoObject obj, bool deleteOriginal)
        {
            if (obj == null || !grips.TryGetValue(obj.Id, out var list) || !(obj.Geometry is Curve curve)) return null;
            var copy = curve.DuplicateCurve();
            var pts = copy.PointList;
            var closed = copy.IsClosed;
            foreach (var grip in list.Where(g => g.Moved))
            {
                pts[grip.Index] = grip.CurrentLocation;
                if (closed && grip.Index == 0) pts[pts.Count - 1] = grip.CurrentLocation;
                grip.Moved = false;
            }
            obj.Geometry = copy;
            return obj;
        }

        /// <summary>The grips of a curve: one per control point (a closed curve's end shares the start's).</summary>
        internal IList<GripObject> Grips(RhinoObject owner)
        {
            if (!(owner.Geometry is Curve curve)) return new GripObject[0];
            if (!grips.TryGetValue(owner.Id, out var list))
            {
                var count = curve.PointList.Count - (curve.IsClosed ? 1 : 0);
                grips[owner.Id] = list = Enumerable.Range(0, count).Select(i => new GripObject(owner, i, curve.PointList[i])).ToList();
            }
            return list;
        }
    }
}
