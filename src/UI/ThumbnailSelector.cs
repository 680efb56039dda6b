/*
 * A row of clickable preview cards, each holding a title, a subtitle and an image loaded once when
 * the option is added. GetItemRect is the only source of layout: HitTest uses it to map the mouse
 * to a card and OnPaint uses it to draw each card. Changing the geometry there therefore moves the
 * drawing and the hit areas together. Mouse and keyboard input only update the hover and selected
 * indexes and invalidate, and SelectedChanged fires only when the selection really moves. While
 * the list is empty, only the background is drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ValmeLia.Core;

namespace ValmeLia.UI
{
    public class ThumbnailOption
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string ImageName { get; set; }
        public Image Image { get; set; }

        public ThumbnailOption(string title, string subtitle, string imageName)
        {
            Title = title;
            Subtitle = subtitle;
            ImageName = imageName;
            // Paint checks for a null Image and then draws the card without a preview.
            Image = ThemeColors.LoadImage(imageName);
        }
    }

    public class ThumbnailSelector : Control
    {
        public event EventHandler SelectedChanged;

        private readonly List<ThumbnailOption> items = new List<ThumbnailOption>();
        /// <summary>
        /// Starts at 0, so the first card counts as selected as soon as items exist, without a
        /// SelectedChanged event.
        /// </summary>
        private int selectedIndex;
        /// <summary>
        /// -1 means the pointer is over no card.
        /// </summary>
        private int hoverIndex = -1;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                // Clamps into the valid range: with three items, 7 becomes 2 and -4 becomes 0;
                // with no items Math.Min gives -1 and Math.Max lifts it back to 0.
                int next = Math.Max(0, Math.Min(items.Count - 1, value));
                if (selectedIndex != next)
                {
                    selectedIndex = next;
                    Invalidate();
                    if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
                }
            }
        }

        public int Count { get { return items.Count; } }

        public ThumbnailSelector()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = ThemeColors.CCard;
            TabStop = true;
            Cursor = Cursors.Hand;
        }

        public void AddItem(string title, string subtitle, string imageName)
        {
            items.Add(new ThumbnailOption(title, subtitle, imageName));
            Invalidate();
        }

        public Rectangle GetItemRect(int index)
        {
            if (index < 0 || index >= items.Count) return Rectangle.Empty;
            int gap = ThemeColors.S(10);
            // The row is always split into three columns with two gaps, whatever the item count.
            int width = (Width - gap * 2) / 3;
            int x = index * (width + gap);
            // With exactly three items the last card takes all the remaining width and absorbs the
            // division remainder: if Width is 321 and the gap comes out as 10, columns are 100
            // wide, and the third starts at 220 and gets 101.
            int w = items.Count == 3 && index == 2 ? Width - x : width;
            // One pixel is left free above and below, and Math.Max keeps each size at least 1 on a
            // tiny control.
            return new Rectangle(x, 1, Math.Max(1, w), Math.Max(1, Height - 2));
        }

        private int HitTest(Point pt)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Returns the first card containing the point, or -1 for gaps and empty space.
                if (GetItemRect(i).Contains(pt)) return i;
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int next = HitTest(e.Location);
            // Repaints only when the hovered card actually changes, not on every mouse move.
            if (next != hoverIndex) { hoverIndex = next; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverIndex != -1)
            {
                hoverIndex = -1;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Any button takes keyboard focus, but only the left button selects, and a click in a
            // gap changes nothing.
            Focus();
            if (e.Button == MouseButtons.Left)
            {
                int hit = HitTest(e.Location);
                if (hit >= 0 && hit < items.Count) SelectedIndex = hit;
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Marking these keys as input stops the form from using them to move focus, so they
            // reach OnKeyDown.
            if (keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Home || keyData == Keys.End) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (items.Count == 0) return;
            switch (e.KeyCode)
            {
                case Keys.Left:
                case Keys.Up:
                    // Stepping stops at the ends instead of wrapping; the setter raises no event
                    // when the index stays the same.
                    SelectedIndex = Math.Max(0, selectedIndex - 1);
                    e.Handled = true;
                    break;
                case Keys.Right:
                case Keys.Down:
                    SelectedIndex = Math.Min(items.Count - 1, selectedIndex + 1);
                    e.Handled = true;
                    break;
                case Keys.Home:
                    SelectedIndex = 0;
                    e.Handled = true;
                    break;
                case Keys.End:
                    SelectedIndex = items.Count - 1;
                    e.Handled = true;
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Clears to the card color, and with no items stops there.
            g.Clear(ThemeColors.CCard);
            if (items.Count == 0) return;

            Font titleFont = ThemeColors.F("Segoe UI Semibold", 9.25f, FontStyle.Regular);
            Font subFont = ThemeColors.F("Segoe UI", 8.25f, FontStyle.Regular);
            Font pillFont = ThemeColors.F("Segoe UI Semibold", 7.5f, FontStyle.Regular);
            int radius = ThemeColors.S(14);

            for (int i = 0; i < items.Count; i++)
            {
                Rectangle card = GetItemRect(i);
                bool selected = i == selectedIndex;
                // A hovered card that is also selected is drawn only as selected.
                bool hovered = i == hoverIndex && !selected;
                // The divider sits a set distance above the card bottom: the preview fills the
                // area above it, and the title and subtitle go below it.
                int divider = card.Bottom - ThemeColors.S(48);
                // The image area is inset from the card's sides and top and ends a little above
                // the divider.
                Rectangle imageArea = new Rectangle(card.X + ThemeColors.S(8), card.Y + ThemeColors.S(8), card.Width - ThemeColors.S(16), divider - card.Y - ThemeColors.S(14));

                using (GraphicsPath path = ThemeColors.RoundRect(card, radius))
                {
                    using (SolidBrush brush = new SolidBrush(ThemeColors.CTile)) g.FillPath(brush, path);
                    if (selected)
                    {
                        // The selection ring is inset one pixel with a radius one smaller, never
                        // below 2, so the 2-pixel pen follows the inside of the card edge.
                        using (GraphicsPath ring = ThemeColors.RoundRect(new Rectangle(card.X + 1, card.Y + 1, card.Width - 2, card.Height - 2), Math.Max(2, radius - 1)))
                        using (Pen pen = new Pen(ThemeColors.CPink, 2f)) g.DrawPath(pen, ring);
                    }
                    else if (hovered)
                    {
                        using (Pen pen = new Pen(ThemeColors.Tint(ThemeColors.Accent, 180), 1.25f)) g.DrawPath(pen, path);
                    }
                    else
                    {
                        using (Pen pen = new Pen(ThemeColors.CTileBorder, 1f)) g.DrawPath(pen, path);
                    }

                    using (Pen dividerPen = new Pen(selected ? ThemeColors.Tint(ThemeColors.CPink, 70) : ThemeColors.CTileBorder, 1f)) g.DrawLine(dividerPen, card.X + ThemeColors.S(8), divider, card.Right - ThemeColors.S(8), divider);

                    if (items[i].Image != null)
                    {
                        Image preview = items[i].Image;
                        // The smaller of the two scale factors fits the image inside the area and
                        // keeps its aspect ratio, enlarging small images too: a 400x300 image in a
                        // 200x100 area uses 1/3 and draws at 133x100, centered with a 33-pixel
                        // left offset.
                        float ratio = Math.Min((float)imageArea.Width / preview.Width, (float)imageArea.Height / preview.Height);
                        int drawWidth = Math.Max(1, (int)Math.Round(preview.Width * ratio));
                        int drawHeight = Math.Max(1, (int)Math.Round(preview.Height * ratio));
                        int x = imageArea.X + (imageArea.Width - drawWidth) / 2;
                        int y = imageArea.Y + (imageArea.Height - drawHeight) / 2;
                        g.DrawImage(preview, x, y, drawWidth, drawHeight);
                    }
                }

                if (selected)
                {
                    string pillText = "Active";
                    Size pillSize = TextRenderer.MeasureText(pillText, pillFont);
                    // The Active badge is sized to its measured text plus padding and pinned near
                    // the top-right corner of the selected card.
                    int pillWidth = pillSize.Width + ThemeColors.S(8);
                    int pillHeight = ThemeColors.S(16);
                    Rectangle pill = new Rectangle(card.Right - pillWidth - ThemeColors.S(6), card.Y + ThemeColors.S(6), pillWidth, pillHeight);
                    using (GraphicsPath pillPath = ThemeColors.RoundRect(pill, ThemeColors.S(8)))
                    using (SolidBrush pillBrush = new SolidBrush(ThemeColors.CPink)) g.FillPath(pillBrush, pillPath);
                    TextRenderer.DrawText(g, pillText, pillFont, pill, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }

                int titleY = divider + ThemeColors.S(5);
                Rectangle titleRect = new Rectangle(card.X + ThemeColors.S(4), titleY, card.Width - ThemeColors.S(8), ThemeColors.S(18));
                TextRenderer.DrawText(g, items[i].Title, titleFont, titleRect, ThemeColors.CText, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                int subY = titleY + ThemeColors.S(16);
                Rectangle subRect = new Rectangle(card.X + ThemeColors.S(4), subY, card.Width - ThemeColors.S(8), ThemeColors.S(16));
                // The subtitle turns pink on the selected card, matching its ring and badge.
                Color subColor = selected ? ThemeColors.CPink : ThemeColors.CSub;
                TextRenderer.DrawText(g, items[i].Subtitle, subFont, subRect, subColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
