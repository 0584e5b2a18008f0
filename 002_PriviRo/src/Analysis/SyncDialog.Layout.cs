using System.Collections.ObjectModel;
using Eto.Forms;

namespace Analysis
{
    internal sealed partial class SyncDialog
    {
        /// <summary>
        /// A wrapping label with the text for the key; a negative width leaves the width to the
        /// layout.
        /// </summary>
        private static Control CreateLabel(string key, int width)
        {
            return new Label { Text = SyncDoctor.Text(key), Wrap = WrapMode.Word, Width = width };
        }

        /// <summary>
        /// The buttons on the right of one row; the empty first cell takes the spare width.
        /// </summary>
        private static TableRow CreateButtonRow(Button first, Button second, Button third)
        {
            return new TableRow(new TableCell(null, true), first, second, third) { ScaleHeight = false };
        }
    }

    internal static class StackLayoutItems
    {
        /// <summary>
        /// Lets a stack layout's items be listed as { control, expand } pairs.
        /// </summary>
        public static void Add(this Collection<StackLayoutItem> items, Control control, bool expand)
        {
            items.Add(new StackLayoutItem(control, expand));
        }
    }
}
