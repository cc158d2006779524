// Stand-in for the outside library Alsarex.Shared (not available): only the members this program calls.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alsarex.Shared.UI
{
    public static class UIStyle
    {
        private static float s_dpi;

        /// <summary>A size in pixels at 96 DPI, scaled to the screen's DPI.</summary>
        public static int S(int n)
        {
            if (s_dpi == 0)
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    s_dpi = g.DpiX;
                }
            }
            return (int)Math.Round(n * s_dpi / 96f);
        }

        /// <summary>Gives the form the system's dialog font (its controls inherit it) and the main buttons a bold one.</summary>
        public static void ApplyToForm(Form form, Button[] mainButtons)
        {
            form.Font = SystemFonts.MessageBoxFont;
            foreach (Button button in mainButtons ?? new Button[0])
            {
                button.Font = new Font(form.Font, FontStyle.Bold);
            }
        }

        /// <summary>A grid in the system's dialog font, with a single-line border and plain headers.</summary>
        public static void StyleGrid(DataGridView grid)
        {
            grid.Font = SystemFonts.MessageBoxFont;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = SystemColors.Control;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = SystemColors.ControlText;
        }
    }
}
