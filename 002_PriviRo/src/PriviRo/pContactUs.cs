using Rhino;
using Rhino.Commands;


namespace PriviRo
{
    /// <summary>
    /// Opens the contact us window
    /// </summary>
    public class pContactUs : Command
    {
        /// <summary>
        /// Public constructor
        /// </summary>
        public pContactUs()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static pContactUs Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "pContactUs";

        /// <summary>
        /// ShowDialog is modal, so the command does not return until the window is closed.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only logs the command name; the dialog itself takes no input from the document.
            RhinoApp.WriteLine($"Started command: {nameof(pContactUs)}");
            var dialog = new PContactUsDialog();
            dialog.ShowDialog();

            return Result.Success;
        }
    }
}
