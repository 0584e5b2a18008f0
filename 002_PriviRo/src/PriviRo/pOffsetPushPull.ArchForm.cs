/*
 * Defines the single parameter dialog of pOffsetPushPull. It is built once, filled from the s_*
 * fields each time it is shown, and writes the values back only when the user confirms. Cancelling
 * leaves the fields as they were.
 */
using System;
using System.Windows.Forms;

namespace PriviRo
{
    public partial class pOffsetPushPull
    {
        /// <summary>
        /// 推拉参数面板：高度、偏移、朝上/朝下、布尔并集与方向。打开时显示记忆值，确定后写回 s_* 字段。
        /// </summary>
        protected sealed class ArchForm : Form
        {
            /// <summary>
            /// Instance creates the form on first use and then reuses it. A form shown with
            /// ShowDialog is hidden, not disposed, when it closes, so it can be shown again.
            /// </summary>
            private static ArchForm s_instance;

            private readonly NumericUpDown heightBox = new NumericUpDown { DecimalPlaces = 3, Minimum = 0.001m, Maximum = 1000000m };
            private readonly NumericUpDown offsetBox = new NumericUpDown { DecimalPlaces = 3, Minimum = -1000000m, Maximum = 1000000m };
            private readonly RadioButton topButton = new RadioButton { Text = "Top" };
            private readonly RadioButton bottomButton = new RadioButton { Text = "Bottom" };
            private readonly CheckBox unionBox = new CheckBox { Text = "Boolean Union" };
            private readonly CheckBox directionBox = new CheckBox { Text = "Out" };

            private ArchForm()
            {
                Text = "pOffsetPushPull";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new System.Drawing.Size(260, 190);

                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                // These let Enter and Esc close the dialog with OK or Cancel.
                AcceptButton = ok;
                CancelButton = cancel;

                var rows = new Control[][]
                {
                    new Control[] { new Label { Text = "Height" }, heightBox },
                    new Control[] { new Label { Text = "Offset" }, offsetBox },
                    new Control[] { topButton, bottomButton },
                    new Control[] { unionBox, directionBox },
                    new Control[] { ok, cancel },
                };
                for (var row = 0; row < rows.Length; row++)
                {
                    for (var column = 0; column < 2; column++)
                    {
                        // Each row must hold exactly two controls, laid out on a grid of 124-pixel
                        // columns and 34-pixel rows starting at 12. In the OK/Cancel row (row 4),
                        // Cancel sits at x = 136, y = 148 and ends at y = 172, inside the
                        // 190-pixel client height.
                        rows[row][column].SetBounds(12 + column * 124, 12 + row * 34, 112, 24);
                        Controls.Add(rows[row][column]);
                    }
                }
            }

            public static ArchForm Instance => s_instance ?? (s_instance = new ArchForm());

            /// <summary>
            /// 用户按了确定。
            /// </summary>
            public bool Ok { get; private set; }

            /// <summary>
            /// 显示面板，直到确定或取消。
            /// </summary>
            public void ShowSemiModal()
            {
                // NumericUpDown.Value throws outside Minimum and Maximum, so stored values are
                // first clamped to each box's range; a stored height of 0 shows as 0.001.
                heightBox.Value = (decimal)Math.Min(Math.Max(s_height, 0.001), 1000000.0);
                offsetBox.Value = (decimal)Math.Min(Math.Max(s_offset, -1000000.0), 1000000.0);
                topButton.Checked = s_isTop;
                // Both buttons are set so the dialog reflects s_isTop whichever button was checked
                // last time.
                bottomButton.Checked = !s_isTop;
                unionBox.Checked = s_union;
                directionBox.Checked = s_direction;

                Ok = ShowDialog() == DialogResult.OK;
                // Cancel returns here, so only a confirmed dialog changes the stored s_* values.
                if (!Ok)
                    return;

                s_height = (double)heightBox.Value;
                s_offset = (double)offsetBox.Value;
                s_isTop = topButton.Checked;
                s_union = unionBox.Checked;
                s_direction = directionBox.Checked;
            }
        }
    }
}
