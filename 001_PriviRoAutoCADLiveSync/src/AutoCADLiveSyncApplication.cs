using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(PriviRo.AutoCADLiveSync.AutoCADLiveSyncApplication))]

namespace PriviRo.AutoCADLiveSync
{
    /// <summary>
    /// Entry point AutoCAD calls on load and unload. Initialize only schedules the live sync start
    /// on the first idle event; Terminate tears it down.
    /// </summary>
    public sealed class AutoCADLiveSyncApplication : IExtensionApplication
    {
        internal static RuntimeContext Runtime { get; private set; }

        public void Initialize()
        {
            Runtime = new RuntimeContext();
            Runtime.Start();
        }

        public void Terminate()
        {
            if (Runtime != null) Runtime.Dispose();
            Runtime = null;
        }
    }
}
