/*
 * Owner-draws a toolbar strip with a flat theme fill and a one-pixel gradient line along the top
 * and bottom edges. Double buffering and ResizeRedraw keep both lines spanning the full width
 * after resizes.
 */
using System.Drawing;
using System.Windows.Forms;
using ValmeLia.Core;
namespace ValmeLia.UI
{
    public class ToolbarPanel : Panel
    {
        public ToolbarPanel()
        {
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(ThemeColors.CBar);
            ThemeColors.DrawGradientLine(g, new Rectangle(0, 0, Width, 1));
            ThemeColors.DrawGradientLine(g, new Rectangle(0, Height - 1, Width, 1));
        }
    }
}
