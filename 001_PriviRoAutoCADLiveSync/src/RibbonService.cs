using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace PriviRo.AutoCADLiveSync
{
    /// <summary>
    /// Adds a PriviRo tab with a "发送到 Rhino" button that runs pSendToRhino in the active
    /// document, and removes it again on Dispose. Without a ribbon, as in a console session, it
    /// adds nothing.
    /// </summary>
    internal sealed class RibbonService : IDisposable
    {
        private RibbonTab _tab;

        public void Start()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null || _tab != null) return;
            var source = new RibbonPanelSource { Title = "LiveSync" };
            source.Items.Add(new RibbonButton { Text = "发送到 Rhino", CommandParameter = "pSendToRhino ", CommandHandler = new SendCommandHandler() });
            _tab = new RibbonTab { Id = "PriviRo.AutoCADLiveSync", Title = "PriviRo" };
            _tab.Panels.Add(new RibbonPanel { Source = source });
            ribbon.Tabs.Add(_tab);
        }

        public void Dispose()
        {
            if (_tab != null && ComponentManager.Ribbon != null) ComponentManager.Ribbon.Tabs.Remove(_tab);
            _tab = null;
        }

        /// <summary>
        /// The button's command text goes to the active document's command line, as if typed.
        /// </summary>
        private sealed class SendCommandHandler : ICommand
        {
            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter) { return true; }

            public void Execute(object parameter)
            {
                var button = parameter as RibbonButton;
                Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (button != null && document != null) document.SendStringToExecute((string)button.CommandParameter, true, false, true);
            }
        }
    }
}
