namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// 同步方向
    /// </summary>
    public static class SyncDirection
    {
        /// <summary>
        /// Values are compared as strings, ignoring case; an unset field is null.
        /// </summary>
        public const string RhinoToSketchUp = "RhinoToSketchUp";
        public const string SketchUpToRhino = "SketchUpToRhino";
        public const string RhinoToAutoCAD = "RhinoToAutoCAD";
        public const string AutoCADToRhino = "AutoCADToRhino";
        /// <summary>
        /// A SketchUp view or viewport update: it carries a camera, not a file.
        /// </summary>
        public const string FromSketchUpView = "FromSketchUpView";
    }
}
