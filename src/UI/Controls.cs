/******************************************************************************
 * VALMELIA  .  UI/Controls.cs
 *
 * Custom WinForms controls for a flat, modern UI (UserPaint + GDI+):
 *   PillButton     : rounded button, primary (accent) or ghost (border)
 *   FolderBox      : the "included virtual shell folders" tile with dot bullets
 *   LinkChip       : rounded link chip with a link icon + accent tint
 *   StatusBadge    : capsule status badge, colored dot or glyph + bold text
 *   StatusDot      : coloured status dot with a soft halo
 *   FontPicker     : flat owner-drawn font combo
 *   FontPopup      : the dropdown list each font renders in its own face
 *****************************************************************************/

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using ValmeLia.Core;

namespace ValmeLia.UI
{
    /// <summary>
    /// Rounded pill button: primary (filled accent, white bold text) or
    /// ghost (transparent, 1px border, subdued text). Optional Segoe MDL2
    /// glyph prefix.
    /// </summary>
    public class PillButton : Control
    {
        private bool hover;

        public bool Primary { get; set; }

        /// <summary>Icon-only (round) button, e.g. refresh, back.</summary>
        public bool IconOnly { get; set; }

        /// <summary>
        /// Text-only button: no border, no fill at rest, just the caption;
        /// a soft tint with brighter text on hover.
        /// </summary>
        public bool TextOnly { get; set; }

        /// <summary>
        /// When true, a hovered Primary (accent) button keeps its own accent
        /// fill instead of switching to the secondary highlight colour.
        /// </summary>
        public bool KeepAccentOnHover { get; set; }

        /// <summary>
        /// Insets the pill's background fill/border rectangle on every side, in
        /// unscaled px. The control's own bounds stay full-size, so this
        /// only shrinks the VISIBLE pill inside a larger, invisible hit target.
        /// </summary>
        public int BackgroundInset { get; set; }

        /// <summary>Glyph size (unscaled pt) for an IconOnly button; defaults to 11.</summary>
        public float IconSize { get; set; }

        public string IconGlyph { get; set; }

        public PillButton(string text, bool primary, int widthPx)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Text = text;
            Primary = primary;
            IconSize = 11f;

            Size = new Size(ThemeColors.S(widthPx), ThemeColors.S(34));
            Cursor = Cursors.Hand;
            Font = ThemeColors.F("Segoe UI Semibold", 9.25f);
            TabStop = true;
        }

        /// <summary>
        /// Hover state only changes here, and each change calls Invalidate, so OnPaint picks the
        /// new fill and text colours on the next repaint. The enabled handler repaints in the same
        /// way, because the disabled colours are chosen only in OnPaint.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        /// <summary>
        /// A plain Control does not turn keys into clicks, so Space and Return call OnClick here,
        /// which raises Click as a mouse click would. This only works once the button has focus,
        /// which the Selectable style and TabStop set in the constructor allow. A disabled button
        /// ignores both keys.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) && Enabled)
            {
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// The colours are chosen first, by mode in a fixed order: Primary wins over TextOnly, and
        /// the ghost style is the fallback. Then the rounded path is filled and stroked, and last
        /// the caption is drawn by one of three layouts: icon-only, glyph plus label, or centred
        /// label.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the control because a 1px pen drawn along
            // the right and bottom edges would fall outside the control and be clipped.
            Rectangle rctlFull = new Rectangle(0, 0, Width - 1, Height - 1);
            Color fill, text, border;

            if (Primary)
            {
                if (Enabled)
                {
                    // On hover a Primary button switches to a second highlight colour, chosen by
                    // ThemeColors.Dark, unless KeepAccentOnHover keeps the accent. The border
                    // takes the same colour as the fill, so the edge does not show against it.
                    fill = (hover && !KeepAccentOnHover)
                               ? (ThemeColors.Dark ? ThemeColors.CPinkDark : ThemeColors.CIndigo)
                               : ThemeColors.Accent;
                    text = Color.White; border = fill;
                }
                else
                {
                    fill = ThemeColors.CTrack; text = ThemeColors.CSub; border = ThemeColors.CTrack;
                }
            }
            else if (TextOnly)
            {
                // Flat text link, no chrome: nothing at rest, a soft tint of the
                // text colour on hover, label colour shifting from sub to text.
                fill = (hover && Enabled) ? ThemeColors.Tint(ThemeColors.CText, 16) : Color.Transparent;
                border = Color.Transparent;
                text = !Enabled ? ThemeColors.Tint(ThemeColors.CSub, 120) : (hover ? ThemeColors.CText : ThemeColors.CSub);
            }
            else
            {
                // Ghost style: a faint tint of the text colour at rest and a stronger one on
                // hover. The border tint is a little stronger in dark mode, 60 against 50.
                fill = hover && Enabled ? ThemeColors.Tint(ThemeColors.CText, 18)
                                       : ThemeColors.Tint(ThemeColors.CText, 6);
                border = Enabled ? ThemeColors.Tint(ThemeColors.CText, ThemeColors.Dark ? 60 : 50) : ThemeColors.CBorder;
                text = Enabled ? ThemeColors.CText : ThemeColors.CSub;
            }

            // Optional inset: defines the visible pill strictly inside the
            // (possibly larger) control bounds.
            int inset = Math.Max(0, ThemeColors.S(BackgroundInset));
            // Inflate with a negative value shrinks every side. For example, if ThemeColors.S(4)
            // returns 4, the full rectangle (0,0,99,33) becomes (4,4,91,25), while the control's
            // bounds, and so its hit area, stay the same.
            Rectangle r = Rectangle.Inflate(rctlFull, -inset, -inset);
            // IconOnly uses half the height, so the ends are fully round. Other buttons cap the
            // radius at S(10) and at half the shorter side, so the corner arcs never overlap. If
            // S(10) returns 10, a 120×33 rectangle gets min(10, 16) = 10.
            int rad = IconOnly ? (r.Height / 2) : Math.Min(ThemeColors.S(10), Math.Min(r.Width, r.Height) / 2);
            using (GraphicsPath p = ThemeColors.RoundRect(r, rad))
            {
                // Fully transparent colours are skipped, so a TextOnly button at rest draws no
                // chrome at all.
                if (fill.A > 0) { using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p); }
                if (border.A > 0) { using (Pen pn = new Pen(border)) g.DrawPath(pn, p); }
            }

            if (IconOnly)
            {
                Font icon = ThemeColors.IconFont(IconSize);
                TextRenderer.DrawText(g, Text, icon, new Rectangle(0, 0, Width, Height), text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else if (IconGlyph != null)
            {
                // glyph + label, centred as a pair
                int tw = TextRenderer.MeasureText(Text, Font).Width;
                // The glyph slot, S(24), and the label width are centred together. For example,
                // with Width 160, S(24) = 24 and a 60px label, start is 38, so the glyph is drawn
                // at 38 and the label at 62.
                int start = (Width - (ThemeColors.S(24) + tw)) / 2;
                Font glyphFont = ThemeColors.IconFont(10);
                TextRenderer.DrawText(g, IconGlyph, glyphFont, new Point(start, (Height - ThemeColors.S(16)) / 2),
                    text, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, Text, Font, new Point(start + ThemeColors.S(24), (Height - ThemeColors.S(16)) / 2),
                    text, TextFormatFlags.NoPadding);
            }
            else
            {
                // Only this layout centres the caption both ways in the full rectangle. The glyph
                // layout above places text at fixed points, offset by half of S(16).
                TextRenderer.DrawText(g, Text, Font, rctlFull, text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>
    /// Coloured status dot: a translucent halo around a solid centre circle,
    /// which together read as a soft "live/error/success" beacon.
    /// </summary>
    public class StatusDot : Control
    {
        private Color dotColor = ThemeColors.CBlue;
        /// <summary>
        /// The setter repaints only when the colour really changes, so assigning the same value
        /// does not cause a redraw.
        /// </summary>
        public Color DotColor { get { return dotColor; } set { if (dotColor != value) { dotColor = value; Invalidate(); } } }

        public StatusDot()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(ThemeColors.S(14), ThemeColors.S(14));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The halo fills the whole bounds with a tint of the dot colour. The solid core is
            // then inset by S(3) on every side, so a ring of halo shows around it.
            using (SolidBrush halo = new SolidBrush(ThemeColors.Tint(dotColor, 70)))
                g.FillEllipse(halo, 0, 0, Width - 1, Height - 1);
            int inner = ThemeColors.S(3);
            // If S(3) returns 3, a 14×14 control gets a core at (3,3) of size 7×7, that is 14 − 6
            // − 1 on each axis.
            using (SolidBrush core = new SolidBrush(dotColor))
                g.FillEllipse(core, inner, inner, Width - inner * 2 - 1, Height - inner * 2 - 1);
        }
    }

    /// <summary>
    /// Rounded link chip: a link icon plus a label chip with real padding and
    /// accent text. Clicking it opens the URL.
    /// </summary>
    public class LinkChip : Control
    {
        private readonly string url;
        private bool hover;
        /// <summary>
        /// The same font both measures the label in the constructor and draws it in OnPaint, so the
        /// chip's width matches the drawn text.
        /// </summary>
        private readonly Font font = ThemeColors.F("Segoe UI Semibold", 8f);

        public LinkChip(string text, string url)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Text = text;
            this.url = url;
            Cursor = Cursors.Hand;
            // The width is the label width plus S(38). That leaves room for the icon at S(10), the
            // label starting at S(27), and padding on the right. With a 50px label and an unscaled
            // S, the chip is 88px wide.
            int w = TextRenderer.MeasureText(text, font).Width;
            Size = new Size(w + ThemeColors.S(38), ThemeColors.S(24));
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // The URL is handed to the shell, which opens it with the default handler. Any
            // exception from starting it is caught, so a click never throws out of OnClick.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            // A radius of half the height makes a capsule. On hover both the fill tint and the
            // border get stronger, and the border switches to an accent tint.
            using (GraphicsPath p = ThemeColors.RoundRect(r, r.Height / 2))
            {
                using (SolidBrush fb = new SolidBrush(ThemeColors.Tint(ThemeColors.CText, hover ? 22 : 10)))
                    g.FillPath(fb, p);
                using (Pen pen = new Pen(hover ? ThemeColors.Tint(ThemeColors.Accent, 160)
                                               : ThemeColors.Tint(ThemeColors.CText, 46)))
                    g.DrawPath(pen, p);
            }
            Font icon = ThemeColors.IconFont(8);
            TextRenderer.DrawText(g, ThemeColors.Glyph(0xE8A7), icon, new Point(ThemeColors.S(10), (Height - ThemeColors.S(13)) / 2),
                ThemeColors.Accent, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, Text, font, new Point(ThemeColors.S(27), (Height - ThemeColors.S(14)) / 2),
                ThemeColors.CText, TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Rounded status badge: a small round dot, or an optional glyph, in the
    /// badge colour, followed by the bold label.
    /// </summary>
    public class StatusBadge : Control
    {
        /// <summary>
        /// BadgeColor, GlyphText and Neutral do not repaint or resize when set. A change shows on
        /// the next repaint, and the width stays as measured from the constructor text.
        /// </summary>
        public Color BadgeColor { get; set; }
        public string GlyphText { get; set; }
        /// <summary>
        /// True: a neutral capsule tinted from the text colour, with the label
        /// drawn in the text colour. False (default): the capsule is tinted from
        /// the badge colour and the label is drawn in the badge colour.
        /// </summary>
        public bool Neutral { get; set; }

        /// <summary>Semibold sans label font.</summary>
        private readonly Font smallFont = ThemeColors.F("Segoe UI Semibold", 8f);

        public StatusBadge(string text, Color color, string glyphText = null)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Text = text;
            BadgeColor = color;
            GlyphText = glyphText;
            int tw = TextRenderer.MeasureText(text, smallFont).Width;
            // A glyph takes more room than the dot, S(18) against S(15), so a badge with a glyph
            // is built wider: the label width plus S(38) instead of S(32).
            int extraW = glyphText != null ? 38 : 32;
            Size = new Size(tw + ThemeColors.S(extraW), ThemeColors.S(26));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = ThemeColors.RoundRect(r, r.Height / 2))
            {
                // Fill and border are tinted either from the text colour, for Neutral, or from the
                // badge colour. The fill tint is stronger in dark mode.
                Color fill = Neutral ? ThemeColors.Tint(ThemeColors.CText, ThemeColors.Dark ? 12 : 8)
                    : ThemeColors.Tint(BadgeColor, ThemeColors.Dark ? 28 : 22);
                Color border = Neutral ? ThemeColors.Tint(ThemeColors.CText, 40) : ThemeColors.Tint(BadgeColor, 110);
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                using (Pen pn = new Pen(border)) g.DrawPath(pn, p);
            }
            // x moves left to right: the leading marker starts at S(11), and then x advances past
            // either the glyph or the 7px dot before the label is drawn.
            int x = ThemeColors.S(11);
            if (GlyphText != null)
            {
                Font f = ThemeColors.IconFont(9);
                TextRenderer.DrawText(g, GlyphText, f, new Point(x, (Height - ThemeColors.S(14)) / 2), BadgeColor, TextFormatFlags.NoPadding);
                x += ThemeColors.S(18);
            }
            else
            {
                using (SolidBrush b = new SolidBrush(BadgeColor))
                    g.FillEllipse(b, x, (Height - ThemeColors.S(7)) / 2, ThemeColors.S(7), ThemeColors.S(7));
                x += ThemeColors.S(15);
            }
            Color textColor = Neutral ? ThemeColors.CText : BadgeColor;
            TextRenderer.DrawText(g, Text, smallFont, new Point(x, (Height - ThemeColors.S(14)) / 2),
                textColor, TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// The "included virtual shell folders" tile: six bullet+label entries in a
    /// three-column, two-row grid. It just paints a read-only tile.
    /// </summary>
    public class FolderBox : Control
    {
        /// <summary>
        /// The labels are fixed. They are not read from the system and cannot be changed through
        /// any member.
        /// </summary>
        private readonly string[] names = { "Desktop", "Downloads", "Documents", "Pictures", "Music", "Videos" };

        public FolderBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The back colour and the Clear call in OnPaint both use CCard. This fills the corners
            // outside the rounded tile so they match the card underneath.
            BackColor = ThemeColors.CCard;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(ThemeColors.CCard);
            using (GraphicsPath p = ThemeColors.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), ThemeColors.S(10)))
            using (SolidBrush b = new SolidBrush(ThemeColors.CTile))
            using (Pen pen = new Pen(ThemeColors.CTileBorder))
            { g.FillPath(b, p); g.DrawPath(pen, p); }

            // The box itself carries its label (uppercase, muted, tight inside the box).
            Font head = ThemeColors.F("Segoe UI Semibold", 7.5f);
            TextRenderer.DrawText(g, "INCLUDED VIRTUAL SHELL FOLDERS", head, new Point(ThemeColors.S(14), ThemeColors.S(11)),
                ThemeColors.CSub, TextFormatFlags.NoPadding);

            // Three equal columns across the width minus S(14) of padding on each side. The
            // entry's column comes from i % 3 and its row from i / 3. With Width 328 and an
            // unscaled S, colW is 100, so i = 4 ("Music") lands in column 1, row 1, at cx = 114
            // and cy = 62.
            int colW = (Width - ThemeColors.S(28)) / 3;
            Font f = ThemeColors.F("Segoe UI", 8.5f);
            for (int i = 0; i < names.Length; i++)
            {
                int cx = ThemeColors.S(14) + (i % 3) * colW;
                int cy = ThemeColors.S(38) + (i / 3) * ThemeColors.S(24);
                // The 6px bullet is drawn S(5) below the row top, and the label is drawn S(14) to
                // its right.
                using (SolidBrush b = new SolidBrush(ThemeColors.Accent))
                    g.FillEllipse(b, cx, cy + ThemeColors.S(5), ThemeColors.S(6), ThemeColors.S(6));
                TextRenderer.DrawText(g, names[i], f, new Point(cx + ThemeColors.S(14), cy), ThemeColors.CText, TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>
    /// A lightweight, undecorated popup listing installed fonts, each item
    /// DRAWN IN ITS OWN TYPEFACE so you can see what you are picking. Closes
    /// on pick, Escape, or deactivate (clicking elsewhere).
    /// </summary>
    public class FontPopup : Form
    {
        private readonly ListBox lb;
        /// <summary>
        /// Holds one Font per family name, created on the first draw of that row. It is owned by
        /// the popup and disposed in OnFormClosed.
        /// </summary>
        private readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();
        /// <summary>
        /// Raised with the chosen family name just before the popup closes. It is never raised when
        /// the popup closes by Escape or by losing activation.
        /// </summary>
        public event Action<string> Picked;

        public FontPopup(string[] names, string current, int widthPx)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // The form's back colour, together with a 1px padding around the ListBox docked to
            // fill it, leaves a one-pixel ring of CBorder that serves as the popup's border.
            BackColor = ThemeColors.CBorder;
            Padding = new Padding(1);
            // The height shows nine rows of S(28) plus 2px for the top and bottom of the padding
            // ring. IntegralHeight is turned off below so the list keeps this exact size.
            Size = new Size(widthPx, ThemeColors.S(28) * 9 + 2);

            lb = new ListBox();
            lb.Dock = DockStyle.Fill;
            lb.BorderStyle = BorderStyle.None;
            lb.DrawMode = DrawMode.OwnerDrawFixed;
            lb.ItemHeight = ThemeColors.S(28);
            lb.BackColor = ThemeColors.CCard;
            lb.ForeColor = ThemeColors.CText;
            lb.IntegralHeight = false;
            foreach (string s in names) lb.Items.Add(s);

            int idx = lb.Items.IndexOf(current);
            // The current font is selected and scrolled to be the fourth visible row: for index
            // 10, TopIndex becomes 7, and indexes below 3 give a TopIndex of 0. If the current
            // name is not in the list, nothing is selected and the list starts at the top.
            if (idx >= 0) { lb.SelectedIndex = idx; lb.TopIndex = Math.Max(0, idx - 3); }

            lb.DrawItem += DrawFontItem;
            lb.MouseUp += delegate(object o, MouseEventArgs e)
            {
                // IndexFromPoint returns a negative value when the release point is below the last
                // item, so clicks on empty space pick nothing.
                int i = lb.IndexFromPoint(e.Location);
                if (i >= 0 && i < lb.Items.Count) Pick((string)lb.Items[i]);
            };
            lb.KeyDown += delegate(object o, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && lb.SelectedIndex >= 0) Pick((string)lb.SelectedItem);
                else if (e.KeyCode == Keys.Escape) Close();
            };
            Controls.Add(lb);
            // Losing activation, for example by clicking anywhere outside the popup, closes it
            // without raising Picked.
            Deactivate += delegate { Close(); };
        }

        /// <summary>
        /// Picked is raised before Close, so the handler runs while the popup still exists. With no
        /// subscriber, the popup just closes.
        /// </summary>
        private void Pick(string name)
        {
            if (Picked != null) Picked(name);
            Close();
        }

        /// <summary>Cached 10.5pt face for a family; falls back to Segoe UI on failure.</summary>
        private Font FontFor(string name)
        {
            Font f;
            if (!cache.TryGetValue(name, out f))
            {
                // If creating the face throws, Segoe UI is used and cached under the failing name,
                // so later repaints of that row do not try again. The size is a fixed 10.5pt and
                // is not passed through ThemeColors.
                try { f = new Font(name, 10.5f); } catch { f = new Font("Segoe UI", 10.5f); }
                cache[name] = f;
            }
            return f;
        }

        private void DrawFontItem(object sender, DrawItemEventArgs e)
        {
            // A negative index comes in when the list has no items. There is then nothing to draw.
            if (e.Index < 0) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush bg = new SolidBrush(sel ? ThemeColors.Tint(ThemeColors.Accent, ThemeColors.Dark ? 70 : 50)
                                                      : ThemeColors.CCard))
                e.Graphics.FillRectangle(bg, e.Bounds);
            string name = (string)lb.Items[e.Index];
            // The text starts S(10) in from the left and leaves S(4) on the right. Long names are
            // cut with an ellipsis.
            Rectangle tr = new Rectangle(e.Bounds.X + ThemeColors.S(10), e.Bounds.Y, e.Bounds.Width - ThemeColors.S(14), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, name, FontFor(name), tr, ThemeColors.CText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Each cached Font is disposed exactly once here, and the cache is cleared, so no font
            // is used after its disposal.
            foreach (Font f in cache.Values) f.Dispose();
            cache.Clear();
            base.OnFormClosed(e);
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus goes to the list as soon as the popup appears, so arrows, Return and Escape
            // work without clicking first.
            lb.Focus();
        }
    }

    /// <summary>
    /// Flat, owner-drawn font picker: current font name + chevron; a plain
    /// ComboBox's native dropdown wouldn't match this design. Clicking opens
    /// a FontPopup (its own undecorated form) below the control, with each
    /// font in the list rendered in its own face.
    /// </summary>
    public class FontPicker : Control
    {
        private string val = "Segoe UI";
        public event EventHandler ValueChanged;

        /// <summary>The selectable font names, enumerated ONCE for the app.</summary>
        private static string[] cachedNames;

        public string Value
        {
            get { return val; }
            // Invalidate and ValueChanged run only when the name really changes, so assigning the
            // current name neither repaints nor raises the event. The picker itself sets Value
            // through the popup's Picked event.
            set { if (val != value) { val = value; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); } }
        }

        public FontPicker()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(ThemeColors.S(240), ThemeColors.S(32));
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        /// <summary>
        /// Cached font-family names for the app's life: enumerating installed
        /// families can be slow, so it happens only ONCE, with the result
        /// reused by every picker, instead of on every open of every popup.
        /// </summary>
        private static string[] GetFontNames()
        {
            if (cachedNames == null)
            {
                var list = new List<string>();
                using (InstalledFontCollection ifc = new InstalledFontCollection())
                    foreach (FontFamily ff in ifc.Families) list.Add(ff.Name);
                // The names are sorted with the current culture, ignoring case, so the popup lists
                // families alphabetically whatever their capitalisation.
                list.Sort(StringComparer.CurrentCultureIgnoreCase);
                cachedNames = list.ToArray();
            }
            return cachedNames;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // The popup is placed using the parent's coordinates, so without a parent there is no
            // position and nothing opens.
            if (!Enabled || Parent == null) return;
            FontPopup pop = new FontPopup(GetFontNames(), val, Width);
            // Left and Bottom are in the parent's client coordinates, which is why the parent
            // converts them to screen coordinates. The popup opens S(4) below the picker and has
            // the same width.
            Point p = Parent.PointToScreen(new Point(Left, Bottom + ThemeColors.S(4)));
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // If the popup would pass the bottom of the screen's working area, it opens above the
            // picker instead. For example, with a working-area bottom of 1040, p.Y of 900 and a
            // popup 254 high (28 × 9 + 2), 1154 is past the bottom, so it moves to Top − 254 −
            // S(4).
            if (p.Y + pop.Height > wa.Bottom)
                p = Parent.PointToScreen(new Point(Left, Top - pop.Height - ThemeColors.S(4)));
            pop.Location = p;
            pop.Picked += delegate(string v) { Value = v; };
            // A new popup is created on every click and owned by the picker's form. Its Picked
            // handler writes Value, which repaints the picker and raises ValueChanged.
            pop.Show(FindForm());
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) && Enabled)
            {
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = ThemeColors.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), ThemeColors.S(8)))
            using (SolidBrush b = new SolidBrush(ThemeColors.Dim(ThemeColors.CTrack, Enabled)))
            { g.FillPath(b, p); using (Pen pen = new Pen(ThemeColors.CBorder)) g.DrawPath(pen, p); }
            // The current name is drawn in its own face. The text area stops S(28) before the
            // right edge so the chevron, drawn in the last S(28) with S(20) of width, never
            // overlaps it.
            Font f = ThemeColors.F(val, 9.5f);
            TextRenderer.DrawText(g, val, f, new Rectangle(ThemeColors.S(12), 0, Width - ThemeColors.S(40), Height),
                ThemeColors.Dim(ThemeColors.CText, Enabled),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            Font icon = ThemeColors.IconFont(8);
            TextRenderer.DrawText(g, ThemeColors.Glyph(0xE70D), icon,
                new Rectangle(Width - ThemeColors.S(28), 0, ThemeColors.S(20), Height), ThemeColors.Dim(ThemeColors.CSub, Enabled),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
