using Analysis;
using Rhino;
using Rhino.Commands;

namespace PriviRo.SketchUpLiveSync.Commands
{
    /// <summary>
    /// Opens the live sync doctor dialog.
    /// </summary>
    public class pSketchUpLiveSyncDoctor : Command
    {
        public override string EnglishName
        {
            get { return "pSketchUpLiveSyncDoctor"; }
        }

        /// <summary>
        /// ShowModal returns when the dialog is closed.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            new SyncDialog().ShowModal();
            return Result.Success;
        }
    }
}
