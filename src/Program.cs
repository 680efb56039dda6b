/*
 * Starts the program in one of several modes chosen by the command line: a This PC helper that
 * returns an exit code, a background watcher, a headless switch mode on Windows 11, or the
 * interactive options window. The window reads the current registry state into toggle, picker and
 * segmented controls and keeps each starting value as a baseline. Every control change calls
 * UpdateDirty, which enables Apply only while some control differs from its baseline. ApplyChanges
 * writes only the differing options, decides whether Explorer needs a reload or a restart, and
 * then makes the values that were written the new baselines. Segmented is the pill-shaped picker
 * used for size and position choices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ValmeLia.Core;
using ValmeLia.UI;

namespace ValmeLia {
/// <summary>
/// Holds the entry point, the one-time settings migration and the two UI classes; SettingsKey is
/// the registry key that all the app's own values are read from and written to.
/// </summary>
public class Program {
    /// <summary>
    /// Kept in a static field so the Mutex object, and the ownership taken when it was created,
    /// last for the whole process and are not lost to garbage collection.
    /// </summary>
    static Mutex instanceMutex;
    const string SettingsKey = @"HKEY_CURRENT_USER\Software\ValmeLia";
    /// <summary>
    /// Read once when the type is initialized; the rest of this class uses it for the headless
    /// switch mode.
    /// </summary>
    public static bool IsWin11 = ShellHelper.IsWin11;
    [STAThread]
    static void Main(string[] args) {
        // The helper mode needs exactly two arguments, for example "/thispc" plus a lower-cased
        // action. It returns before the single-instance check, so it can run while the options
        // window is open.
        if (args.Length == 2 && args[0].Equals("/thispc", StringComparison.OrdinalIgnoreCase)) {
            Environment.ExitCode = ShellHelper.RunThisPcHelper(args[1].ToLowerInvariant());
            return;
        }
        // A /watch or /mica flag anywhere in the arguments runs the watcher in place of any other
        // mode. It is also checked before the mutex, so a watcher never blocks the UI or gets
        // blocked by it.
        foreach (string arg in args)
            if (arg.Equals("/watch", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("/mica", StringComparison.OrdinalIgnoreCase)) { Watcher.RunWatcher(); return; }

        bool singleInstanceCreated;
        // Only the first interactive or headless process gets initial ownership of the named
        // mutex; any later one exits at once without showing anything.
        instanceMutex = new Mutex(true, @"Local\ValmeLia.SingleInstance", out singleInstanceCreated);
        if (!singleInstanceCreated) return;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends exceptions thrown on the UI thread to ThreadException instead of
        // ending the process. The message warns that registry writes made before the failure are
        // not undone.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) =>
            MessageBox.Show("An unexpected error occurred. Some changes may already have been applied.", "ValmeLia", MessageBoxButtons.OK, MessageBoxIcon.Error);

        // The version check comes after the helper and watcher modes, so those modes run on any
        // build; only the UI and the headless switches are refused below build 10240.
        if (ShellHelper.WinBuild < 10240) {
            MessageBox.Show("Windows 10 or Windows 11 is required.", "ValmeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // No arguments -> interactive UI.
        if (args.Length == 0) {
            // Migration and the watcher check run only in interactive mode, before the window
            // reads any settings, so the window already sees the migrated values.
            MigrateOldSettings();
            Watcher.EnsureCurrentWatcher();
            Application.Run(new OptionsDialog());
            return;
        }

        // Legacy headless switch mode (only meaningful on Windows 11)
        if (!IsWin11) return;

        // Headless mode starts from the current state. Each style pair is written as one value and
        // its inverse, for example initEx10 = true gives ex10 = true, ex11 = false. A flag turns
        // its own side on and the other side of its pair off, so the last flag of a pair wins.
        bool initEx10, initMc10;
        ShellHelper.ReadStyleState(out initEx10, out initMc10);
        bool ex10 = initEx10, ex11 = !initEx10;
        bool mc10 = initMc10, mc11 = !initMc10;
        bool refresh = true, refreshExplicit = false;

        // Flags are matched case-insensitively, and unknown arguments are ignored; "/x" clears
        // refresh and "/r" sets refreshExplicit.
        for (int i = 0; i < args.Length; i++) {
            string f = args[i].ToLowerInvariant();
            if (f == "/e10") { ex10 = true; ex11 = false; }
            if (f == "/e11") { ex11 = true; ex10 = false; }
            if (f == "/c10") { mc10 = true; mc11 = false; }
            if (f == "/c11") { mc11 = true; mc10 = false; }
            if (f == "/x") refresh = false;
            if (f == "/r") refreshExplicit = true;
        }
        // Any failure while saving is swallowed, since headless mode has no window to report it
        // in.
        try { ShellHelper.SaveSettings(ex10, ex11, mc10, mc11, refreshExplicit, refresh); } catch { }
    }

    /// <summary>Older versions kept settings under VelsaviaThemeUI / VelsaviaExplorer. Copy any
    /// values not yet set across once so upgrading users keep their choices.</summary>
    static void MigrateOldSettings() {
        try {
            // The marker value makes the migration run only once. If an exception stops it before
            // the marker is written, the whole copy is tried again on the next launch.
            if (Registry.GetValue(SettingsKey, "MigratedFromOldVersion", null) != null) return;
            bool mica = false;
            string[] olds = { @"HKEY_CURRENT_USER\Software\VelsaviaThemeUI", @"HKEY_CURRENT_USER\Software\VelsaviaExplorer" };
            string[] names = { "DisableMica", "HideCaptionText", "HideCaptionIcon" };
            foreach (string old in olds)
                foreach (string n in names) {
                    // A value the new app already holds as an int is never overwritten. Because
                    // the old keys are visited in order, VelsaviaThemeUI wins: once its value is
                    // copied, the same name under VelsaviaExplorer is skipped.
                    if (Registry.GetValue(SettingsKey, n, null) is int) continue; // already set by new app
                    object v = Registry.GetValue(old, n, null);
                    if (v is int) {
                        ShellHelper.WriteDword(SettingsKey, n, (int)v);
                        // Any copied value equal to 1, whichever of the three names it belongs to,
                        // turns on the watcher below.
                        if ((int)v == 1) mica = true;
                    }
                }
            // Written even when nothing was copied, so later launches skip all the old-key reads.
            ShellHelper.WriteDword(SettingsKey, "MigratedFromOldVersion", 1);
            // The watcher is both marked to run and started, so it works in this session and in
            // later ones.
            if (mica) { Watcher.SetWatcherRun(true); Watcher.StartWatcher(); }
        } catch { }
    }

    /// <summary>
    /// Draws its segments itself and keeps a hover index of -1 when the pointer is outside. Hit
    /// testing and painting use the same formula, pad + i * usableW / count, so a click always
    /// selects the segment drawn under the pointer.
    /// </summary>
    public class Segmented : Control {
        readonly string[] items; int selectedIndex; int hoverIndex = -1;
        public event EventHandler SelectedChanged;
        public string[] Items { get { return items; } }
        public int SelectedIndex {
            get { return selectedIndex; }
            set {
                // Out-of-range values are clamped. With an empty item list Math.Min gives -1 and
                // Math.Max raises it to 0, so the index stays 0. SelectedChanged fires only on a
                // real change, so assigning the same index twice raises no event.
                int ci = Math.Max(0, Math.Min(items.Length - 1, value));
                if (selectedIndex != ci) { selectedIndex = ci; Invalidate(); if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty); }
            }
        }
        public Segmented(string[] items, int itemWidthPx) {
            // A null list becomes an empty array, which the mouse and paint handlers check for
            // before they divide by the count.
            this.items = items == null ? new string[0] : items;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            int pad = ThemeColors.S(3);
            int itemW = ThemeColors.S(itemWidthPx);
            // The control width is one scaled item width per item plus a scaled 3 px pad on each
            // side. The parent never stretches it, so the segments keep their requested size.
            int totalW = itemW * this.items.Length + pad * 2;
            Size = new Size(totalW, ThemeColors.S(28)); Cursor = Cursors.Hand; Font = ThemeColors.F("Segoe UI Semibold", 8.75f);
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // No hover highlight while disabled or empty; the paint code also ignores hover when
            // disabled.
            if (!Enabled || items.Length == 0) { return; }
            int pad = ThemeColors.S(3);
            int usableW = Width - pad * 2;
            // Maps x to a segment by proportion. For example, with usableW = 162 and three items,
            // a point 100 px past the pad gives 100 * 3 / 162 = 1. Points left of the pad give
            // negative values and points past the right edge give values at or above the count;
            // both are clamped.
            int ci = Math.Max(0, Math.Min(items.Length - 1, (e.X - pad) * items.Length / Math.Max(1, usableW)));
            if (hoverIndex != ci) { hoverIndex = ci; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (hoverIndex != -1) { hoverIndex = -1; Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // Only a left-button release selects, and it goes through SelectedIndex, so the
            // clamping and the change event apply the same way as for code-driven changes.
            if (!Enabled || e.Button != MouseButtons.Left || items.Length == 0) { return; }
            int pad = ThemeColors.S(3);
            int usableW = Width - pad * 2;
            SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, (e.X - pad) * items.Length / Math.Max(1, usableW)));
        }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle outer = new Rectangle(0, 0, Width - 1, Height - 1);
            // The track's corner radius is half its height, which gives fully rounded ends;
            // ThemeColors.Dim changes the colors when the control is disabled.
            using (GraphicsPath p = ThemeColors.RoundRect(outer, outer.Height / 2))
            using (SolidBrush fill = new SolidBrush(ThemeColors.Dim(ThemeColors.Dark ? Color.FromArgb(32, 32, 44) : Color.FromArgb(236, 237, 243), Enabled)))
            using (Pen border = new Pen(ThemeColors.Dim(ThemeColors.Dark ? Color.FromArgb(52, 52, 68) : Color.FromArgb(222, 224, 236), Enabled))) {
                g.FillPath(fill, p);
                g.DrawPath(border, p);
            }
            // An empty control still draws its empty track before returning here.
            if (items.Length == 0) { return; }
            int pad = ThemeColors.S(3);
            int usableW = Width - pad * 2;
            for (int i = 0; i < items.Length; i++) {
                // Segment edges come from integer division of the shared width, so segments touch
                // with no gaps. For example, usableW = 100 with three items gives edges 0, 33, 66
                // and 100, that is widths 33, 33 and 34.
                int x1 = pad + (i * usableW / items.Length);
                int x2 = pad + ((i + 1) * usableW / items.Length);
                Rectangle seg = new Rectangle(x1, pad, x2 - x1, Height - pad * 2);
                bool sel = i == selectedIndex;
                // A selected segment never shows the hover tint, and a disabled control shows only
                // the selection.
                bool hov = i == hoverIndex && !sel && Enabled;
                if (sel)
                using (GraphicsPath p = ThemeColors.RoundRect(seg, seg.Height / 2))
                using (SolidBrush b = new SolidBrush(ThemeColors.Dark ? ThemeColors.CPink : Color.FromArgb(133, 87, 244)))
                    g.FillPath(b, p);
                else if (hov)
                using (GraphicsPath p = ThemeColors.RoundRect(seg, seg.Height / 2))
                using (SolidBrush b = new SolidBrush(ThemeColors.Tint(ThemeColors.CText, ThemeColors.Dark ? 16 : 10)))
                    g.FillPath(b, p);
                Font fnt = ThemeColors.F("Segoe UI Semibold", 8.75f);
                Color color = sel ? Color.White : (ThemeColors.Dark ? Color.FromArgb(180, 184, 200) : Color.FromArgb(60, 65, 85));
                TextRenderer.DrawText(g, items[i], fnt, seg, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>
    /// The main settings window. Each page keeps its own option lists (opts10/nav10 and
    /// opts11/nav11), and only the lists for the running Windows version are compared, written or
    /// reset.
    /// </summary>
    public class OptionsDialog : Form {

        protected override CreateParams CreateParams {
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x02000000; return cp; }
        }
        private HeaderPanel header;
        private ToolbarPanel toolbar; private Panel footer;
        private BodyPanel pageW10, pageW11, pageType;
        private UnavailableTabOverlay unavailableOverlay;
        private TabStrip tabs;
        private ThumbnailSelector thumbStyle, thumbMenu;
        private Segmented sizeSeg;
        private ToggleSwitch w7on10;
        private Card classicCard;
        private PillButton btnOK, btnApply, btnCancel, btnRestart, btnReload;
        private StatusDot statusDot;
        private Label statusText;
        private StatusBadge micaBadge;
        private RegOpt micaOption;        // the "Visual effects" Mica toggle
        private Card micaCard;            // its card (hosts the status badge)
        private System.Windows.Forms.Timer uiStatusTimer;
        private readonly List<RegOpt> opts10 = new List<RegOpt>();
        private readonly List<RegOpt> opts11 = new List<RegOpt>();
        private readonly List<NavOpt> nav10 = new List<NavOpt>();
        private readonly List<NavOpt> nav11 = new List<NavOpt>();
        private readonly List<ChoiceOpt> ch11 = new List<ChoiceOpt>();
        private FontPicker fontPick;
        private Label previewLbl;
        private ToggleSwitch[] typeToggles;
        private static readonly int[] TypeSizes = { 8, 9, 10, 11, 12 };
        /// <summary>
        /// Baselines for the Typography page, compared by TypoChanged and moved forward only after
        /// a typography apply that did not fail.
        /// </summary>
        private string initFace; private int initPt; private bool[] initTypeToggles;
        private int initStyle, initMenu; private bool initW7on10;
        private readonly ToolTip tip = new ToolTip();
        private readonly List<CustomUiItem> customItems = new List<CustomUiItem>();
        private ColumnPanel customCol10, customCol11;
        /// <summary>
        /// Set while one custom-item toggle copies its state to its twin on the other page, so the
        /// twin's change handler does not copy it back.
        /// </summary>
        private bool syncingCustom;

        /// <summary>
        /// One custom navigation entry shown on both pages. IsNew marks entries not yet written,
        /// and Deleted marks saved entries that will be removed on the next Apply. Box10 and Box11
        /// are null when that page has no row for the entry.
        /// </summary>
        private sealed class CustomUiItem {
            public CustomNavigation.Item Item;
            public bool IsNew, Deleted;
            public ToggleSwitch Box10, Box11;
        }

        public OptionsDialog() {
            InitializeComponent();
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            ThemeColors.ApplyWindowTheme(Handle);
        }

        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            // The timer is assigned near the end of InitializeComponent, so a null timer means
            // construction is still running and the controls may not exist yet. Only the two
            // listed message numbers trigger a theme check.
            if (uiStatusTimer != null && !IsDisposed && !Disposing &&
                (m.Msg == NativeMethods.WM_SETTINGCHANGE || m.Msg == 0x031A))
                RefreshSystemTheme();
        }

        protected override void OnActivated(EventArgs e) {
            base.OnActivated(e);
            if (uiStatusTimer != null && !IsDisposed && !Disposing) RefreshSystemTheme();
        }

        static void RecolorControls(Control control, Color[] oldColors, Color[] newColors,
            Color oldBlue, Color oldAccent) {
            // Walks the control tree depth-first. A color is assigned only when the remapped value
            // differs, so controls whose colors are not in the old palette are left alone.
            if (control.IsDisposed) return;
            Color background = ThemeColors.RemapControlColor(control.BackColor, oldColors, newColors);
            Color foreground = ThemeColors.RemapControlColor(control.ForeColor, oldColors, newColors);
            if (background.ToArgb() != control.BackColor.ToArgb()) control.BackColor = background;
            if (foreground.ToArgb() != control.ForeColor.ToArgb()) control.ForeColor = foreground;
            StatusDot dot = control as StatusDot;
            // Dots and badges are recolored only while they still show the old blue or accent. A
            // red error dot or badge therefore keeps its red after the theme changes.
            if (dot != null && dot.DotColor.ToArgb() == oldBlue.ToArgb()) dot.DotColor = ThemeColors.CBlue;
            StatusBadge badge = control as StatusBadge;
            if (badge != null && badge.BadgeColor.ToArgb() == oldAccent.ToArgb()) badge.BadgeColor = ThemeColors.Accent;
            foreach (Control child in control.Controls) RecolorControls(child, oldColors, newColors, oldBlue, oldAccent);
            control.Invalidate();
        }

        void RefreshSystemTheme() {
            // The old palette and the old blue and accent must be captured before
            // RefreshIfChanged, which replaces them; nothing is done unless that call reports a
            // change.
            Color[] oldColors = ThemeColors.ThemeControlColors();
            Color oldBlue = ThemeColors.CBlue, oldAccent = ThemeColors.Accent;
            if (!ThemeColors.RefreshIfChanged()) return;
            Color[] updatedColors = ThemeColors.ThemeControlColors();
            List<Form> forms = new List<Form>();
            // The open forms are copied into a list first, so the recoloring loop never enumerates
            // the live collection.
            foreach (Form form in Application.OpenForms) forms.Add(form);
            foreach (Form form in forms) {
                if (form.IsDisposed) continue;
                RecolorControls(form, oldColors, updatedColors, oldBlue, oldAccent);
                if (form.IsHandleCreated) ThemeColors.ApplyWindowTheme(form.Handle);
                form.Invalidate(true);
            }
            // After recoloring, the visible overlay captures the page it covers again.
            if (unavailableOverlay != null && unavailableOverlay.Visible)
                unavailableOverlay.CapturePage(tabs.SelectedIndex == 0 ? pageW10 : pageW11);
        }

        /// <summary>
        /// Sizes the window to a scaled 1060 px wide and at most 900 px tall, leaving 40 px of the
        /// working area free on the screen under the cursor, and stacks header, toolbar, the three
        /// page panels, the overlay and the footer. Custom items are loaded before the pages are
        /// built, because both navigation columns create a row per item. Only the running OS's page
        /// stays enabled, the 1.5 s timer starts last, and UpdateDirty then sets the initial Apply
        /// state.
        /// </summary>
        private void InitializeComponent() {
            Text = "ValmeLia";
            Icon = Icon.ExtractAssociatedIcon(ShellHelper.MyExe);
            AutoScaleMode = AutoScaleMode.None; DoubleBuffered = true; FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = true; StartPosition = FormStartPosition.CenterScreen;
            Font = ThemeColors.F("Segoe UI", 9.5f);
            BackColor = ThemeColors.CBar; ForeColor = ThemeColors.CText;

            Screen scr = Screen.FromPoint(Cursor.Position);
            int W = ThemeColors.S(1060); int hH = 94, tbH = 42; int footH = 68;
            int H = Math.Min(ThemeColors.S(900), scr.WorkingArea.Height - ThemeColors.S(40)); ClientSize = new Size(W, H);
            hH = ThemeColors.S(hH); tbH = ThemeColors.S(tbH); footH = ThemeColors.S(footH);

            header = new HeaderPanel { Left = 0, Top = 0, Width = W, Height = hH, Logo = ThemeColors.LoadLogo() };
            Label title = new Label { Text = "ValmeLia", Font = ThemeColors.F("Segoe UI Semibold", 15f), ForeColor = ThemeColors.CText, BackColor = Color.Transparent, Left = ThemeColors.S(96), Top = ThemeColors.S(17), Height = ThemeColors.S(28), AutoSize = true };
            btnReload = new PillButton(ThemeColors.Glyph(0xE777), false, 26) { IconOnly = true, IconSize = 7f, Height = ThemeColors.S(26) };
            btnReload.Left = W - ThemeColors.S(26) - btnReload.Width; btnReload.Top = (hH - btnReload.Height) / 2;
            tip.SetToolTip(btnReload, "Reset to Windows defaults (loads them into the window; press Apply to use them)");
            var winBadge = new StatusBadge(ShellHelper.WinVersionLabel(), ThemeColors.CGreen, null);
            winBadge.Neutral = true;
            winBadge.Left = btnReload.Left - ThemeColors.S(12) - winBadge.Width; winBadge.Top = (hH - winBadge.Height) / 2;
            int titleW = TextRenderer.MeasureText(title.Text, title.Font).Width;
            var site = new LinkChip("studio.example", "https://www.studio.example/") { Left = title.Left + titleW + ThemeColors.S(12), Top = title.Top + ThemeColors.S(3) };
            tip.SetToolTip(site, "Open https://www.studio.example/");
            Label desc = new Label { Text = "Customize Windows File Explorer navigation, layout, context menus and visuals", Font = ThemeColors.F("Segoe UI", 9f), ForeColor = ThemeColors.CSub, BackColor = Color.Transparent, Left = ThemeColors.S(96), Top = ThemeColors.S(54), Height = ThemeColors.S(20), Width = Math.Max(ThemeColors.S(200), winBadge.Left - ThemeColors.S(110)) };
            header.Controls.Add(title); header.Controls.Add(site); header.Controls.Add(desc); header.Controls.Add(winBadge); header.Controls.Add(btnReload);
            Controls.Add(header);

            toolbar = new ToolbarPanel { Left = 0, Top = hH, Width = W, Height = tbH };
            int groupX = (W - ThemeColors.S(1008)) / 2;
            tabs = new TabStrip(new string[] { "Windows 10", "Windows 11", "Typography" }, new string[] { ThemeColors.Glyph(0xE8B7), ThemeColors.Glyph(0xE8B7), ThemeColors.Glyph(0xE8D2) });
            tabs.Left = groupX; tabs.Top = (tbH - tabs.Height) / 2;
            tabs.SelectedChanged += delegate {
                pageW10.Visible = tabs.SelectedIndex == 0;
                pageW11.Visible = tabs.SelectedIndex == 1;
                pageType.Visible = tabs.SelectedIndex == 2;
                UpdateUnavailableOverlay();
            };
            toolbar.Controls.Add(tabs);
            Controls.Add(toolbar);

            int bodyTop = hH + tbH;
            int bodyH = H - bodyTop - footH;
            pageW10 = new BodyPanel { Left = 0, Top = bodyTop, Width = W, Height = bodyH, AutoScroll = true };
            pageW11 = new BodyPanel { Left = 0, Top = bodyTop, Width = W, Height = bodyH, AutoScroll = true };
            pageType = new BodyPanel { Left = 0, Top = bodyTop, Width = W, Height = bodyH, AutoScroll = true, Visible = false };
            Controls.Add(pageW10); Controls.Add(pageW11); Controls.Add(pageType);
            unavailableOverlay = new UnavailableTabOverlay();
            Controls.Add(unavailableOverlay);

            footer = new Panel { Left = 0, Top = H - footH, Width = W, Height = footH, BackColor = ThemeColors.CBar };
            footer.Paint += delegate (object o, PaintEventArgs e) {
                using (Pen pen = new Pen(ThemeColors.CBorder)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            statusDot = new StatusDot { Left = groupX, Top = (footH - ThemeColors.S(14)) / 2, BackColor = ThemeColors.CBar };
            statusText = new Label { Text = "Ready", Font = ThemeColors.F("Segoe UI Semibold", 9f), ForeColor = ThemeColors.CText, BackColor = ThemeColors.CBar, Left = groupX + ThemeColors.S(22), Top = (footH - ThemeColors.S(20)) / 2, Width = ThemeColors.S(440), Height = ThemeColors.S(22), TextAlign = ContentAlignment.MiddleLeft };
            footer.Controls.Add(statusDot); footer.Controls.Add(statusText);
            btnCancel = new PillButton("Cancel", false, 84) { TextOnly = true };
            btnApply = new PillButton("Apply", false, 88);
            btnOK = new PillButton("OK", true, 84);
            btnRestart = new PillButton("Restart Explorer", false, 160) { IconGlyph = ThemeColors.Glyph(0xE72C) };
            int rx = W - groupX;
            btnCancel.Left = rx - btnCancel.Width; rx = btnCancel.Left - ThemeColors.S(10);
            btnApply.Left = rx - btnApply.Width; rx = btnApply.Left - ThemeColors.S(10);
            btnOK.Left = rx - btnOK.Width; rx = btnOK.Left - ThemeColors.S(10);
            btnRestart.Left = rx - btnRestart.Width;
            foreach (PillButton b in new PillButton[] { btnRestart, btnOK, btnApply, btnCancel }) { b.Height = ThemeColors.S(38); b.Top = (footH - b.Height) / 2; footer.Controls.Add(b); }
            Controls.Add(footer);
            btnOK.Click += delegate { ApplyChanges(true); };
            btnApply.Click += delegate { ApplyChanges(false); };
            btnCancel.Click += delegate { Close(); };
            btnRestart.Click += delegate { RestartClicked(); };
            btnReload.Click += delegate { ResetToDefaults(); };

            try {
                foreach (CustomNavigation.Item item in CustomNavigation.Load())
                    customItems.Add(new CustomUiItem { Item = item });
            } catch (Exception ex) {
                SetStatus("Could not load custom navigation items: " + ex.Message, ThemeColors.CRed);
            }

            BuildWin11Page(); BuildWin10Page(); BuildTypePage();
            if (!ShellHelper.IsWin11) pageW11.Enabled = false; else pageW10.Enabled = false;
            tabs.SelectedIndex = ShellHelper.IsWin11 ? 1 : 0;
            pageW10.Visible = !ShellHelper.IsWin11; pageW11.Visible = ShellHelper.IsWin11; pageType.Visible = false;

            // Poll so the window follows the Windows light/dark setting and the Mica status stays current.
            uiStatusTimer = new System.Windows.Forms.Timer { Interval = 1500 };
            uiStatusTimer.Tick += delegate {
                RefreshSystemTheme();
                if (ShellHelper.IsWin11) UpdateMicaStatus();
            };
            uiStatusTimer.Start();
            FormClosed += delegate { uiStatusTimer.Stop(); uiStatusTimer.Dispose(); };

            UpdateDirty();
        }

        void UpdateUnavailableOverlay() {
            if (unavailableOverlay == null || tabs == null) return;
            // The overlay covers a page only when the selected tab belongs to the other Windows
            // version; the Typography tab and the matching tab hide it.
            if (tabs.SelectedIndex == 0 && ShellHelper.IsWin11) {
                unavailableOverlay.ShowFor(pageW10, "Windows 10", "Windows 11");
                return;
            }
            if (tabs.SelectedIndex == 1 && !ShellHelper.IsWin11) {
                unavailableOverlay.ShowFor(pageW11, "Windows 11", "Windows 10");
                return;
            }
            unavailableOverlay.HideOverlay();
        }

        /// <summary>
        /// Every toggle made here refreshes the Apply state whenever it changes.
        /// </summary>
        private ToggleSwitch CreateToggle(bool val) {
            ToggleSwitch sw = new ToggleSwitch { Checked = val };
            sw.CheckedChanged += delegate { UpdateDirty(); };
            return sw;
        }

        private void OptRow(Card card, List<RegOpt> list, RegOpt opt, string desc, Control below) {
            // The registry value read at build time becomes both the baseline and the starting
            // toggle state; the option is added to the page's list, which ApplyChanges and
            // ResetToDefaults walk.
            opt.Initial = opt.Read(); opt.Box = CreateToggle(opt.Initial);
            list.Add(opt); card.Row(opt.Text, desc, opt.Box, below);
        }

        private void OptTile(ColumnPanel col, List<RegOpt> list, RegOpt opt) {
            opt.Initial = opt.Read(); opt.Box = CreateToggle(opt.Initial);
            list.Add(opt); col.Tile(opt.Text, opt.Box);
        }

        private void NavTile(ColumnPanel col, List<NavOpt> list, int idx) {
            // NavItems is a two-column table: column 0 is the display name and column 1 the CLSID.
            // The baseline is whether that CLSID is hidden right now.
            NavOpt o = new NavOpt { Clsid = ShellHelper.NavItems[idx, 1], Initial = ShellHelper.IsNavHidden(ShellHelper.NavItems[idx, 1]) };
            o.Box = CreateToggle(o.Initial);
            list.Add(o); col.Tile("Hide " + ShellHelper.NavItems[idx, 0], o.Box);
        }

        private void AddCustomHeader(ColumnPanel col) {
            PillButton add = new PillButton("Add more", true, 78) {
                Height = ThemeColors.S(26),
                KeepAccentOnHover = true,
                BackgroundInset = 2,
                Font = ThemeColors.F("Segoe UI Semibold", 8.5f),
                AccessibleName = "Add a custom file or folder"
            };
            tip.SetToolTip(add, "Add a custom file or folder");
            add.Click += delegate { AddCustomItem(); };
            col.SetHeaderButton(add);
        }

        private void AddCustomRow(ColumnPanel col, CustomUiItem entry, bool windows11) {
            // Entries added in this session start switched on; saved entries show their stored
            // enabled state.
            bool isChecked = entry.IsNew || entry.Item.InitialEnabled;
            ToggleSwitch toggle = CreateToggle(isChecked);
            PillButton remove = new PillButton(ThemeColors.Glyph(0xE74D), false, 28) {
                Height = ThemeColors.S(28),
                IconOnly = true,
                IconSize = 9f,
                AccessibleName = "Remove " + entry.Item.Name
            };
            if (windows11) entry.Box11 = toggle; else entry.Box10 = toggle;
            toggle.CheckedChanged += delegate {
                // Checking syncingCustom stops the echo: setting other.Checked raises the twin's
                // handler, which returns at once. The try/finally clears the flag even if a
                // handler throws.
                if (syncingCustom) return;
                syncingCustom = true;
                try {
                    ToggleSwitch other = windows11 ? entry.Box10 : entry.Box11;
                    if (other != null && other.Checked != toggle.Checked) other.Checked = toggle.Checked;
                } finally { syncingCustom = false; }
                UpdateDirty();
            };
            remove.Click += delegate { RemoveCustomItem(entry); };
            tip.SetToolTip(toggle, entry.Item.Path);
            tip.SetToolTip(remove, "Remove this entry after Apply. The original file or folder is not deleted.");
            string label = "Show " + (entry.Item.IsFile ? "file: " : "") + entry.Item.Name;
            col.Tile(label, toggle, remove);
        }

        private void AddCustomItem() {
            using (CustomPathDialog dialog = new CustomPathDialog()) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                CustomNavigation.Item item = dialog.SelectedItem;
                // Paths are compared without trailing slashes and ignoring case, so "C:\Data\" and
                // "c:\data" count as the same. Entries marked Deleted are skipped, so a path
                // removed but not yet applied can be added again.
                foreach (CustomUiItem existing in customItems) {
                    if (!existing.Deleted && string.Equals(existing.Item.Path.TrimEnd('\\', '/'),
                        item.Path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) {
                        MessageBox.Show(this, "This file or folder is already in the Add Items list.",
                            "ValmeLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                CustomUiItem entry = new CustomUiItem { Item = item, IsNew = true };
                customItems.Add(entry);
                AddCustomRow(customCol10, entry, false);
                AddCustomRow(customCol11, entry, true);
                UpdateDirty();
            }
        }

        private void RemoveCustomItem(CustomUiItem entry) {
            // An unsaved entry is dropped from the list because nothing has been written for it. A
            // saved one stays in the list as Deleted so ApplyCustomItems can remove it from the
            // registry.
            if (entry.IsNew) customItems.Remove(entry);
            else entry.Deleted = true;
            if (entry.Box10 != null) { customCol10.RemoveTile(entry.Box10); entry.Box10 = null; }
            if (entry.Box11 != null) { customCol11.RemoveTile(entry.Box11); entry.Box11 = null; }
            UpdateDirty();
        }

        private bool CustomItemsChanged() {
            foreach (CustomUiItem entry in customItems) {
                if (entry.IsNew || entry.Deleted) return true;
                // Only the toggle on the running OS's page counts. An entry without a row on that
                // page counts as changed only when it is new or deleted.
                ToggleSwitch toggle = ShellHelper.IsWin11 ? entry.Box11 : entry.Box10;
                if (toggle != null && toggle.Checked != entry.Item.InitialEnabled) return true;
            }
            return false;
        }

        private void ApplyCustomItems() {
            // Removed entries are collected and taken out after the loop, because the list cannot
            // change while foreach is enumerating it.
            List<CustomUiItem> removed = new List<CustomUiItem>();
            foreach (CustomUiItem entry in customItems) {
                try {
                    if (entry.Deleted) {
                        // When Delete throws, the entry is not added to removed and stays Deleted,
                        // so it is tried again on the next Apply.
                        if (!entry.IsNew) CustomNavigation.Delete(entry.Item);
                        removed.Add(entry);
                        continue;
                    }
                    ToggleSwitch toggle = ShellHelper.IsWin11 ? entry.Box11 : entry.Box10;
                    bool enabled = toggle != null && toggle.Checked;
                    if (entry.IsNew) {
                        CustomNavigation.Add(entry.Item, enabled);
                        entry.IsNew = false;
                        entry.Item.InitialEnabled = enabled;
                    } else if (enabled != entry.Item.InitialEnabled) {
                        CustomNavigation.SetEnabled(entry.Item, enabled);
                        entry.Item.InitialEnabled = enabled;
                    }
                } catch (Exception ex) {
                    // Each entry fails on its own and the loop goes on. A failed Add leaves IsNew
                    // true, so the entry still counts as changed and Apply stays enabled.
                    ShellHelper.LogErr("Custom item " + entry.Item.Name, ex);
                }
            }
            foreach (CustomUiItem entry in removed) customItems.Remove(entry);
        }

        /// <summary>A ChoiceOpt tile: label + a segmented picker in a column.</summary>
        private void ChoiceTile(ColumnPanel col, ChoiceOpt opt, string tooltip) {
            // The baseline is the index ReadFn returns; an index outside the items is clamped by
            // Segmented, which can leave the picker and the baseline different at start.
            opt.Initial = opt.ReadFn();
            opt.Seg = new Segmented(opt.Items, 54); opt.Seg.SelectedIndex = opt.Initial;
            opt.Seg.SelectedChanged += delegate { UpdateDirty(); };
            ch11.Add(opt);
            if (tooltip != null) tip.SetToolTip(opt.Seg, tooltip);
            col.Tile(opt.Text, opt.Seg);
        }

        //=============================== layout helpers =================================

        private void PlaceRow(Panel page, ref int y, params Card[] cards) {
            // Every card in the row gets the height of the tallest one.
            int h = 0;
            foreach (Card c in cards) if (c.Height > h) h = c.Height;
            // Cards are assumed to be a scaled 496 px wide with a 16 px gap. For two cards the row
            // is 1008 px, centred in the page.
            int tw = ThemeColors.S(496) * cards.Length + ThemeColors.S(16) * Math.Max(0, cards.Length - 1);
            int start = (page.Width - tw) / 2;
            for (int i = 0; i < cards.Length; i++) {
                cards[i].Height = h;
                cards[i].Left = start + i * (ThemeColors.S(496) + ThemeColors.S(16));
                cards[i].Top = y; page.Controls.Add(cards[i]);
            }
            y += h + ThemeColors.S(16);
        }

        private void PlaceWide(Panel page, ref int y, Card w) {
            int left = (page.Width - w.Width) / 2;
            w.Left = left; w.Top = y; page.Controls.Add(w);
            int previousHeight = w.Height;
            // previousHeight lives in the closure and follows the card's latest height. This lets
            // a card that grows or shrinks push every control starting at or below its old bottom
            // edge down or up by the difference.
            w.SizeChanged += delegate {
                int delta = w.Height - previousHeight;
                if (delta != 0) {
                    // The boundary uses the height from before the resize. Using the new height
                    // would miss controls that the card now overlaps.
                    int boundary = w.Top + previousHeight;
                    foreach (Control control in page.Controls) {
                        if (!ReferenceEquals(control, w) && control.Top >= boundary) control.Top += delta;
                    }
                    previousHeight = w.Height;
                }
            };
            y += w.Height + ThemeColors.S(16);
        }

        private void BindResizableRow(Panel page, params Card[] cards) {
            // Must be called after PlaceRow, because the starting height and cards[0].Top are the
            // row's settled height and position.
            int previousHeight = cards[0].Height;
            EventHandler resizeRow = delegate {
                int target = 0;
                foreach (Card card in cards) target = Math.Max(target, card.ContentHeight);
                int delta = target - previousHeight;
                // All cards share cards[0]'s top. For example, a row 300 px tall whose content
                // grows to 340 gets delta 40, and every non-row control whose top is at or below
                // top + 300 moves down 40.
                int boundary = cards[0].Top + previousHeight;
                foreach (Card card in cards) card.Height = target;
                if (delta != 0) {
                    foreach (Control control in page.Controls) {
                        bool isRow = false;
                        foreach (Card card in cards) if (ReferenceEquals(control, card)) { isRow = true; break; }
                        if (!isRow && control.Top >= boundary) control.Top += delta;
                    }
                }
                previousHeight = target;
            };
            // One handler serves every card in the row, so a content change in either card resizes
            // the whole row.
            foreach (Card card in cards) card.ContentHeightChanged += resizeRow;
        }

        /// <summary>A compact colored status line that only appears when a stored result exists.
        /// Returns null otherwise, so a healthy system shows no badge at all.</summary>
        private StatusBadge MakeChip(string name, string okText, bool showWhenOk) {
            // The stored value must be a DWORD; a missing or non-integer value gives no badge.
            object v = Registry.GetValue(SettingsKey, name, null);
            if (!(v is int)) return null;
            // Zero means success and shows a badge only when showWhenOk is set. Any other value is
            // shown as eight hex digits, for example 5 becomes "0x00000005".
            if ((int)v == 0) return showWhenOk ? new StatusBadge("Status: " + okText, ThemeColors.Accent, null) : null;
            return new StatusBadge("Status: Windows refused the change (0x" +
                ((int)v).ToString("X8") + ")", ThemeColors.CRed, null);
        }

        private void UpdateMicaStatus() {
            // Does nothing until BuildWin11Page has set the badge, the option, its toggle and the
            // card, so calls before that point are harmless.
            if (micaBadge == null || micaOption == null || micaOption.Box == null || micaCard == null) return;
            object last = null;
            try { last = Registry.GetValue(SettingsKey, "MicaLastResult", null); } catch { }
            // A failed registry read leaves last as null, and that null is passed on to
            // MicaErrorStatus.
            string msg = ShellHelper.MicaErrorStatus(micaOption.Box.Checked, micaOption.Initial, ShellHelper.WinBuild, last);
            if (msg != null) {
                micaBadge.Text = msg;
                micaBadge.BadgeColor = ThemeColors.CRed;
                // The badge is widened to fit the message plus a scaled 32 px. Showing or hiding
                // goes through the card, which can change the card's height and so move the
                // controls below.
                micaBadge.Width = TextRenderer.MeasureText(msg,
                    ThemeColors.F("Segoe UI Semibold", 8f)).Width + ThemeColors.S(32);
                micaBadge.Invalidate();
            }
            micaCard.SetOptionalStatusVisible(msg != null);
        }

        private Card CreateThisPcCard(List<RegOpt> list) {
            Card c = new Card(ThemeColors.Glyph(0xE770), "This PC", "Special user directories & virtual namespaces",
                ThemeColors.Accent, 496);
            OptRow(c, list, ShellHelper.ThisPcOpt(),
                "Desktop, Documents, Downloads, Music, Pictures and Videos. Applies to all users and asks for administrator permission.",
                null);
            c.Free(new FolderBox(), ThemeColors.S(96));
            return c;
        }

        //=============================== page builders =================================

        private void BuildWin11Page() {
            int y = ThemeColors.S(16);
            bool ribbonEnabled, contextMenuEnabled;
            ShellHelper.ReadStyleState(out ribbonEnabled, out contextMenuEnabled);
            // The override only counts while the ribbon style is on. The three states map to
            // layout indices: override → 0 (Windows 7), ribbon → 1 (Windows 10), neither → 2
            // (Windows 11).
            bool ribbonOverride = ribbonEnabled && ShellHelper.RibbonOverrideActive();

            Card cardStyle = new Card(ThemeColors.Glyph(0xE8B7), "File Explorer style",
                "Ribbon bar and window chrome configuration", ThemeColors.Accent, 496);
            initStyle = ribbonOverride ? 0 : ribbonEnabled ? 1 : 2;
            thumbStyle = new ThumbnailSelector(); thumbStyle.AddItem("Windows 7", "Command bar", "opt_w7_exp.png"); thumbStyle.AddItem("Windows 10", "Ribbon", "opt_w10_exp.png"); thumbStyle.AddItem("Windows 11", "Modern bar", "opt_w11_exp.png"); thumbStyle.SelectedIndex = initStyle;
            thumbStyle.SelectedChanged += delegate { UpdateDirty(); UpdateClassic(); };
            cardStyle.Section("Explorer layout", thumbStyle, ThemeColors.S(186));
            cardStyle.Note("Windows 7 uses classic command bar; Windows 11 uses modern lightweight bar.");

            // The Mica option and its card are kept in fields before OptRow runs. UpdateMicaStatus
            // and ApplyChanges find the option through micaOption.
            RegOpt mica = ShellHelper.MicaOpt();
            micaOption = mica;
            micaBadge = new StatusBadge("Status: Last Mica operation failed", ThemeColors.CRed, null);
            micaCard = cardStyle;
            OptRow(cardStyle, opts11, mica, "Increases window contrast and snappiness.", null);
            cardStyle.AddOptionalStatus(micaBadge);
            // The status follows every flip of the toggle, because MicaErrorStatus gets the
            // checked state and the baseline.
            mica.Box.CheckedChanged += delegate { UpdateMicaStatus(); };
            UpdateMicaStatus();

            Card cardMenu = new Card(ThemeColors.Glyph(0xE8FD), "Right-click menu",
                "Context menu style and shell extensions", ThemeColors.Accent, 496);
            // Menu index 0 is the classic menu and is chosen when the context-menu setting reads
            // true.
            initMenu = contextMenuEnabled ? 0 : 1;
            thumbMenu = new ThumbnailSelector(); thumbMenu.AddItem("Windows 10", "Classic full menu", "opt_w10_menu.png"); thumbMenu.AddItem("Windows 11", "Modern Fluent acrylic", "opt_w11_menu.png"); thumbMenu.SelectedIndex = initMenu;
            thumbMenu.SelectedChanged += delegate { UpdateDirty(); };
            cardMenu.Section("Menu style", thumbMenu, ThemeColors.S(186));
            cardMenu.Note("Windows 10 shows full context menu instantly without delay.");
            OptRow(cardMenu, opts11, ShellHelper.TakeOwnershipOpt(), "Adds quick Take Ownership entry for files & folders.", null);

            PlaceRow(pageW11, ref y, cardStyle, cardMenu);
            // Binding comes after placement, so the row's equalised height is the starting point
            // for later resizes.
            BindResizableRow(pageW11, cardStyle, cardMenu);

            ColumnsCard cardNav = new ColumnsCard(ThemeColors.Glyph(0xE700), "Navigation pane",
                "Control side tree view visibility, pinned special folders, and order",
                ThemeColors.Accent, 1008);
            // Three scaled 314 px columns fit inside the 1008 px card; the Windows 10 page uses
            // two 480 px columns.
            int ccW = 314;
            ColumnPanel ccHide = new ColumnPanel(ThemeColors.Glyph(0xED1A), "Hide Items", ccW);
            NavTile(ccHide, nav11, 0); NavTile(ccHide, nav11, 1); NavTile(ccHide, nav11, 2); NavTile(ccHide, nav11, 3);
            ColumnPanel ccAdd = new ColumnPanel(ThemeColors.Glyph(0xE710), "Add Items", ccW);
            customCol11 = ccAdd;
            AddCustomHeader(ccAdd);
            foreach (RegOpt o in ShellHelper.NavAddOpts()) OptTile(ccAdd, opts11, o);
            foreach (CustomUiItem item in customItems) AddCustomRow(ccAdd, item, true);
            ColumnPanel ccOrder = new ColumnPanel(ThemeColors.Glyph(0xE8CB), "Order", ccW);
            // The tooltip appears only when NavPaneShowAllFolders is 1; otherwise it is null and
            // ChoiceTile sets no tooltip.
            string orderNote = ShellHelper.ReadDword(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                "NavPaneShowAllFolders", 0) == 1 ? "No effect while \"Show all folders\" is on in Folder Options." : null;
            ChoiceTile(ccOrder, ShellHelper.PosOpt("Home position", "{f874310e-b6b7-47dc-bc84-b9e6b38f5903}", 72), orderNote);
            ChoiceTile(ccOrder, ShellHelper.PosOpt("Gallery position", "{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}", 73), orderNote);
            cardNav.AddColumn(ccHide); cardNav.AddColumn(ccAdd); cardNav.AddColumn(ccOrder);
            PlaceWide(pageW11, ref y, cardNav);

            classicCard = new Card(ThemeColors.Glyph(0xE7C4), "Windows 7 / 10 style Explorer only", "Settings valid when Classic layout is activated", ThemeColors.Accent, 496);
            OptRow(classicCard, opts11, ShellHelper.StatusBarOpt(), "Display item count & size indicators in bottom footer.", null);
            RegOpt[] tweaks = ShellHelper.TweakOpts();
            OptRow(classicCard, opts11, tweaks[0], "Removes path/title text in header titlebar.",
                MakeChip("ThemeLastResult", "caption options applied", false));
            // The caption options read their last result from ThemeLastResult, and that badge
            // appears only after a failure.
            OptRow(classicCard, opts11, tweaks[1], "Removes folder icon from the window titlebar.", null);
            PlaceRow(pageW11, ref y, classicCard, CreateThisPcCard(opts11));
            // Sets the classic card's enabled state for the starting layout; after that it follows
            // thumbStyle changes.
            UpdateClassic();
        }

        private void BuildWin10Page() {
            int y = ThemeColors.S(16);
            Card cardStyle = new Card(ThemeColors.Glyph(0xE8B7), "File Explorer style",
                "Ribbon bar and window chrome configuration", ThemeColors.Accent, 496);
            // On Windows 10 the style is a single toggle, not a RegOpt. Its baseline is
            // initW7on10, which HasChanges and ApplyChanges use.
            initW7on10 = ShellHelper.RibbonOverrideActive();
            w7on10 = CreateToggle(initW7on10);
            cardStyle.Row("Windows 7 style", "Replaces the Windows 10 ribbon with the older command bar.", w7on10, null);

            Card cardMenu = new Card(ThemeColors.Glyph(0xE8FD), "Right-click menu", "Context menu style and shell extensions", ThemeColors.Accent, 496);
            OptRow(cardMenu, opts10, ShellHelper.TakeOwnershipOpt(), "Adds quick Take Ownership entry for files & folders.", null);
            PlaceRow(pageW10, ref y, cardStyle, cardMenu);

            ColumnsCard cardNav = new ColumnsCard(ThemeColors.Glyph(0xE700), "Navigation pane",
                "Control side tree view visibility and pinned special folders", ThemeColors.Accent, 1008);
            int ccW = 480;
            ColumnPanel ccHide = new ColumnPanel(ThemeColors.Glyph(0xED1A), "Hide Items", ccW);
            // Windows 10 lists only NavItems rows 2 and 3; rows 0 and 1 appear only on the Windows
            // 11 page.
            NavTile(ccHide, nav10, 2); NavTile(ccHide, nav10, 3);
            ColumnPanel ccAdd = new ColumnPanel(ThemeColors.Glyph(0xE710), "Add Items", ccW);
            customCol10 = ccAdd;
            AddCustomHeader(ccAdd);
            foreach (RegOpt o in ShellHelper.NavAddOpts()) OptTile(ccAdd, opts10, o);
            foreach (CustomUiItem item in customItems) AddCustomRow(ccAdd, item, false);
            cardNav.AddColumn(ccHide); cardNav.AddColumn(ccAdd);
            PlaceWide(pageW10, ref y, cardNav);

            Card cardWin = new Card(ThemeColors.Glyph(0xE7C4), "Explorer windows", "Title bar text and icon of Explorer windows", ThemeColors.Accent, 496);
            RegOpt[] tweaks = ShellHelper.TweakOpts();
            OptRow(cardWin, opts10, tweaks[0], "Removes path/title text in header titlebar.",
                MakeChip("ThemeLastResult", "caption options applied", false));
            OptRow(cardWin, opts10, tweaks[1], "Removes folder icon from the window titlebar.", null);
            PlaceRow(pageW10, ref y, cardWin, CreateThisPcCard(opts10));
        }

        private int CurrentSizePt() { return TypeSizes[sizeSeg.SelectedIndex]; }
        private static int IndexOfPt(int pt) {
            // Works because TypeSizes are consecutive whole points from 8 to 12: 11 pt gives index
            // 3, 14 pt gives 4 and 6 pt gives 0.
            int i = pt - TypeSizes[0];
            return Math.Max(0, Math.Min(TypeSizes.Length - 1, i));
        }

        private bool TypoChanged() {
            if (fontPick == null || sizeSeg == null) return false;
            // A system size outside 8 to 12 is compared through its clamped index. For example, a
            // 14 pt font shows as 12 and counts as unchanged until the user picks another size.
            if (fontPick.Value != initFace || sizeSeg.SelectedIndex != IndexOfPt(initPt)) return true;
            if (initTypeToggles != null && typeToggles != null)
                for (int i = 0; i < typeToggles.Length; i++) if (typeToggles[i].Checked != initTypeToggles[i]) return true;
            return false;
        }

        private void UpdatePreview() {
            if (previewLbl == null) return;
            Font f;
            // A face that cannot be created falls back to Segoe UI at the same size, so the
            // preview always has a usable font.
            try { f = ThemeColors.F(fontPick.Value, CurrentSizePt()); }
            catch { f = ThemeColors.F("Segoe UI", CurrentSizePt()); }
            previewLbl.Font = f;
            previewLbl.Text = "Aa Bb Cc   The quick brown fox jumps over the lazy dog.\n0123456789   ( ) { } [ ]   @ # & %";
            previewLbl.Invalidate();
        }

        private void BuildTypePage() {
            int y = ThemeColors.S(16);
            string face;
            int ptSize;
            TypographyHelper.GetCurrentFont(out face, out ptSize);
            // These baselines come from the system font; the area toggles below have no read-back
            // and always start on.
            initFace = face; initPt = ptSize;
            Card left = new Card(ThemeColors.Glyph(0xE8D2), "Font", "Choose any installed font and size", ThemeColors.Accent, 496);
            fontPick = new FontPicker { Value = face };
            fontPick.ValueChanged += delegate { UpdatePreview(); UpdateDirty(); };
            left.Row("Font", null, fontPick, null);
            sizeSeg = new Segmented(new string[] { "8", "9", "10", "11", "12" }, 42);
            sizeSeg.SelectedIndex = IndexOfPt(ptSize);
            sizeSeg.SelectedChanged += delegate { UpdatePreview(); UpdateDirty(); };
            left.Row("Size (pt)", null, sizeSeg, null);
            previewLbl = new Label { ForeColor = ThemeColors.CText, BackColor = ThemeColors.CCard, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            left.Free(previewLbl, ThemeColors.S(64));
            Label note = new Label { Text = "Windows 11's newer parts (Start menu, taskbar, Settings) keep their own font. To go back, use Reset to defaults, then Apply.", Font = ThemeColors.F("Segoe UI", 8.25f), ForeColor = ThemeColors.CSub, BackColor = ThemeColors.CCard };
            left.Free(note, ThemeColors.S(34));

            Card right = new Card(ThemeColors.Glyph(0xE771), "Use the font for", "Choose where the font is used", ThemeColors.Accent, 496);
            string[] areas = { "Icons and file names", "Menus", "Message boxes", "Window titles", "Status bars" };
            string[] areaTips = {
                "File names in Explorer and labels on the desktop.",
                null, null, null, null
            };
            typeToggles = new ToggleSwitch[areas.Length];
            for (int i = 0; i < areas.Length; i++) {
                // All five areas start switched on, so that all-on state becomes their baseline
                // below.
                typeToggles[i] = new ToggleSwitch { Checked = true };
                typeToggles[i].CheckedChanged += delegate { UpdateDirty(); };
                right.Row(areas[i], areaTips[i], typeToggles[i], null);
            }
            initTypeToggles = new bool[areas.Length];
            for (int i = 0; i < areas.Length; i++) initTypeToggles[i] = typeToggles[i].Checked;

            PlaceRow(pageType, ref y, left, right);
            UpdatePreview();
        }

        /// <summary>
        /// Classic-only settings are disabled while the modern Windows 11 layout (index 2) is
        /// selected.
        /// </summary>
        private void UpdateClassic() { if (classicCard != null && thumbStyle != null) classicCard.Enabled = thumbStyle.SelectedIndex != 2; }
        private List<RegOpt> ActiveOpts { get { return ShellHelper.IsWin11 ? opts11 : opts10; } }
        private List<NavOpt> ActiveNav { get { return ShellHelper.IsWin11 ? nav11 : nav10; } }

        /// <summary>
        /// Checks typography and custom items first, then only the controls for the running Windows
        /// version. The inactive page can never enable Apply.
        /// </summary>
        private bool HasChanges() {
            if (TypoChanged()) return true;
            if (CustomItemsChanged()) return true;
            if (ShellHelper.IsWin11) {
                if (thumbStyle.SelectedIndex != initStyle || thumbMenu.SelectedIndex != initMenu) return true;
                foreach (ChoiceOpt c in ch11) if (c.Seg.SelectedIndex != c.Initial) return true;
            } else {
                if (w7on10.Checked != initW7on10) return true;
            }
            // Every RegOpt and NavOpt in the active lists has a Box assigned by OptRow, OptTile or
            // NavTile, so no null check is needed.
            foreach (RegOpt o in ActiveOpts) if (o.Box.Checked != o.Initial) return true;
            foreach (NavOpt n in ActiveNav) if (n.Box.Checked != n.Initial) return true;
            return false;
        }

        private void UpdateDirty() {
            // Runs from constructors and handlers; until the footer buttons exist it does nothing.
            if (btnApply != null) { btnApply.Enabled = HasChanges(); btnApply.Invalidate(); }
        }

        private void SetStatus(string msg, Color color) {
            statusDot.DotColor = color; statusDot.Invalidate();
            statusText.Text = msg;
        }

        /// <summary>
        /// Only changes the controls; nothing is written until Apply. Windows 11 defaults are the
        /// modern layout (2), the modern menu (1) and the first position choice for each picker.
        /// </summary>
        private void ResetToDefaults() {
            if (ShellHelper.IsWin11) {
                thumbStyle.SelectedIndex = 2; thumbMenu.SelectedIndex = 1; foreach (ChoiceOpt c in ch11) c.Seg.SelectedIndex = 0;
            } else {
                w7on10.Checked = false;
            }
            foreach (RegOpt o in ActiveOpts) o.Box.Checked = o.DefaultOn;
            // Unchecked means not hidden, so every built-in navigation entry is shown again;
            // custom items are not touched.
            foreach (NavOpt n in ActiveNav) n.Box.Checked = false;
            fontPick.Value = "Segoe UI";
            sizeSeg.SelectedIndex = IndexOfPt(9);
            foreach (ToggleSwitch sw in typeToggles) sw.Checked = true;
            UpdateDirty();
            // Each control assignment above has already called UpdateDirty, and HasChanges tells
            // whether the defaults differ from what was loaded.
            if (HasChanges())
                SetStatus("Windows default settings loaded. Press Apply to use them.", ThemeColors.CBlue);
            else
                SetStatus("Everything already matches the Windows default settings.", ThemeColors.CBlue);
        }

        private void RestartClicked() {
            if (MessageBox.Show(this, "Restart Windows Explorer now?\n\nThe taskbar and desktop reload for a moment."
                + " Known Explorer locations are reopened where possible; tabs may not be restored.",
                "ValmeLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Cursor = Cursors.WaitCursor;
            // The run log is cleared before the restart and saved after it, so the saved log holds
            // only this restart's entries.
            try { ShellHelper.RunLog.Clear(); ShellHelper.RefreshExplorer(true); ShellHelper.SaveLog();
                  SetStatus("Explorer was restarted.", ThemeColors.CGreen); }
            catch (Exception ex) { SetStatus("Could not restart Explorer: " + ex.Message, ThemeColors.CRed); }
            Cursor = Cursors.Default;
        }

        private void ApplyChanges(bool close) {
            // With nothing changed, OK just closes and Apply does nothing; no log is written.
            if (!HasChanges()) { if (close) Close(); return; }
            ShellHelper.RunLog.Clear();
            bool needRestart = false, refresh = false, styleChanged = false, styleFailed = false, typoFailed = false;
            HashSet<RegOpt> failedRegOpts = new HashSet<RegOpt>();
            HashSet<NavOpt> failedNavOpts = new HashSet<NavOpt>();
            HashSet<ChoiceOpt> failedChoices = new HashSet<ChoiceOpt>();
            // The layout index is -1 on Windows 10, where the layout is not used.
            int style = ShellHelper.IsWin11 ? thumbStyle.SelectedIndex : -1;
            if (ShellHelper.IsWin11) {
                bool initEx, initContext;
                ShellHelper.ReadStyleState(out initEx, out initContext);
                // The current style is read again from the registry instead of from initStyle, so
                // a change made outside the window since it opened is also compared.
                bool initRibbonOverride = initEx && ShellHelper.RibbonOverrideActive();
                // Layouts 0 and 1 both need the ribbon style (ex); only layout 0 adds the override.
                // For example, moving from Windows 10 (1) to Windows 7 (0) changes only
                // ribbonOverride and still needs a restart.
                bool ex = (style <= 1), ribbonOverride = (style == 0), classicMenu = (thumbMenu.SelectedIndex == 0);
                if (ex != initEx || ribbonOverride != initRibbonOverride || classicMenu != initContext)
                    needRestart = styleChanged = true;
            } else if (w7on10.Checked != ShellHelper.RibbonOverrideActive()) {
                needRestart = styleChanged = true;
            }
            foreach (RegOpt o in ActiveOpts) {
                // Options marked RequiresExplorerRestart ask for a restart; others may only ask
                // for a reload, for some options only when switched off.
                if (o.Box.Checked != o.Initial && o.RequiresExplorerRestart) needRestart = true;
                if (o.Box.Checked != o.Initial && (o.NeedsRefresh || (!o.Box.Checked && o.OffNeedsRefresh))) refresh = true;
            }
            foreach (NavOpt n in ActiveNav) if (n.Box.Checked != n.Initial) refresh = true;
            if (ShellHelper.IsWin11)
                foreach (ChoiceOpt c in ch11) if (c.Seg.SelectedIndex != c.Initial && c.NeedsRefresh) refresh = true;
            if (TypoChanged()) refresh = true;
            if (CustomItemsChanged()) refresh = true;
            bool restartNow = false;
            if (needRestart) {
                DialogResult r = MessageBox.Show(this, "Some changes may need Windows Explorer to restart. Known locations reopen where possible; tabs may not be restored."
                    + "\n\nYes: apply and restart Explorer now"
                    + "\nNo: apply and reopen Explorer windows only"
                    + "\nCancel: go back",
                    "ValmeLia", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel returns before anything is written or logged; No applies and relies on
                // the reload path alone.
                if (r == DialogResult.Cancel) return;
                restartNow = (r == DialogResult.Yes);
            }

            Cursor = Cursors.WaitCursor;
            ShellHelper.Log(string.Format("Apply pressed: needRestart={0}, restartNow={1}, refresh={2}, win11={3}",
                needRestart, restartNow, refresh, ShellHelper.IsWin11));
            if (styleChanged) {
                // Both helpers may record a failure in the log instead of throwing, so the entries
                // added after logStart are searched for "FAILED" as well.
                int logStart = ShellHelper.RunLog.Count;
                try {
                    if (ShellHelper.IsWin11) {
                        ShellHelper.ApplyRibbonOverride(style == 0);
                        ShellHelper.SaveSettings(style <= 1, style == 2, thumbMenu.SelectedIndex == 0, thumbMenu.SelectedIndex == 1, false, false);
                    } else {
                        ShellHelper.ApplyRibbonOverride(w7on10.Checked);
                        ShellHelper.SaveSettings(false, false, false, false, false, false);
                    }
                }
                catch (Exception ex) { styleFailed = true; ShellHelper.LogErr("Explorer style", ex); }
                for (int i = logStart; i < ShellHelper.RunLog.Count; i++)
                    if (ShellHelper.RunLog[i].Contains("FAILED")) styleFailed = true;
            }
            foreach (RegOpt o in ActiveOpts) {
                if (o.Box.Checked != o.Initial) {
                    try {
                        // The previous Mica result is deleted before the write, so the status
                        // badge cannot show a result from an earlier attempt.
                        if (o == micaOption) ShellHelper.DeleteDword(SettingsKey, "MicaLastResult");
                        o.Write(o.Box.Checked);
                    } catch (Exception ex) { failedRegOpts.Add(o); ShellHelper.LogErr(o.Text, ex); }
                }
            }
            // Custom items are applied before the built-in navigation entries and report errors
            // only through the log.
            ApplyCustomItems();
            foreach (NavOpt n in ActiveNav) {
                if (n.Box.Checked != n.Initial) {
                    try { ShellHelper.SetNavHidden(n.Clsid, n.Box.Checked); }
                    catch (Exception ex) { failedNavOpts.Add(n); ShellHelper.LogErr("Navigation pane", ex); }
                }
            }
            if (ShellHelper.IsWin11) {
                foreach (ChoiceOpt c in ch11) if (c.Seg.SelectedIndex != c.Initial) {
                    try { c.WriteFn(c.Seg.SelectedIndex); }
                    catch (Exception ex) { failedChoices.Add(c); ShellHelper.LogErr(c.Text, ex); }
                }
            }

            if (TypoChanged()) {
                bool anyOn = false;
                foreach (ToggleSwitch sw in typeToggles) if (sw.Checked) anyOn = true;
                // With every area off there is nothing to apply, so this is recorded as a failure;
                // the FAILED log line makes it appear in the problems message.
                if (!anyOn) {
                    typoFailed = true;
                    ShellHelper.Log("FAILED  Typography: choose at least one place to use the font.");
                } else {
                    try {
                        TypographyHelper.ApplyTypography(fontPick.Value, CurrentSizePt(),
                            typeToggles[0].Checked, typeToggles[1].Checked, typeToggles[2].Checked,
                            typeToggles[3].Checked, typeToggles[4].Checked);
                        ShellHelper.Log(string.Format("Font '{0}' {1} pt applied", fontPick.Value, CurrentSizePt()));
                    }
                    catch (Exception ex) { typoFailed = true; ShellHelper.LogErr("Typography", ex); }
                }
            }

            bool wantWatcher = false;
            // The watcher runs if any active option stored under the app's own key reads on after
            // the writes. Reading the registry, not the toggles, means a failed write is not
            // counted.
            foreach (RegOpt o in ActiveOpts) if (o.Key == SettingsKey && o.Read()) { wantWatcher = true; break; }
            Watcher.SetWatcherRun(wantWatcher);
            if (wantWatcher) Watcher.StartWatcher();

            // Reload Explorer when a change needs it or a restart was asked for; restart it when
            // the user chose to.
            if (refresh || needRestart) {
                // A failed reload or restart is logged and the rest of the apply goes on.
                try { ShellHelper.RefreshExplorer(restartNow); }
                catch (Exception ex) { ShellHelper.LogErr("Refreshing Explorer", ex); }
            }
            ShellHelper.SaveLog();

            // Baselines advance only for what was written. A failed typography, option, nav entry,
            // choice or style keeps its old baseline, so it stays dirty and Apply stays enabled
            // for another try.
            if (!typoFailed) {
                initFace = fontPick.Value; initPt = CurrentSizePt();
                for (int i = 0; i < typeToggles.Length; i++) initTypeToggles[i] = typeToggles[i].Checked;
            }
            foreach (RegOpt o in ActiveOpts) if (!failedRegOpts.Contains(o)) o.Initial = o.Box.Checked;
            UpdateMicaStatus();
            foreach (NavOpt n in ActiveNav) if (!failedNavOpts.Contains(n)) n.Initial = n.Box.Checked;
            if (ShellHelper.IsWin11) {
                foreach (ChoiceOpt c in ch11) if (!failedChoices.Contains(c)) c.Initial = c.Seg.SelectedIndex;
                if (!styleFailed) { initStyle = thumbStyle.SelectedIndex; initMenu = thumbMenu.SelectedIndex; }
            } else if (!styleFailed) initW7on10 = w7on10.Checked;
            Cursor = Cursors.Default;
            UpdateDirty();

            string problems = string.Empty;
            // Collects every FAILED line from this apply, dropping the first 14 characters of
            // each.
            foreach (string line in ShellHelper.RunLog) if (line.Contains("FAILED")) problems += line.Substring(14) + "\n";
            // Failures come first, then whether a restart is still pending, then the kind of
            // refresh done; only the first matching status is shown.
            if (problems.Length > 0) {
                SetStatus("Some changes could not be applied. See details.", Color.FromArgb(196, 43, 28));
                MessageBox.Show(this, "Some changes could not be applied:\n\n" + problems + "\nDetails: " + ShellHelper.LogPath(), "ValmeLia");
            } else if (needRestart && !restartNow) {
                SetStatus("Applied. Restart Explorer to finish applying the changes.", Color.FromArgb(157, 93, 0));
            } else if (restartNow) {
                SetStatus("Applied. Explorer was restarted.", Color.FromArgb(16, 137, 62));
            } else if (refresh) {
                SetStatus("Applied. Explorer windows were closed and reopened.", Color.FromArgb(16, 137, 62));
            } else {
                SetStatus("Applied.", Color.FromArgb(16, 137, 62));
            }
            // OK closes the window only when nothing failed, so the user can still read the
            // failure details.
            if (close && problems.Length == 0) Close();
        }
    }
}
}
