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
        private static readonly Font titleFont = ThemeColors.F("Segoe UI Semibold", 11.0f, FontStyle.Regular);
        private static readonly Font subtitleFont = ThemeColors.F("Segoe UI", 8.25f, FontStyle.Regular);
        private static readonly Font rowTitleFont = ThemeColors.F("Segoe UI Semibold", 9.25f, FontStyle.Regular);
        private static readonly Font descFont = ThemeColors.F("Segoe UI", 8.25f, FontStyle.Regular);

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
            this.useThemeAccent = iconColor.ToArgb() == ThemeColors.Accent.ToArgb();
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = ThemeColors.CCard;
            Width = ThemeColors.S(widthPx);
            currentY = ThemeColors.S(68); // header band: icon + title + subtitle + rule
            // An empty card is the header plus S(10), while the add methods pad with S(8).
            Height = currentY + ThemeColors.S(10);
        }

        public event EventHandler ContentHeightChanged;

        /// <summary>
        /// Reported height: the cursor plus S(8) of bottom padding.
        /// </summary>
        public int ContentHeight { get { return currentY + ThemeColors.S(8); } }

        private int MeasureDescHeight(string text, int width)
        {
            // Null or empty text takes no space. Width is floored at 10, height is bounded by the
            // 4000 limit of the measuring box, and S(3) is added below the wrapped text.
            if (String.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(text, descFont, new Size(Math.Max(10, width), 4000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + ThemeColors.S(3);
        }

        /// <summary>Label/description on the left, one control docked to the right.</summary>
        public void Row(string text, string desc, Control right, Control below)
        {
            bool hasDesc = !String.IsNullOrEmpty(desc);
            // Text width is the card width minus S(32) of side margins, the right control's width
            // and an S(16) gap; right must not be null because its Width is read here.
            int descW = Width - ThemeColors.S(32) - right.Width - ThemeColors.S(16);
            int descH = hasDesc ? MeasureDescHeight(desc, descW - ThemeColors.S(2)) : 0;
            // Row height is top pad S(10), title S(20), an optional description with an S(2) gap,
            // an optional below control with an S(8) gap, and bottom pad S(12), never less than
            // S(48). A row with a 30 px description and no below control is
            // S(10)+S(20)+S(2)+30+S(12), or S(48) if that is larger.
            int rowH = Math.Max(ThemeColors.S(48), ThemeColors.S(10) + ThemeColors.S(20) + (hasDesc ? ThemeColors.S(2) + descH : 0) + (below != null ? ThemeColors.S(8) + below.Height : 0) + ThemeColors.S(12));
            int ry = currentY;
            // A divider goes at the top edge of every item except the card's first.
            if (rowCount > 0) dividers.Add(ry);
            rowCount++;
            // A bare title is centred vertically in the row; with a description or below control
            // it sits S(10) from the top so that content can follow it.
            int titleY = (!hasDesc && below == null) ? currentY + (rowH - ThemeColors.S(20)) / 2 : currentY + ThemeColors.S(10);
            CardRowInfo row = new CardRowInfo();
            row.Title = text;
            row.Desc = desc;
            row.TitleRect = new Rectangle(ThemeColors.S(16), titleY, descW, ThemeColors.S(20));
            row.DescRect = hasDesc ? new Rectangle(ThemeColors.S(16), titleY + ThemeColors.S(22), descW, descH) : Rectangle.Empty;
            row.DividerY = ry;
            rows.Add(row);
            if (below != null)
            {
                below.BackColor = ThemeColors.CCard;
                below.Left = ThemeColors.S(16);
                // The below control sits under the description with S(6) of spacing, or S(22)
                // under the title top when there is no description.
                below.Top = titleY + ThemeColors.S(22) + (hasDesc ? descH + ThemeColors.S(6) : 0);
                Controls.Add(below);
            }
            right.BackColor = ThemeColors.CCard;
            // The right control is anchored S(16) from the right edge at add time and is not moved
            // if the card resizes later.
            right.Left = Width - ThemeColors.S(16) - right.Width;
            if (hasDesc || below != null)
                right.Top = titleY + (ThemeColors.S(20) - right.Height) / 2; // align to the label row, below the description
            else
                right.Top = currentY + (rowH - right.Height) / 2;
            Controls.Add(right);
            currentY += rowH;
            Height = currentY + ThemeColors.S(8);
        }

        public void AddOptionalStatus(Control status)
        {
            // A null status and a second status throw the same exception, so a card holds at most
            // one.
            if (status == null || optionalStatus != null) throw new InvalidOperationException("Only one optional status can be attached to a card.");
            optionalStatus = status;
            optionalStatusExtra = ThemeColors.S(8) + status.Height;
            optionalStatusVisible = false;
            status.BackColor = ThemeColors.CCard;
            status.Left = ThemeColors.S(16);
            // Placed at the cursor as it stands at attach time, raised by S(6) and hidden; it
            // takes no space until SetOptionalStatusVisible(true) is called.
            status.Top = currentY - ThemeColors.S(6);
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

        /// <summary>Indented body copy under the item above, a short note on it.</summary>
        public void Note(string text)
        {
            // The note is measured against the width minus S(34) but drawn into the width minus
            // S(32).
            int noteW = Width - ThemeColors.S(34);
            int noteH = MeasureDescHeight(text, noteW);
            NoteInfo n = new NoteInfo();
            n.Text = text;
            // The note starts S(4) above the cursor, so it sits closer to the content before it.
            n.Rect = new Rectangle(ThemeColors.S(16), currentY - ThemeColors.S(4), Width - ThemeColors.S(32), noteH);
            notes.Add(n);
            currentY += noteH + ThemeColors.S(6);
            Height = currentY + ThemeColors.S(8);
        }

        /// <summary>Optional sub-heading + full-width control, used for the layout and menu pickers.</summary>
        public void Section(string sectionTitle, Control control, int heightPx)
        {
            int ry = currentY;
            if (rowCount > 0) dividers.Add(ry);
            rowCount++; // participates in the divider band like Row()/Free() do
            int hh = ThemeColors.S(22);
            // Without a title the control starts at the cursor, with no space reserved for a
            // heading.
            if (!String.IsNullOrEmpty(sectionTitle))
            {
                CardRowInfo hdr = new CardRowInfo();
                hdr.Title = sectionTitle;
                hdr.Desc = null;
                // The heading reuses the row record with no description, so it is painted in the
                // row title font.
                hdr.TitleRect = new Rectangle(ThemeColors.S(16), currentY + ThemeColors.S(8), Width - ThemeColors.S(32), hh);
                hdr.DescRect = Rectangle.Empty;
                hdr.DividerY = ry;
                rows.Add(hdr);
                currentY += hh + ThemeColors.S(10);
            }
            control.BackColor = ThemeColors.CCard;
            control.Left = ThemeColors.S(16);
            control.Top = currentY;
            control.Width = Width - ThemeColors.S(32);
            // heightPx is applied unscaled, unlike the S(...) values around it; the control's
            // Width is forced to the card's inner width.
            control.Height = heightPx;
            Controls.Add(control);
            currentY += heightPx + ThemeColors.S(8);
            Height = currentY + ThemeColors.S(8);
        }

        /// <summary>Edge-to-edge-ish control in the card body; no trailing divider or extra padding.</summary>
        public void Free(Control c, int heightPx)
        {
            if (rowCount > 0) dividers.Add(currentY);
            rowCount++;
            c.BackColor = ThemeColors.CCard;
            c.Left = ThemeColors.S(16);
            // Placed S(10) below the cursor, and the cursor is then advanced by heightPx + S(20),
            // which leaves S(10) above and below the control.
            c.Top = currentY + ThemeColors.S(10);
            c.Width = Width - ThemeColors.S(32);
            c.Height = heightPx;
            Controls.Add(c);
            currentY += heightPx + ThemeColors.S(20);
            Height = currentY + ThemeColors.S(8);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The gradient path needs a parent and at least four body colours. Otherwise the
            // background is cleared to the first body colour or, if there is none, to BackColor.
            if (Parent != null && ThemeColors.CBody != null && ThemeColors.CBody.Length >= 4)
            {
                // neutral paint-through: body gradient aligned to the parent, card surface on top
                Rectangle pr = new Rectangle(-Left, -Top, Parent.ClientSize.Width, Parent.ClientSize.Height);
                // The rectangle is the parent's client area offset by this card's position, so the
                // gradient lines up with one spanning the whole parent.
                ThemeColors.FillSoftGradient(g, pr, ThemeColors.CBody, 35f);
            }
            else
                g.Clear((ThemeColors.CBody != null && ThemeColors.CBody.Length > 0) ? ThemeColors.CBody[0] : BackColor);
            // Width - 1 and Height - 1 keep the border pen inside the client area.
            using (GraphicsPath p = ThemeColors.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), ThemeColors.S(14)))
            {
                using (SolidBrush b = new SolidBrush(ThemeColors.CCard))
                    g.FillPath(b, p);
                using (Pen pen = new Pen(ThemeColors.CCardBorder))
                    g.DrawPath(pen, p);
            }

            // The icon circle is an S(38) square at (S(16), S(15)) inside the S(68) header band;
            // the title and subtitle start at S(66), to its right.
            Rectangle ir = new Rectangle(ThemeColors.S(16), ThemeColors.S(15), ThemeColors.S(38), ThemeColors.S(38));
            Color ic = useThemeAccent ? ThemeColors.Accent : iconColor;
            using (SolidBrush b = new SolidBrush(ThemeColors.Tint(ic, ThemeColors.Dark ? 38 : 30)))
                g.FillEllipse(b, ir);
            using (Pen pen = new Pen(ThemeColors.Tint(ic, 70)))
                g.DrawEllipse(pen, ir);
            Font glyphFont = ThemeColors.IconFont(11.5f);
            TextRenderer.DrawText(g, glyph, glyphFont, ir, ic, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            TextRenderer.DrawText(g, title, titleFont, new Rectangle(ThemeColors.S(66), ThemeColors.S(14), Width - ThemeColors.S(82), ThemeColors.S(22)), ThemeColors.CText, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (!String.IsNullOrEmpty(subtitle))
                TextRenderer.DrawText(g, subtitle, subtitleFont, new Rectangle(ThemeColors.S(66), ThemeColors.S(37), Width - ThemeColors.S(82), ThemeColors.S(18)), ThemeColors.CSub, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            using (Pen rule = new Pen(ThemeColors.Tint(ThemeColors.CBorder, 200)))
            {
                // The header rule is at S(67), one pixel above where the first item starts.
                g.DrawLine(rule, ThemeColors.S(16), ThemeColors.S(67), Width - ThemeColors.S(16), ThemeColors.S(67));
                foreach (int y in dividers)
                    g.DrawLine(rule, ThemeColors.S(16), y, Width - ThemeColors.S(16), y);
            }

            // Rows and notes are drawn at the positions recorded when they were added; NoPrefix
            // shows an ampersand literally.
            foreach (CardRowInfo row in rows)
            {
                TextRenderer.DrawText(g, row.Title, rowTitleFont, row.TitleRect, ThemeColors.CText, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                if (!String.IsNullOrEmpty(row.Desc))
                    TextRenderer.DrawText(g, row.Desc, descFont, row.DescRect, ThemeColors.CSub, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
            foreach (NoteInfo n in notes)
                TextRenderer.DrawText(g, n.Text, descFont, n.Rect, ThemeColors.CSub, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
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

        private static readonly Font glyphFont = ThemeColors.IconFont(9.5f);
        private static readonly Font headingFont = ThemeColors.F("Segoe UI Semibold", 9.25f, FontStyle.Regular);
        private static readonly Font labelFont = ThemeColors.F("Segoe UI Semibold", 9.25f, FontStyle.Regular);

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
            BackColor = ThemeColors.CCard;
            Width = ThemeColors.S(widthPx);
            // The header band is S(40); tiles start there, so an empty column is only the header.
            currentY = ThemeColors.S(40);
            Height = currentY;
        }

        /// <summary>Right-aligned content in the header band, e.g. the Add more button.</summary>
        public void SetHeaderButton(Control button)
        {
            // The button is positioned here and again on every size change, which keeps it S(2)
            // from the right edge.
            headerButton = button;
            button.BackColor = ThemeColors.CCard;
            PositionHeaderButton();
            Controls.Add(button);
            Invalidate();
        }

        private void PositionHeaderButton()
        {
            if (headerButton == null) return;
            headerButton.Left = Width - headerButton.Width - ThemeColors.S(2);
            headerButton.Top = ThemeColors.S(3);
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
            right.BackColor = ThemeColors.CTile;
            Controls.Add(right);

            if (extra != null)
            {
                extra.BackColor = ThemeColors.CTile;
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
            int tileH = ThemeColors.S(46);
            // Tile i starts at S(40) + i*(S(46)+S(10)), so the third tile (i = 2) starts at
            // S(40)+2*S(46)+2*S(10).
            int step = tileH + ThemeColors.S(10);
            for (int i = 0; i < tiles.Count; i++)
            {
                TileInfo t = tiles[i];
                int ty = ThemeColors.S(40) + i * step;
                // Tiles span the full width minus one pixel so that the right edge of the border
                // path stays visible.
                t.Rect = new Rectangle(0, ty, Width - 1, tileH);
                t.Right.Left = t.Rect.Right - ThemeColors.S(14) - t.Right.Width;
                t.Right.Top = t.Rect.Y + (t.Rect.Height - t.Right.Height) / 2;
                if (t.Extra != null)
                {
                    // The extra control sits S(7) left of the right control, and both are centred
                    // vertically in the tile.
                    t.Extra.Left = t.Right.Left - ThemeColors.S(7) - t.Extra.Width;
                    t.Extra.Top = t.Rect.Y + (t.Rect.Height - t.Extra.Height) / 2;
                }
            }
            // Height includes the S(10) gap after the last tile.
            currentY = ThemeColors.S(40) + tiles.Count * step;
            Height = currentY;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(ThemeColors.CCard);

            // header band
            int headerIconH = ThemeColors.S(24);
            // The glyph moves down by S(2) when the heading contains "add" or "order", ignoring
            // case.
            int headerIconY = (heading.IndexOf("add", StringComparison.OrdinalIgnoreCase) >= 0 || heading.IndexOf("order", StringComparison.OrdinalIgnoreCase) >= 0) ? ThemeColors.S(2) : 0;
            Rectangle gr = new Rectangle(ThemeColors.S(2), ThemeColors.S(5) + headerIconY, ThemeColors.S(16), headerIconH);
            // Heading width stops S(28) short of the header button's left edge, or fills to S(24)
            // from the right when there is no button. It is floored at 1, so a wide button cannot
            // give a negative width.
            int headingW = headerButton == null ? (Width - ThemeColors.S(24)) : Math.Max(1, headerButton.Left - ThemeColors.S(28));
            Rectangle hr = new Rectangle(ThemeColors.S(22), ThemeColors.S(5), headingW, headerIconH);
            TextRenderer.DrawText(g, glyph, glyphFont, gr, ThemeColors.CSub, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, heading, headingFont, hr, ThemeColors.CText, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // tiles
            foreach (TileInfo t in tiles)
            {
                using (GraphicsPath p = ThemeColors.RoundRect(t.Rect, ThemeColors.S(10)))
                {
                    using (SolidBrush b = new SolidBrush(ThemeColors.CTile))
                        g.FillPath(b, p);
                    using (Pen pen = new Pen(ThemeColors.CTileBorder))
                        g.DrawPath(pen, p);
                }
                // The label is clipped before the leftmost control in the tile and gets an
                // ellipsis when it is too long.
                int textRight = (t.Extra != null) ? t.Extra.Left : t.Right.Left;
                Rectangle tx = new Rectangle(t.Rect.X + ThemeColors.S(14), t.Rect.Y + (t.Rect.Height - ThemeColors.S(20)) / 2, Math.Max(1, textRight - t.Rect.X - ThemeColors.S(24)), ThemeColors.S(20));
                TextRenderer.DrawText(g, t.Text, labelFont, tx, ThemeColors.CText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
