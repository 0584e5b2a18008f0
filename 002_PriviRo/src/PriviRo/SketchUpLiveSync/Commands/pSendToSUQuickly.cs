/*
 * A Rhino command that evaluates a UI availability gate against a fixed idle, open-panel state
 * holding the single "quick-sketchup" capability control. It then prints a localized message to
 * the command line. Both paths return Result.Cancel.
 */
using PriviRo.SharedUI;
using Rhino;
using Rhino.Commands;

namespace PriviRo.SketchUpLiveSync.Commands
{
    public class pSendToSUQuickly : Command
    {
        public pSendToSUQuickly()
        {
            // The most recently constructed instance is exposed through the static Instance
            // property.
            Instance = this;
        }

        public static pSendToSUQuickly Instance { get; private set; }
        public override string EnglishName
        {
            get { return "pSendToSUQuickly"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            UiAvailabilityGate gate=new UiAvailabilityGate();
            NativePanelSettings settings=NativePanelSettings.Load();
            // A blank saved preference is treated as "auto".
            string languagePreference=string.IsNullOrWhiteSpace(settings.LanguagePreference)?"auto":settings.LanguagePreference;
            UiAvailabilityState state=gate.Evaluate(new UiAvailabilityInput{Lifecycle=PanelLifecycleState.Open,OperationState="idle",BlockingDialogOpen=false,ModalDialogOpen=false,GlobalProgressActive=false,RequiredVersionSatisfied=true,Controls=new[]{new UiAvailabilityRegion{Id="quick-sketchup",Region="capability"}}});
            string quickCommand="pSendToSUQuickly";
            // When the gate refuses to open, the message carries the state's default reason.
            if(!state.MayOpen){RhinoApp.WriteLine(UiCopy.UpdateAvailable(languagePreference,quickCommand,state.DefaultReason));return Result.Cancel;}
            // Otherwise the reason comes from the QuickSendSketchUp control, with
            // "permission_denied" passed as the third argument.
            string reason=HelperSurfaceUiGraph.AvailabilityReason(state,HelperSurfaceUiGraph.Controls.QuickSendSketchUp,"permission_denied");
            RhinoApp.WriteLine(UiCopy.UpdateAvailable(languagePreference,quickCommand,reason));
            return Result.Cancel;
        }
    }
}
