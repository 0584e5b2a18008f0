// Stand-in for the CAD host's Rhino.Geometry.MeshType: which meshes of an object are asked for.
namespace Rhino.Geometry
{
    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }
}
