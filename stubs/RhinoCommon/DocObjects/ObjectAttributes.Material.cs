// Part of the stand-in for the CAD host's Rhino.DocObjects.ObjectAttributes: the render material.
namespace Rhino.DocObjects
{
    public partial class ObjectAttributes
    {
        /// <summary>Index in the document's material table; -1 for none.</summary>
        public int MaterialIndex { get; set; } = -1;

        public ObjectMaterialSource MaterialSource { get; set; }
    }
}
