/*
 * Builds settings cards and tile columns by stacking items downward from a running Y cursor.
 * CardPanel starts below a fixed header band. Each Row, Note, Section or Free call places text
 * rectangles or child controls at the cursor, records divider positions, advances the cursor and
 * grows the card; OnPaint later draws the surface, header, dividers and recorded text from those
 * lists. Items can only be appended, so call order is top-to-bottom order, and positions use the
 * Width in effect at each call. ColumnPanel instead keeps a tile list and lays out every tile
 * again after each add or removal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using ValmeLia.Core;

namespace ValmeLia.UI
{
    /// <summary>Fluent settings card: a rounded surface with a glyph title row and divided rows.</summary>
    public class CardPanel : Panel
    {
        private static readonly Font titleFont = ValmeLia.Core.ThemeColors.F("Segoe UI Semibold", 11.0f, FontStyle.Regular);
        private static readonly Font subtitleFont = ValmeLia.Core.ThemeColors.F("Segoe UI", 8.25f, FontStyle.Regular);
        private static readonly Font rowTitleFont = ValmeLia.Core.ThemeColors.F("Segoe UI Semibold", 9.25f, FontStyle.Regular);
        private static readonly Font descFont = ValmeLia.Core.ThemeColors.F("Segoe UI", 8.25f, FontStyle.Regular);

        private readonly string glyph;
        private readonly string title;
        private readonly string subtitle;
        private readonly Color iconColor;
        private readonly bool useThemeAccent;
        /// <summary>
        /// Y of the next free pixel row; every add method places content here and moves it down,
        /// keeping Height at the cursor plus bottom padding.
        /// </summary>
        private int currentY;
        /// <summary>
        /// Counts the items that take part in dividers; the first such item gets no divider above
        /// it.
        /// </summary>
        private int rowCount;
        private Control optionalStatus;
        /// <summary>
        /// Height reserved for the status, S(8) plus its height, which is added to or taken from
        /// currentY when the status is shown or hidden.
        /// </summary>
        private int optionalStatusExtra;
        private bool optionalStatusVisible;

        /// <summary>
        /// Paint-time record of one row's label and description; DividerY is stored, but painting
        /// uses the separate dividers list.
        /// </summary>
        private class CardRowInfo
        {
            public string Title;
            public string Desc;
            public Rectangle TitleRect;
            public Rectangle DescRect;
            public int DividerY;
        }

        private class NoteInfo
        {
            public string Text;
            public Rectangle Rect;
        }

        private readonly List<CardRowInfo> rows = new List<CardRowInfo>();
        private readonly List<NoteInfo> notes = new List<NoteInfo>();
        private readonly List<int> dividers = new List<int>();

        public CardPanel(string glyph, string title, string subtitle, Color iconColor, int widthPx)
        {
            this.glyph = glyph;
            this.title = title;
            this.subtitle = subtitle;
            this.iconColor = iconColor;
            // Colour values are compared once here. A card made with the theme accent reads Accent
            // again on every paint, while any other colour is used exactly as given.
            this.useThemeAccent = iconColor.ToArgb() == ValmeLia.Core.ThemeColors.Accent.ToArgb();
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = ValmeLia.Core.ThemeColors.CCard;
            Width = ValmeLia.Core.ThemeColors.S(widthPx);
            currentY = ValmeLia.Core.ThemeColors.S(68d); // header band: icon + title + subtitle + rule
            // An empty card is the header plus S(10), while the add methods pad with S(8).
            Height = currentY + ValmeLia.Core.ThemeColors.S(10d);
        }

        public event EventHandler ContentHeightChanged;

        /// <summary>
        /// Reported height: the cursor plus S(8) of bottom padding.
        /// </summary>
        public int ContentHeight { get { return currentY + ValmeLia.Core.ThemeColors.S(8d); } }

        private int MeasureDescHeight(string text, int width)
        {
            // Null or empty text takes no space. Width is floored at 10, height is bounded by the
            // 4000 limit of the measuring box, and S(3) is added below the wrapped text.
            if (String.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(text, descFont, new Size(Math.Max(10, width), 4000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + ValmeLia.Core.ThemeColors.S(3d);
        }

        /// <summary>Label/description on the left, one control docked to the right.</summary>
        public void Row(string text, string desc, Control right, Control below)
        {
            bool hasDesc = !String.IsNullOrEmpty(desc);
            // Text width is the card width minus S(32) of side margins, the right control's width
            // and an S(16) gap; right must not be null because its Width is read here.
            int descW = Width - ValmeLia.Core.ThemeColors.S(32d) - right.Width - ValmeLia.Core.ThemeColors.S(16d);
            int descH = hasDesc ? MeasureDescHeight(desc, descW - ValmeLia.Core.ThemeColors.S(2d)) : 0;
            // Row height is top pad S(10), title S(20), an optional description with an S(2) gap,
            // an optional below control with an S(8) gap, and bottom pad S(12), never less than
            // S(48). A row with a 30 px description and no below control is
            // S(10)+S(20)+S(2)+30+S(12), or S(48) if that is larger.
            int rowH = Math.Max(ValmeLia.Core.ThemeColors.S(48d), ValmeLia.Core.ThemeColors.S(10d) + ValmeLia.Core.ThemeColors.S(20d) + (hasDesc ? ValmeLia.Core.ThemeColors.S(2d) + descH : 0) + (below != null ? ValmeLia.Core.ThemeColors.S(8d) + below.Height : 0) + ValmeLia.Core.ThemeColors.S(12d));
            int ry = currentY;
            // A divider goes at the top edge of every item except the card's first.
            if (rowCount > 0) dividers.Add(ry);
            rowCount++;
            // A bare title is centred vertically in the row; with a description or below control
            // it sits S(10) from the top so that content can follow it.
            int titleY = (!hasDesc && below == null) ? currentY + (rowH - ValmeLia.Core.ThemeColors.S(20d)) / 2 : currentY + ValmeLia.Core.ThemeColors.S(10d);
            CardRowInfo row = new CardRowInfo();
            row.Title = text;
            row.Desc = desc;
            row.TitleRect = new Rectangle(ValmeLia.Core.ThemeColors.S(16d), titleY, descW, ValmeLia.Core.ThemeColors.S(20d));
            row.DescRect = hasDesc ? new Rectangle(ValmeLia.Core.ThemeColors.S(16d), titleY + ValmeLia.Core.ThemeColors.S(22d), descW, descH) : Rectangle.Empty;
            row.DividerY = ry;
            rows.Add(row);
            if (below != null)
            {
                below.BackColor = ValmeLia.Core.ThemeColors.CCard;
                below.Left = ValmeLia.Core.ThemeColors.S(16d);
                // The below control sits under the description with S(6) of spacing, or S(22)
                // under the title top when there is no description.
                below.Top = titleY + ValmeLia.Core.ThemeColors.S(22d) + (hasDesc ? descH + ValmeLia.Core.ThemeColors.S(6d) : 0);
                Controls.Add(below);
            }
            right.BackColor = ValmeLia.Core.ThemeColors.CCard;
            // The right control is anchored S(16) from the right edge at add time and is not moved
            // if the card resizes later.
            right.Left = Width - ValmeLia.Core.ThemeColors.S(16d) - right.Width;
            if (hasDesc || below != null)
                right.Top = titleY + (ValmeLia.Core.ThemeColors.S(20d) - right.Height) / 2; // align to the label row, below the description
            else
                right.Top = currentY + (rowH - right.Height) / 2;
            Controls.Add(right);
            currentY += rowH;
            Height = currentY + ValmeLia.Core.ThemeColors.S(8d);
        }

        public void AddOptionalStatus(Control status)
        {
            // A null status and a second status throw the same exception, so a card holds at most
            // one.
            if (status == null || optionalStatus != null) throw new InvalidOperationException("Only one optional status can be attached to a card.");
            optionalStatus = status;
            optionalStatusExtra = ValmeLia.Core.ThemeColors.S(8d) + status.Height;
            optionalStatusVisible = false;
            status.BackColor = ValmeLia.Core.ThemeColors.CCard;
            status.Left = ValmeLia.Core.ThemeColors.S(16d);
            // Placed at the cursor as it stands at attach time, raised by S(6) and hidden; it
            // takes no space until SetOptionalStatusVisible(true) is called.
            status.Top = currentY - ValmeLia.Core.ThemeColors.S(6d);
            status.Visible = false;
            Controls.Add(status);
        }

        public void SetOptionalStatusVisible(bool visible)
        {
            // Cards without a status, and calls that repeat the current state, do nothing, so the
            // extra height is never added or removed twice.
            if (optionalStatus == null || optionalStatusVisible == visible) return;
            optionalStatusVisible = visible;
            // Only the cursor and height change; items added after the status keep their positions
            // whether the status is shown or not.
            currentY += visible ? optionalStatusExtra : -optionalStatusExtra;
            optionalStatus.Visible = visible;
            Height = ContentHeight;
            // Raised after Height has been updated to the new ContentHeight.
            if (ContentHeightChanged != null) ContentHeightChanged(this, EventArgs.Empty);
            Invalidate();
        }

        /// <summary>Indented body copy right under the header rule - off-theme / credits messages.</summary>
        public void Note(string text)
        {
            // The note is measured against the width minus S(34) but drawn into the width minus
            // S(32).
            int noteW = Width - ValmeLia.Core.ThemeColors.S(34d);
            int noteH = MeasureDescHeight(text, noteW);
            NoteInfo n = new NoteInfo();
            n.Text = text;
            // The note starts S(4) above the cursor, so it sits closer to the content before it.
            n.Rect = new Rectangle(ValmeLia.Core.ThemeColors.S(16d), currentY - ValmeLia.Core.ThemeColors.S(4d), Width - ValmeLia.Core.ThemeColors.S(32d), noteH);
            notes.Add(n);
            currentY += noteH + ValmeLia.Core.ThemeColors.S(6d);
            Height = currentY + ValmeLia.Core.ThemeColors.S(8d);
        }

        /// <summary>Optional sub-heading + full-width control, used inside the About card.</summary>
        public void Section(string sectionTitle, Control control, int heightPx)
        {
            int ry = currentY;
            if (rowCount > 0) dividers.Add(ry);
            rowCount++; // participates in the divider band like Row()/Free() do
            int hh = ValmeLia.Core.ThemeColors.S(22d);
            // Without a title the control starts at the cursor, with no space reserved for a
            // heading.
            if (!String.IsNullOrEmpty(sectionTitle))
            {
                CardRowInfo hdr = new CardRowInfo();
                hdr.Title = sectionTitle;
                hdr.Desc = null;
                // The heading reuses the row record with no description, so it is painted in the
                // row title font.
                hdr.TitleRect = new Rectangle(ValmeLia.Core.ThemeColors.S(16d), currentY + ValmeLia.Core.ThemeColors.S(8d), Width - ValmeLia.Core.ThemeColors.S(32d), hh);
                hdr.DescRect = Rectangle.Empty;
                hdr.DividerY = ry;
                rows.Add(hdr);
                currentY += hh + ValmeLia.Core.ThemeColors.S(10d);
            }
            control.BackColor = ValmeLia.Core.ThemeColors.CCard;
            control.Left = ValmeLia.Core.ThemeColors.S(16d);
            control.Top = currentY;
            control.Width = Width - ValmeLia.Core.ThemeColors.S(32d);
            // heightPx is applied unscaled, unlike the S(...) values around it; the control's
            // Width is forced to the card's inner width.
            control.Height = heightPx;
            Controls.Add(control);
            currentY += heightPx + ValmeLia.Core.ThemeColors.S(8d);
            Height = currentY + ValmeLia.Core.ThemeColors.S(8d);
        }

        /// <summary>Edge-to-edge-ish control in the card body; no trailing divider or extra padding.</summary>
        public void Free(Control c, int heightPx)
        {
            if (rowCount > 0) dividers.Add(currentY);
            rowCount++;
            c.BackColor = ValmeLia.Core.ThemeColors.CCard;
            c.Left = ValmeLia.Core.ThemeColors.S(16d);
            // Placed S(10) below the cursor, and the cursor is then advanced by heightPx + S(20),
            // which leaves S(10) above and below the control.
            c.Top = currentY + ValmeLia.Core.ThemeColors.S(10d);
            c.Width = Width - ValmeLia.Core.ThemeColors.S(32d);
            c.Height = heightPx;
            Controls.Add(c);
            currentY += heightPx + ValmeLia.Core.ThemeColors.S(20d);
            Height = currentY + ValmeLia.Core.ThemeColors.S(8d);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The gradient path needs a parent and at least four body colours. Otherwise the
            // background is cleared to the first body colour or, if there is none, to BackColor.
            if (Parent != null && ValmeLia.Core.ThemeColors.CBody != null && ValmeLia.Core.ThemeColors.CBody.Length >= 4)
            {
                // neutral paint-through: body gradient aligned to the parent, card surface on top
                Rectangle pr = new Rectangle(-Left, -Top, Parent.ClientSize.Width, Parent.ClientSize.Height);
                // The rectangle is the parent's client area offset by this card's position, so the
                // gradient lines up with one spanning the whole parent.
                ValmeLia.Core.ThemeColors.FillSoftGradient(g, pr, ValmeLia.Core.ThemeColors.CBody, 35f);
            }
            else
                g.Clear((ValmeLia.Core.ThemeColors.CBody != null && ValmeLia.Core.ThemeColors.CBody.Length > 0) ? ValmeLia.Core.ThemeColors.CBody[0] : BackColor);
            // Width - 1 and Height - 1 keep the border pen inside the client area.
            using (GraphicsPath p = ValmeLia.Core.ThemeColors.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), ValmeLia.Core.ThemeColors.S(14d)))
            {
                using (SolidBrush b = new SolidBrush(ValmeLia.Core.ThemeColors.CCard))
                    g.FillPath(b, p);
                using (Pen pen = new Pen(ValmeLia.Core.ThemeColors.CCardBorder))
                    g.DrawPath(pen, p);
            }

            // The icon circle is an S(38) square at (S(16), S(15)) inside the S(68) header band;
            // the title and subtitle start at S(66), to its right.
            Rectangle ir = new Rectangle(ValmeLia.Core.ThemeColors.S(16d), ValmeLia.Core.ThemeColors.S(15d), ValmeLia.Core.ThemeColors.S(38d), ValmeLia.Core.ThemeColors.S(38d));
            Color ic = useThemeAccent ? ValmeLia.Core.ThemeColors.Accent : iconColor;
            using (SolidBrush b = new SolidBrush(ValmeLia.Core.ThemeColors.Tint(ic, ValmeLia.Core.ThemeColors.Dark ? 38 : 30)))
                g.FillEllipse(b, ir);
            using (Pen pen = new Pen(ValmeLia.Core.ThemeColors.Tint(ic, 70)))
                g.DrawEllipse(pen, ir);
            Font glyphFont = ValmeLia.Core.ThemeColors.IconFont(11.5f);
            TextRenderer.DrawText(g, glyph, glyphFont, ir, ic, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            TextRenderer.DrawText(g, title, titleFont, new Rectangle(ValmeLia.Core.ThemeColors.S(66d), ValmeLia.Core.ThemeColors.S(14d), Width - ValmeLia.Core.ThemeColors.S(82d), ValmeLia.Core.ThemeColors.S(22d)), ValmeLia.Core.ThemeColors.CText, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (!String.IsNullOrEmpty(subtitle))
                TextRenderer.DrawText(g, subtitle, subtitleFont, new Rectangle(ValmeLia.Core.ThemeColors.S(66d), ValmeLia.Core.ThemeColors.S(37d), Width - ValmeLia.Core.ThemeColors.S(82d), ValmeLia.Core.ThemeColors.S(18d)), ValmeLia.Core.ThemeColors.CSub, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            using (Pen rule = new Pen(ValmeLia.Core.ThemeColors.Tint(ValmeLia.Core.ThemeColors.CBorder, 200)))
            {
                // The header rule is at S(67), one pixel above where the first item starts.
                g.DrawLine(rule, ValmeLia.Core.ThemeColors.S(16d), ValmeLia.Core.ThemeColors.S(67d), Width - ValmeLia.Core.ThemeColors.S(16d), ValmeLia.Core.ThemeColors.S(67d));
                foreach (int y in dividers)
                    g.DrawLine(rule, ValmeLia.Core.ThemeColors.S(16d), y, Width - ValmeLia.Core.ThemeColors.S(16d), y);
            }

            // Rows and notes are drawn at the positions recorded when they were added; NoPrefix
            // shows an ampersand literally.
            foreach (CardRowInfo row in rows)
            {
                TextRenderer.DrawText(g, row.Title, rowTitleFont, row.TitleRect, ValmeLia.Core.ThemeColors.CText, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                if (!String.IsNullOrEmpty(row.Desc))
                    TextRenderer.DrawText(g, row.Desc, descFont, row.DescRect, ValmeLia.Core.ThemeColors.CSub, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
            foreach (NoteInfo n in notes)
                TextRenderer.DrawText(g, n.Text, descFont, n.Rect, ValmeLia.Core.ThemeColors.CSub, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Compatibility name for existing callers; public presentation uses CardPanel.</summary>
    public class Card : CardPanel
    {
        /// <summary>
        /// Passes every argument unchanged to CardPanel.
        /// </summary>
        public Card(string glyph, string title, string subtitle, Color iconColor, int widthPx)
            : base(glyph, title, subtitle, iconColor, widthPx) { }
    }

    /// <summary>Fluent column - a label strip over a stack of painted tiles; owner-drawn labels and hairline rules, action-safe at any width.</summary>
    public class ColumnPanel : Panel
    {
        /// <summary>
        /// Layout record for one tile. Rect is recomputed by LayoutTiles, and Right is also the key
        /// that RemoveTile searches for.
        /// </summary>
        private class TileInfo
        {
            public string Text;
            public Rectangle Rect;
            public Control Right;   // e.g. a Switch
            public Control Extra;   // optional, laid out to the left of Right
        }

        private static readonly Font glyphFont = ValmeLia.Core.ThemeColors.IconFont(9.5f);
        private static readonly Font headingFont = ValmeLia.Core.ThemeColors.F("Segoe UI Semibold", 9.25f, FontStyle.Regular);
        private static readonly Font labelFont = ValmeLia.Core.ThemeColors.F("Segoe UI Semibold", 9.25f, FontStyle.Regular);

        private readonly string glyph;
        private readonly string heading;
        private int currentY;
        private Control headerButton;
        private readonly List<TileInfo> tiles = new List<TileInfo>();

        public ColumnPanel(string glyph, string heading, int widthPx)
        {
            this.glyph = glyph;
            this.heading = heading;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = ValmeLia.Core.ThemeColors.CCard;
            Width = ValmeLia.Core.ThemeColors.S(widthPx);
            // The header band is S(40); tiles start there, so an empty column is only the header.
            currentY = ValmeLia.Core.ThemeColors.S(40d);
            Height = currentY;
        }

        /// <summary>Right-aligned content in the header band, e.g. the colour-order Reset button.</summary>
        public void SetHeaderButton(Control button)
        {
            // The button is positioned here and again on every size change, which keeps it S(2)
            // from the right edge.
            headerButton = button;
            button.BackColor = ValmeLia.Core.ThemeColors.CCard;
            PositionHeaderButton();
            Controls.Add(button);
            Invalidate();
        }

        private void PositionHeaderButton()
        {
            if (headerButton == null) return;
            headerButton.Left = Width - headerButton.Width - ValmeLia.Core.ThemeColors.S(2d);
            headerButton.Top = ValmeLia.Core.ThemeColors.S(3d);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            PositionHeaderButton();
        }

        /// <summary>Add a full-width tile: text left-aligned, one control docked to the right.</summary>
        public void Tile(string text, Control right)
        {
            Tile(text, right, null);
        }

        public void Tile(string text, Control right, Control extra)
        {
            TileInfo t = new TileInfo();
            t.Text = text;
            t.Right = right;
            t.Extra = extra;
            tiles.Add(t);

            // Child controls take the tile colour so they blend with the tile painted behind them.
            right.BackColor = ValmeLia.Core.ThemeColors.CTile;
            Controls.Add(right);

            if (extra != null)
            {
                extra.BackColor = ValmeLia.Core.ThemeColors.CTile;
                Controls.Add(extra);
            }

            // Every add lays out all tiles again, so tiles appear in insertion order.
            LayoutTiles();
        }

        /// <summary>Remove a previously-added tile (owned control is disposed).</summary>
        public void RemoveTile(Control right)
        {
            // The tile is matched by reference on its Right control; controls that were never
            // added are ignored.
            TileInfo target = null;
            foreach (TileInfo t in tiles)
                if (t.Right == right) { target = t; break; }
            if (target == null) return;
            tiles.Remove(target);
            Controls.Remove(target.Right);
            // Both the right and extra controls are disposed here, so callers must not reuse them.
            target.Right.Dispose();
            if (target.Extra != null)
            {
                Controls.Remove(target.Extra);
                target.Extra.Dispose();
            }
            LayoutTiles();
        }

        private void LayoutTiles()
        {
            int tileH = ValmeLia.Core.ThemeColors.S(46d);
            // Tile i starts at S(40) + i*(S(46)+S(10)), so the third tile (i = 2) starts at
            // S(40)+2*S(46)+2*S(10).
            int step = tileH + ValmeLia.Core.ThemeColors.S(10d);
            for (int i = 0; i < tiles.Count; i++)
            {
                TileInfo t = tiles[i];
                int ty = ValmeLia.Core.ThemeColors.S(40d) + i * step;
                // Tiles span the full width minus one pixel so that the right edge of the border
                // path stays visible.
                t.Rect = new Rectangle(0, ty, Width - 1, tileH);
                t.Right.Left = t.Rect.Right - ValmeLia.Core.ThemeColors.S(14d) - t.Right.Width;
                t.Right.Top = t.Rect.Y + (t.Rect.Height - t.Right.Height) / 2;
                if (t.Extra != null)
                {
                    // The extra control sits S(7) left of the right control, and both are centred
                    // vertically in the tile.
                    t.Extra.Left = t.Right.Left - ValmeLia.Core.ThemeColors.S(7d) - t.Extra.Width;
                    t.Extra.Top = t.Rect.Y + (t.Rect.Height - t.Extra.Height) / 2;
                }
            }
            // Height includes the S(10) gap after the last tile.
            currentY = ValmeLia.Core.ThemeColors.S(40d) + tiles.Count * step;
            Height = currentY;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(ValmeLia.Core.ThemeColors.CCard);

            // header band
            int headerIconH = ValmeLia.Core.ThemeColors.S(24d);
            // The glyph moves down by S(2) when the heading contains "add" or "order", ignoring
            // case.
            int headerIconY = (heading.IndexOf("add", StringComparison.OrdinalIgnoreCase) >= 0 || heading.IndexOf("order", StringComparison.OrdinalIgnoreCase) >= 0) ? ValmeLia.Core.ThemeColors.S(2d) : 0;
            Rectangle gr = new Rectangle(ValmeLia.Core.ThemeColors.S(2d), ValmeLia.Core.ThemeColors.S(5d) + headerIconY, ValmeLia.Core.ThemeColors.S(16d), headerIconH);
            // Heading width stops S(28) short of the header button's left edge, or fills to S(24)
            // from the right when there is no button. It is floored at 1, so a wide button cannot
            // give a negative width.
            int doubleW = headerButton == null ? (Width - ValmeLia.Core.ThemeColors.S(24d)) : Math.Max(1, headerButton.Left - ValmeLia.Core.ThemeColors.S(28d));
            Rectangle hr = new Rectangle(ValmeLia.Core.ThemeColors.S(22d), ValmeLia.Core.ThemeColors.S(5d), doubleW, headerIconH);
            TextRenderer.DrawText(g, glyph, glyphFont, gr, ValmeLia.Core.ThemeColors.CSub, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, heading, headingFont, hr, ValmeLia.Core.ThemeColors.CText, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // tiles
            foreach (TileInfo t in tiles)
            {
                using (GraphicsPath p = ValmeLia.Core.ThemeColors.RoundRect(t.Rect, ValmeLia.Core.ThemeColors.S(10d)))
                {
                    using (SolidBrush b = new SolidBrush(ValmeLia.Core.ThemeColors.CTile))
                        g.FillPath(b, p);
                    using (Pen pen = new Pen(ValmeLia.Core.ThemeColors.CTileBorder))
                        g.DrawPath(pen, p);
                }
                // The label is clipped before the leftmost control in the tile and gets an
                // ellipsis when it is too long.
                int textRight = (t.Extra != null) ? t.Extra.Left : t.Right.Left;
                Rectangle tx = new Rectangle(t.Rect.X + ValmeLia.Core.ThemeColors.S(14d), t.Rect.Y + (t.Rect.Height - ValmeLia.Core.ThemeColors.S(20d)) / 2, Math.Max(1, textRight - t.Rect.X - ValmeLia.Core.ThemeColors.S(24d)), ValmeLia.Core.ThemeColors.S(20d));
                TextRenderer.DrawText(g, t.Text, labelFont, tx, ValmeLia.Core.ThemeColors.CText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
