// Stand-in for the CAD host's RhinoViewport.ChangeToParallelProjection.
namespace Rhino.Display
{
    public partial class RhinoViewport
    {
        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            IsParallelProjection = true;
            return true;
        }
    }
}
