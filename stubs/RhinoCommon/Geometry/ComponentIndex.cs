// Stand-in for the CAD host's Rhino.Geometry.ComponentIndex (a part of an object, e.g. a face).
namespace Rhino.Geometry
{
    public enum ComponentIndexType { InvalidType = 0, BrepFace = 3, MeshFace = 13 }

    public partial struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index)
        {
            ComponentIndexType = type;
            Index = index;
        }

        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }

        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
    }
}
