namespace PriviRo
{
    /// <summary>
    /// The plug-in object the host creates when it loads PriviRo; the host then creates every
    /// command class of this assembly.
    /// </summary>
    public partial class PriviRoPlugIn : Rhino.PlugIns.PlugIn
    {
        public PriviRoPlugIn()
        {
            Instance = this;
            Analysis.DocumentWatcher.Instance.Attach();
        }

        ///<summary>The only instance of the plug-in.</summary>
        public static PriviRoPlugIn Instance { get; private set; }

        ///<summary>The SketchUp live sync link, started when the plug-in loads.</summary>
        internal SketchUpLiveSync.RuntimeContext LiveSync { get; private set; }

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            LiveSync = new SketchUpLiveSync.RuntimeContext(GetType().Assembly.GetName().Version.ToString());
            LiveSync.Start();
            return Rhino.PlugIns.LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            LiveSync?.Dispose();
        }
    }
}
