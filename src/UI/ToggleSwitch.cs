/*
 * Draws a pill-shaped on/off switch itself and keeps its state in a single flag that a mouse click
 * or the space bar flips. A change to state, hover, focus or enabled status only invalidates the
 * control. OnPaint then redraws the track, knob and focus ring from those fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ValmeLia.Core;

namespace ValmeLia.UI
{
    public class ToggleSwitch : Control
    {
        public event EventHandler CheckedChanged;

        private bool isOn, isHovered;

        /// <summary>
        /// The event fires only on a real change, after the repaint is queued; assigning the
        /// current value does nothing.
        /// </summary>
        public bool Checked { get { return isOn; } set { if (isOn != value) { isOn = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); } } }

        public ToggleSwitch()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(ThemeColors.S(40), ThemeColors.S(22));
            Cursor = Cursors.Hand; TabStop = true;
        }

        protected override void OnMouseEnter(EventArgs e) { isHovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { isHovered = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// base.OnClick raises Click first, so Click handlers still see the old Checked value.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); if (Enabled) Checked = !isOn; }
        /// <summary>
        /// Space flips the state before KeyDown subscribers are called.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space && Enabled) { Checked = !isOn; e.Handled = true; } base.OnKeyDown(e); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle track = new Rectangle(0, 0, Width - 1, Height - 1);
            // A radius of half the height makes both ends fully round.
            using (GraphicsPath path = ThemeColors.RoundRect(track, track.Height / 2))
            {
                if (isOn)
                {
                    // When on, the track is a two-color gradient whose direction swaps between
                    // dark and light theme; when off, it is a flat fill whose tint changes on
                    // hover.
                    Color left = ThemeColors.Dim(ThemeColors.Dark ? ThemeColors.CPink : ThemeColors.CPurple, Enabled);
                    Color right = ThemeColors.Dim(ThemeColors.Dark ? ThemeColors.CPurple : ThemeColors.CPink, Enabled);
                    using (LinearGradientBrush brush = new LinearGradientBrush(track, left, right, 0f)) g.FillPath(brush, path);
                }
                else using (SolidBrush brush = new SolidBrush(ThemeColors.Dim(isHovered ? ThemeColors.Tint(ThemeColors.CText, ThemeColors.Dark ? 55 : 40) : ThemeColors.CTrack, Enabled))) g.FillPath(brush, path);
            }
            int knobSize = Height - ThemeColors.S(8);
            // The knob sits inset on the left when off and on the right when on; the extra minus
            // one matches the track, which is Width - 1 wide.
            int knobX = isOn ? Width - knobSize - ThemeColors.S(4) - 1 : ThemeColors.S(4);
            // Centers the knob vertically in the height left over.
            int knobY = (Height - knobSize) / 2;
            using (SolidBrush brush = new SolidBrush(ThemeColors.Dim(isOn ? Color.White : ThemeColors.CKnobOff, Enabled))) g.FillEllipse(brush, knobX, knobY, knobSize, knobSize);
            // The dotted ring is drawn only while the switch has focus and is enabled.
            if (Focused && Enabled) using (Pen pen = new Pen(ThemeColors.Tint(ThemeColors.CSub, 160))) using (GraphicsPath ring = ThemeColors.RoundRect(new Rectangle(-1, -1, Width + 1, Height + 1), Height / 2)) { pen.DashStyle = DashStyle.Dot; g.DrawPath(pen, ring); }
        }
    }
}
