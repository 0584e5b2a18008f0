// Stand-in for the CAD host's Rhino.Geometry.MeshType: which meshes of an object are asked for.
namespace Rhino.Geometry
{
    public enum MeshType { Render = 1 }
}
