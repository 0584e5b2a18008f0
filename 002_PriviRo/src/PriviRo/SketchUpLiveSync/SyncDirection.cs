namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// 同步方向
    /// </summary>
    public enum SyncDirection
    {
        /// <summary>
        /// Numbered from zero in order; an unset field means RhinoToSketchUp.
        /// </summary>
        RhinoToSketchUp,
        SketchUpToRhino,
        RhinoToAutoCAD,
        AutoCADToRhino
    }
}
