/*
 * Lays out ColumnPanel children side by side inside a Card and keeps the card tall enough for the
 * tallest one. Each added column is placed after those already added, and any later size change in
 * a column reruns the height calculation.
 */
using System.Collections.Generic;
using System.Drawing;
using ValmeLia.Core;

namespace ValmeLia.UI
{
    public class ColumnsCard : Card
    {
        readonly List<ColumnPanel> columns = new List<ColumnPanel>();
        public ColumnsCard(string glyph, string title, string subtitle, Color iconColor, int widthPx)
            : base(glyph, title, subtitle, iconColor, widthPx)
        {
        }
        public void AddColumn(ColumnPanel col)
        {
            // The offset assumes every column has the width of the one being added. For example,
            // at scale 1 a 200-pixel column added as the third (Count 2) lands at 16 + 2 × 216 =
            // 448.
            col.Left = ThemeColors.S(16) + columns.Count * (col.Width + ThemeColors.S(16));
            col.Top = ThemeColors.S(68) + ThemeColors.S(18);
            columns.Add(col);
            Controls.Add(col);
            col.SizeChanged += delegate { UpdateColumnHeight(); };
            UpdateColumnHeight();
        }
        void UpdateColumnHeight()
        {
            int max = 0;
            foreach (ColumnPanel c in columns)
            {
                if (c.Height > max) max = c.Height;
            }
            // Height is the scaled header area (68 + 18), plus the tallest column, plus 8 of
            // bottom padding, so it always fits the tallest column.
            Height = ThemeColors.S(68) + ThemeColors.S(18) + max + ThemeColors.S(8);
        }
    }
}
