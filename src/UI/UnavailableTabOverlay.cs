/*
 * Covers a tab page with a dimmed picture of that page and a centered message panel naming the
 * Windows version that is actually running. ShowFor copies the page bounds, builds the texts,
 * captures the page image and raises the overlay above it. CapturePage can be called again to
 * refresh the picture, and HideOverlay hides the overlay and frees the bitmap. The snapshot bitmap
 * belongs to this control and is released when replaced, on hide, and on dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ValmeLia.Core;

namespace ValmeLia.UI
{
    internal sealed class UnavailableTabOverlay : Control
    {
        /// <summary>
        /// Holds the picture of the covered page. It is null when no capture succeeded or the page
        /// had no size, and OnPaint then paints the body gradient instead.
        /// </summary>
        Bitmap snapshot;
        string title;
        string explanation;

        public UnavailableTabOverlay()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The text is painted rather than held in child controls, so the accessible role and
            // name are what lets assistive tools read the message.
            AccessibleRole = AccessibleRole.StaticText;
            TabStop = false;
            Visible = false;
        }

        public void ShowFor(Control page, string selectedWindows, string currentWindows)
        {
            // Bounds are relative to the parent, so the overlay must sit in the same parent as the
            // page for the two to line up.
            Bounds = page.Bounds;
            title = selectedWindows + " settings are unavailable";
            explanation = "This PC is running " + currentWindows +
                ". Select the " + currentWindows + " tab to change its Explorer settings.";
            AccessibleName = title + ". " + explanation;
            CapturePage(page);
            Visible = true;
            BringToFront();
            Invalidate();
        }

        public void CapturePage(Control page)
        {
            Bitmap next = null;
            try
            {
                // A page with zero width or height produces no bitmap, so the snapshot becomes
                // null.
                if (page.Width > 0 && page.Height > 0)
                {
                    next = new Bitmap(page.Width, page.Height);
                    page.DrawToBitmap(next, new Rectangle(0, 0, next.Width, next.Height));
                }
            }
            catch
            {
                // On a failed capture the partial bitmap is freed and the old snapshot is still
                // replaced by null, so an outdated picture is never shown.
                if (next != null)
                    next.Dispose();
                next = null;
            }
            // The previous bitmap is disposed only after the new result is ready, and it is
            // disposed whether or not the new capture succeeded.
            if (snapshot != null)
                snapshot.Dispose();
            snapshot = next;
            Invalidate();
        }

        public void HideOverlay()
        {
            Visible = false;
            if (snapshot != null)
            {
                snapshot.Dispose(); snapshot = null;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (snapshot != null)
                g.DrawImageUnscaled(snapshot, 0, 0);
            else
                ThemeColors.FillSoftGradient(g, ClientRectangle, ThemeColors.CBody, 35f);
            // An alpha of 165 out of 255 covers the page with black at about 65 percent opacity,
            // whichever background was drawn.
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(165, 0, 0, 0)))
                g.FillRectangle(shade, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The panel width is the overlay width minus 48, clamped to the scaled range 180 to
            // 520. At scale 1, a 400-wide overlay gives 352, a 900-wide one gives 520, and a
            // 150-wide one still gives 180, wider than the overlay itself.
            int w = Math.Min(ThemeColors.S(520), Math.Max(ThemeColors.S(180), Width - ThemeColors.S(48)));
            int h = ThemeColors.S(142);
            Rectangle panel = new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
            using (GraphicsPath path = ThemeColors.RoundRect(panel, ThemeColors.S(14)))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(245, 28, 29, 38)))
            using (Pen border = new Pen(Color.FromArgb(110, 230, 230, 245)))
            {
                g.FillPath(fill, path); g.DrawPath(border, path);
            }
            // The title stays on one line and is cut with an ellipsis. The explanation wraps
            // inside a 58-pixel-high box below it and can be clipped if it is longer.
            Rectangle titleRect = new Rectangle(panel.X + ThemeColors.S(20), panel.Y + ThemeColors.S(23), panel.Width - ThemeColors.S(40), ThemeColors.S(28));
            Rectangle textRect = new Rectangle(panel.X + ThemeColors.S(28), panel.Y + ThemeColors.S(59), panel.Width - ThemeColors.S(56), ThemeColors.S(58));
            TextRenderer.DrawText(g, title, ThemeColors.F("Segoe UI Semibold", 12f), titleRect,
                Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, explanation, ThemeColors.F("Segoe UI", 9.5f), textRect,
                Color.FromArgb(225, 226, 233), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak |
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            // The snapshot is freed only on an explicit dispose, then the base control releases
            // its own resources.
            if (disposing && snapshot != null)
            {
                snapshot.Dispose(); snapshot = null;
            }
            base.Dispose(disposing);
        }
    }
}
