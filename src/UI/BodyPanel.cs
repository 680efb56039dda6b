/*
 * Provides the scrollable content area, whose background is the theme's four-color body gradient
 * rather than a flat BackColor.
 */
using System.Drawing;
using System.Windows.Forms;
using ValmeLia.Core;

namespace ValmeLia.UI
{
    public class BodyPanel : Panel
    {
        public BodyPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            // The extra scaled bottom margin leaves room below the last child when scrolled to the
            // end.
            AutoScrollMargin = new Size(0, ThemeColors.S(16));
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Rectangle r = ClientRectangle;
            // Tiny client areas, such as a collapsed or minimized panel, are skipped so no
            // gradient brush is built over a degenerate rectangle.
            if (r.Width < 2 || r.Height < 2)
                return;
            ThemeColors.FillSoftGradient(e.Graphics, r, ThemeColors.CBody, 35f);
        }
    }
}
