// Stand-in for the CAD host's Rhino.DocObjects.Material and ObjectMaterialSource.
using System;
using System.Drawing;

namespace Rhino.DocObjects
{
    /// <summary>
    /// This stub has only this member, while in RhinoCommon the value 0 is MaterialFromLayer.
    /// </summary>
    public enum ObjectMaterialSource { MaterialFromObject = 1 }

    public partial class Material
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.White;
    }
}
