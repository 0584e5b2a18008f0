using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Resources;

namespace PriviRo.AiRender.UI.Controls
{
    /// <summary>
    /// Drawing tools for painting a mask in MaskEditor; Eraser removes painted areas.
    /// </summary>
    public enum MaskDrawingTool
    {
        Rectangle,
        Lasso,
        Brush,
        Eraser
    }
}
