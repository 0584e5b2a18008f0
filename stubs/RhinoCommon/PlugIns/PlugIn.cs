// Stand-in for the CAD host's Rhino.PlugIns.PlugIn: the class a plug-in assembly derives from
// once; the host creates it when it loads the assembly, then calls OnLoad, and OnShutdown on exit.
namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1 }

    public partial class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}
