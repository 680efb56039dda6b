/*
 * Draws a row of pill-shaped tabs in a single control and reports which tab the user picks. The
 * constructor measures every label once, then fixes each tab's rectangle and the control's size.
 * Mouse moves and mouse leave update the hovered index, and a left-button release over a tab sets
 * SelectedIndex. OnPaint redraws every tab from the cached rectangles and the two indices.
 * Rectangles are computed only in the constructor, so later changes to label text or font do not
 * resize tabs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using ValmeLia.Core;

namespace ValmeLia.UI
{
    /// <summary>
    /// Segmented tab strip - Fluent pivot. All children are flat glyph+text cells
    /// drawn by one owner-drawn control (no per-tile ToggleButton subclasses):
    /// a filled pill behind the selected tab, a light hover pill behind the rest.
    /// Tiles never overlap text - width always comes from measuring the label.
    /// </summary>
    public class TabStrip : Control
    {
        private readonly string[] texts;
        private readonly string[] glyphs;
        /// <summary>
        /// One rectangle per label, computed once in the constructor and shared by hit-testing and
        /// painting.
        /// </summary>
        private readonly Rectangle[] rects;
        private int selectedIndex;
        /// <summary>
        /// -1 means no tab is under the pointer; the selected tab is never drawn as hovered.
        /// </summary>
        private int hoverIndex = -1;
        private readonly Font font = ThemeColors.F("Segoe UI Semibold", 8.75f, FontStyle.Regular);

        public event EventHandler SelectedChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                // Clamps into range: 7 on a three-tab strip becomes 2, and -3 becomes 0. Setting
                // the index it already has raises no event.
                int index = Math.Max(0, Math.Min(texts.Length - 1, value));
                if (selectedIndex == index) return;
                selectedIndex = index;
                Invalidate();
                // Raised only when the index actually changed, whether it was set in code or by a
                // click.
                if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
            }
        }

        public TabStrip(string[] texts, string[] glyphs)
        {
            // Null arrays become empty, so a strip with no tabs gets zero width; glyphs may be
            // shorter than texts.
            this.texts = texts ?? new string[0];
            this.glyphs = glyphs ?? new string[0];
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;

            rects = new Rectangle[this.texts.Length];
            int stripH = ThemeColors.S(28);
            int x = 0;
            for (int i = 0; i < this.texts.Length; i++)
            {
                // Cell width is left pad S(10), glyph slot S(18), measured label width and right
                // pad S(12), so a label measuring 60 px gives S(10)+S(18)+60+S(12). Cells are
                // separated by S(6), and the gap after the last cell is included in the control
                // width.
                int tw = TextRenderer.MeasureText(this.texts[i], font).Width;
                int cw = ThemeColors.S(10) + ThemeColors.S(18) + tw + ThemeColors.S(12);
                rects[i] = new Rectangle(x, 0, cw, stripH);
                x += cw + ThemeColors.S(6);
            }
            Size = new Size(x, stripH);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The first rectangle containing the point wins; the gaps between cells give -1, which
            // clears the hover.
            int idx = -1;
            for (int i = 0; i < rects.Length; i++)
                if (rects[i].Contains(e.Location)) { idx = i; break; }
            if (hoverIndex != idx)
            {
                hoverIndex = idx;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverIndex != -1) { hoverIndex = -1; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left-button release inside a cell selects a tab; releases in the gaps are
            // ignored.
            if (e.Button != MouseButtons.Left) return;
            for (int i = 0; i < rects.Length; i++)
                if (rects[i].Contains(e.Location)) { SelectedIndex = i; return; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            for (int i = 0; i < rects.Length; i++)
            {
                Rectangle r = rects[i];
                bool sel = (i == selectedIndex);
                bool hot = (i == hoverIndex && !sel);

                if (sel)
                {
                    // A corner radius of half the height makes both ends fully round.
                    using (GraphicsPath p = ThemeColors.RoundRect(r, r.Height / 2))
                    using (SolidBrush b = new SolidBrush(ThemeColors.Accent))
                        g.FillPath(b, p);
                }
                else if (hot)
                {
                    // The hover fill is CText tinted with a small alpha value, which is higher in
                    // dark mode.
                    int a = ThemeColors.Dark ? 18 : 10;
                    using (GraphicsPath p = ThemeColors.RoundRect(r, r.Height / 2))
                    using (SolidBrush b = new SolidBrush(ThemeColors.Tint(ThemeColors.CText, a)))
                        g.FillPath(b, p);
                }

                // White text sits on the accent pill; a hovered tab uses the main text colour and
                // idle tabs use the secondary colour.
                Color ink = sel ? Color.White : (hot ? ThemeColors.CText : ThemeColors.CSub);

                Font icon = ThemeColors.IconFont(9.0f);
                int gx = r.X + ThemeColors.S(10);
                int gy = r.Y + (r.Height - ThemeColors.S(14)) / 2;
                // Tabs beyond the end of the glyph array are drawn without a glyph.
                string glyphText = i < glyphs.Length ? glyphs[i] : null;
                TextRenderer.DrawText(g, glyphText, icon, new Point(gx, gy), ink, TextFormatFlags.NoPadding);

                // Text starts after the same S(10)+S(18) offset used in the width calculation,
                // which keeps the measured label inside its cell.
                int tx = r.X + ThemeColors.S(10) + ThemeColors.S(18);
                int ty = r.Y + (r.Height - ThemeColors.S(16)) / 2;
                TextRenderer.DrawText(g, texts[i], font, new Point(tx, ty), ink, TextFormatFlags.NoPadding);
            }
        }
    }
}
