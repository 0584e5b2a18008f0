// Stand-in for the CAD host's Rhino.DocObjects enums: object kinds (pick filters) and attribute
// settings.
using System;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Grip = 0x100000,
        MeshFace = 0x4000000,
        Extrusion = 0x40000000,
    }

    public enum ObjectDecoration { None = 0 }

    public enum ObjectColorSource { ColorFromObject = 1 }
}
