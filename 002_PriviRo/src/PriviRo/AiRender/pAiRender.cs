using System.Runtime.CompilerServices;
using PriviRo.AiRender.UI.ViewModels;
using PriviRo.AiRender.UI.Views;
using Rhino;
using Rhino.Commands;

namespace PriviRo
{
    /// <summary>
    /// Opens the AI render window
    /// </summary>
    public class pAiRender : Command
    {
        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "pAiRender";

        /// <summary>
        /// The window is modeless, so the command returns while it stays open.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine($"Started command: {nameof(pAiRender)}");
            var services = new AiRenderServices(AiRenderServices.DefaultRootFolder);
            ShowWindow(services);
            return Result.Success;
        }

        /// <summary>
        /// The window types are named only here, so creating the services needs no WPF.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowWindow(AiRenderServices services)
        {
            var viewModel = new AiRenderWindowViewModel(
                services.CaptureService,
                services.ImageCoordinator,
                services.SettingsStore,
                services.ImageModelCatalog,
                () => new ApiSettingsWindow(new ApiSettingsViewModel(services.SettingsStore, services.CredentialStore, services.ConnectionTester)).ShowDialog(),
                services.VideoCoordinator,
                services.VideoModelCatalog);
            new AiRenderWindow(viewModel).Show();
        }
    }
}
