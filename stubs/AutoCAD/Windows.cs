// Stand-in for the AutoCAD ribbon API (Autodesk.Windows): the ribbon with its tabs, panels and
// buttons. The host example creates the ribbon, lists it and presses buttons.
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
    }

    public sealed class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public sealed class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public sealed class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public sealed class RibbonPanelSource
    {
        public string Title { get; set; }
        public Collection<RibbonButton> Items { get; } = new Collection<RibbonButton>();
    }

    public sealed class RibbonButton
    {
        public string Text { get; set; }
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }
}
