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
        }

        ///<summary>The only instance of the plug-in.</summary>
        public static PriviRoPlugIn Instance { get; private set; }
    }
}
