// Stand-in for the CAD host's Rhino.DocObjects enums: object kinds (pick filters) and attribute
// settings.
using System;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Grip = 0x100000,
        MeshFace = 0x4000000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF,
    }

    public enum ObjectDecoration { None = 0, StartArrowhead = 8, EndArrowhead = 16, BothArrowhead = 24 }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
}
