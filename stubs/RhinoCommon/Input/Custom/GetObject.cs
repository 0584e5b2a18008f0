// Stand-in for the CAD host's Rhino.Input.Custom.GetObject. Objects are typed by their number in
// the host's object list (or their id), separated by spaces; a part as number:part, e.g. 3:face1
// (a brep or mesh face) or 3:cv2 (control point 2 of a curve). Hidden objects cannot be picked.
// Nothing is preselected here, so with post-selection off there is nothing to pick: Cancel.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public partial class GetObject : GetBaseClass
    {
        readonly List<ObjRef> picked = new List<ObjRef>();
        int minimum = 1, maximum = 1;
        bool postSelect = true;

        public ObjectType GeometryFilter { get; set; }
        /// <summary>
        /// Never read in this stub, so a grouped object is picked alone; the host picks the whole
        /// group when this is true.
        /// </summary>
        public bool GroupSelect { get; set; }
        public bool SubObjectSelect { get; set; } = true;
        public bool AlreadySelectedObjectSelect { get; set; }

        /// <summary>
        /// Both arguments are ignored here, so nothing is ever preselected; in the host this sets
        /// whether objects selected before the prompt are taken.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }
        public void EnablePostSelect(bool enable) => postSelect = enable;
        public void DisablePreSelect() { }
        public void EnableSubObjectSelect(bool enable) => SubObjectSelect = enable;
        /// <summary>
        /// Ignored in this stub; the host uses it to allow or block transparent commands during the
        /// pick.
        /// </summary>
        public void EnableTransparentCommands(bool enable) { }

        /// <param name="maximumNumber">0 for no limit.</param>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            minimum = minimumNumber;
            maximum = maximumNumber;
            picked.Clear();
            return postSelect ? Ask() : GetResult.Cancel;
        }

        public int ObjectCount => picked.Count;
        public ObjRef Object(int index) => picked[index];
        public ObjRef[] Objects() => picked.ToArray();

        internal override GetResult? ParseInput(string line)
        {
            if (line.Length == 0) return null;
            var doc = RhinoDoc.ActiveDoc;
            var all = doc.Objects.ToList();
            var refs = new List<ObjRef>();
            foreach (var token in line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = token.Split(':');
                RhinoObject obj = null;
                if (int.TryParse(parts[0], out var n) && n >= 1 && n <= all.Count) obj = all[n - 1];
                else if (Guid.TryParse(parts[0], out var id)) obj = doc.Objects.Find(id);
                if (obj == null || parts.Length > 2) return null;
                if (obj.IsHidden)
                {
                    RhinoApp.WriteLine($"{parts[0]} is hidden.");
                    return GetResult.NoResult;
                }
                // Parts are taken even when SubObjectSelect is false; the host refuses subobject
                // picks then.
                var objRef = parts.Length == 1 ? WholeObject(obj) : Part(doc, obj, parts[1]);
                if (objRef == null)
                {
                    RhinoApp.WriteLine($"{token} does not match the filter ({GeometryFilter}).");
                    return GetResult.NoResult;
                }
                if (!refs.Any(r => r.Object() == objRef.Object() && r.GeometryComponentIndex.Equals(objRef.GeometryComponentIndex)))
                    refs.Add(objRef);
            }
            if (refs.Count < minimum || (maximum > 0 && refs.Count > maximum))
            {
                RhinoApp.WriteLine(maximum > 0 ? $"Pick {minimum} to {maximum}." : $"Pick at least {minimum}.");
                return GetResult.NoResult;
            }
            picked.AddRange(refs);
            return GetResult.Object;
        }

        ObjRef WholeObject(RhinoObject obj)
        {
            var kind = obj.ObjectType;
            var filter = GeometryFilter;
            var accepted = filter == ObjectType.None || (kind & filter) != 0
                || (kind == ObjectType.Extrusion && (filter & (ObjectType.Surface | ObjectType.Brep)) != 0)
                || (kind == ObjectType.Brep && (filter & ObjectType.Surface) != 0 && ((Brep)obj.Geometry).Faces.Count == 1);
            return accepted ? new ObjRef(obj, ComponentIndex.Unset) : null;
        }

        ObjRef Part(RhinoDoc doc, RhinoObject obj, string part)
        {
            var filter = GeometryFilter;
            bool Any(ObjectType t) => filter == ObjectType.None || (filter & t) != 0;
            if (part.StartsWith("face", StringComparison.OrdinalIgnoreCase) && int.TryParse(part.Substring(4), out var face))
            {
                if (obj.Geometry is Mesh mesh && face >= 0 && face < mesh.Faces.Count && Any(ObjectType.MeshFace))
                    return new ObjRef(obj, new ComponentIndex(ComponentIndexType.MeshFace, face));
                if (obj.Geometry is Brep brep && face >= 0 && face < brep.Faces.Count && Any(ObjectType.Surface))
                    return new ObjRef(obj, new ComponentIndex(ComponentIndexType.BrepFace, face));
            }
            if (part.StartsWith("cv", StringComparison.OrdinalIgnoreCase) && int.TryParse(part.Substring(2), out var cv) && Any(ObjectType.Grip))
            {
                var grips = doc.Objects.Grips(obj);
                if (cv >= 0 && cv < grips.Count)
                    return new ObjRef(grips[cv], ComponentIndex.Unset);
            }
            return null;
        }
    }
}
