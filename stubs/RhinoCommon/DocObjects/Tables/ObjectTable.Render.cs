// Part of the stand-in for the CAD host's object table: changing an object's attributes (e.g. its
// material) and its texture mappings.
using Rhino.Render;

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        /// <summary>Gives the object a copy of the attributes, keeping its id.</summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || !objects.Contains(obj)) return false;
            var attributes = newAttributes.Duplicate();
            attributes.ObjectId = obj.Id;
            obj.Attributes = attributes;
            return true;
        }

        /// <summary>Sets a copy of the mapping on the channel.</summary>
        public bool ModifyTextureMapping(RhinoObject obj, int channel, TextureMapping mapping)
        {
            if (obj == null || mapping == null || !objects.Contains(obj)) return false;
            obj.textureMappings[channel] = mapping.Duplicate();
            return true;
        }
    }
}
