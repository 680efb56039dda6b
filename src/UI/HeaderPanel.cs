/*
 * Paints the top banner as a soft four-stop gradient with a rounded gradient frame near the left
 * edge, and draws the optional Logo inside that frame. All painting is owner-drawn and
 * double-buffered, and ResizeRedraw repaints the whole panel so the vertically centered tile
 * follows the panel height.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ValmeLia.Core;

namespace ValmeLia.UI
{
    public class HeaderPanel : Panel
    {
        public Image Logo { get; set; }
        public HeaderPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            ThemeColors.FillSoftGradient(g, new Rectangle(0, 0, Width, Height), ThemeColors.CHead, 8f);
            int tile = ThemeColors.S(54);
            // The tile is 54 scaled pixels square, 24 in from the left and centered vertically. At
            // scale 1 in an 80-pixel header, Y = (80 − 54) / 2 = 13.
            Rectangle box = new Rectangle(ThemeColors.S(24), (Height - tile) / 2, tile, tile);
            // The frame is drawn 3 pixels outside the tile, so the logo fills the inside without
            // touching the border.
            Rectangle halo = Rectangle.Inflate(box, ThemeColors.S(3), ThemeColors.S(3));
            using (GraphicsPath path = ThemeColors.RoundRect(halo, ThemeColors.S(16)))
            using (LinearGradientBrush border = new LinearGradientBrush(halo, ThemeColors.CPink, ThemeColors.CBlue, 45))
            using (Pen pen = new Pen(border, ThemeColors.S(2)))
                g.DrawPath(pen, path);
            // The logo is stretched to the tile and drawn after the frame. When Logo is null, only
            // the frame shows.
            if (Logo != null)
                g.DrawImage(Logo, box);
        }
    }
}
