// Part of the stand-in for the CAD host's Rhino.RhinoDoc: its material table.
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public partial class RhinoDoc
    {
        MaterialTable materials;

        public MaterialTable Materials => materials ?? (materials = new MaterialTable());
    }
}
