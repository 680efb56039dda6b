/*
 * Holds the app-wide theme state: the DPI scale, the icon font family, and a light or dark palette
 * chosen from the user's Windows app-theme setting, along with shared drawing, font and image
 * helpers. The static constructor runs RefreshTheme once. Later, RefreshIfChanged re-reads only
 * the dark setting and swaps the palette, returning whether it switched. ThemeControlColors always
 * lists colors in the same order, so arrays taken before and after a switch pair up index by index
 * in RemapControlColor. S converts 96-DPI design pixels to device pixels for every layout, and
 * fonts and images are cached for the life of the process. RegOpt, ChoiceOpt and NavOpt pair a
 * setting with its stored value and its on-screen control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using ValmeLia.UI;

namespace ValmeLia.Core
{
    internal static class ThemeColors
    {
        /// <summary>
        /// Keys combine the family, the invariant size text and the style number. The cached Font
        /// objects are shared by every caller and nothing here disposes them, so callers must not
        /// dispose them either.
        /// </summary>
        static readonly Dictionary<string, Font> fontCache = new Dictionary<string, Font>();
        static Image cachedLogo;
        /// <summary>
        /// Keys ignore case, so "Logo.PNG" and "logo.png" share one entry.
        /// </summary>
        static readonly Dictionary<string, Image> imageCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ScaleFactor and IconFamily are set only by RefreshTheme. RefreshIfChanged leaves them
        /// untouched.
        /// </summary>
        public static float ScaleFactor { get; private set; }
        public static bool Dark { get; private set; }
        public static string IconFamily { get; private set; }
        public static Color CBlue { get; private set; }
        public static Color CIndigo { get; private set; }
        public static Color CPurple { get; private set; }
        public static Color CPink { get; private set; }
        public static Color CPinkDark { get; private set; }
        public static Color Accent { get; private set; }
        public static Color CGreen { get; private set; }
        public static Color CRed { get; private set; }
        public static Color CCard { get; private set; }
        public static Color CCardBorder { get; private set; }
        public static Color CBorder { get; private set; }
        public static Color CTile { get; private set; }
        public static Color CTileBorder { get; private set; }
        public static Color CText { get; private set; }
        public static Color CSub { get; private set; }
        public static Color CTrack { get; private set; }
        public static Color CKnobOff { get; private set; }
        public static Color CBar { get; private set; }
        public static Color[] CBody { get; private set; }
        public static Color[] CHead { get; private set; }
        static ThemeColors()
        {
            RefreshTheme();
        }
        public static void RefreshTheme()
        {
            // Scale and icon family are computed first. The palette is then built from a fresh
            // dark-mode read.
            ScaleFactor = CalculateScale();
            IconFamily = DetectIconFamily();
            SetPalette(DetectDarkTheme());
        }
        public static bool RefreshIfChanged()
        {
            bool dark = DetectDarkTheme();
            // Nothing is rebuilt when the setting matches the current palette, so the method
            // returns true only on an actual switch.
            if (dark == Dark) return false;
            SetPalette(dark);
            return true;
        }
        static void SetPalette(bool dark)
        {
            // Dark is assigned first because every color below branches on it.
            Dark = dark;
            CBlue = !Dark ? Color.FromArgb(0x00, 0x66, 0xfe)
                          : Color.FromArgb(0x60, 0xa5, 0xfa);
            CIndigo = !Dark ? Color.FromArgb(0x63, 0x66, 0xf1)
                            : Color.FromArgb(0x81, 0x8c, 0xf8);
            CPurple = !Dark ? Color.FromArgb(0x87, 0x55, 0xf6)
                            : Color.FromArgb(0xa7, 0x8b, 0xfa);
            CPink = !Dark ? Color.FromArgb(0xec, 0x48, 0x99)
                          : Color.FromArgb(0xf4, 0x72, 0xb6);
            CPinkDark = !Dark ? Color.FromArgb(0xdb, 0x27, 0x77)
                              : Color.FromArgb(0xec, 0x48, 0x99);
            // Accent copies another palette entry, so it follows whichever theme was just chosen.
            Accent = !Dark ? CPurple : CPink;
            // Green and red are the same in both themes.
            CGreen = Color.FromArgb(0x34, 0xc7, 0x59);
            CRed = Color.FromArgb(0xff, 0x5f, 0x57);
            CCard = !Dark ? Color.FromArgb(0xfd, 0xfd, 0xff) : Color.FromArgb(0x1c, 0x1c, 0x26);
            CCardBorder = !Dark ? Color.FromArgb(0xda, 0xd8, 0xf0) : Color.FromArgb(0x46, 0x3a, 0x6a);
            CBorder = !Dark ? Color.FromArgb(0xdd, 0xe1, 0xee) : Color.FromArgb(0x30, 0x31, 0x3e);
            CTile = !Dark ? Color.FromArgb(0xf6, 0xf6, 0xfc) : Color.FromArgb(0x15, 0x15, 0x1d);
            CTileBorder = !Dark ? Color.FromArgb(0xe1, 0xe3, 0xf0) : Color.FromArgb(0x34, 0x34, 0x44);
            CText = !Dark ? Color.FromArgb(0x18, 0x20, 0x33) : Color.FromArgb(0xf1, 0xf2, 0xf5);
            CSub = !Dark ? Color.FromArgb(0x6d, 0x71, 0x83) : Color.FromArgb(0x9a, 0x9e, 0xad);
            CTrack = !Dark ? Color.FromArgb(0xe4, 0xe7, 0xf2) : Color.FromArgb(0x34, 0x34, 0x3f);
            CKnobOff = !Dark ? Color.White : Color.FromArgb(0xeb, 0xeb, 0xf0);
            CBar = !Dark ? Color.FromArgb(0xfa, 0xfa, 0xfe) : Color.FromArgb(0x16, 0x16, 0x1d);
            // Each gradient array has exactly four entries because FillSoftGradient reads
            // colors[0] and colors[3] and sets four blend positions.
            if (Dark)
            {
                CBody = new Color[]{
                    Color.FromArgb(0x16, 0x16, 0x1b),
                    Color.FromArgb(0x1b, 0x1a, 0x24),
                    Color.FromArgb(0x22, 0x1a, 0x23),
                    Color.FromArgb(0x1b, 0x1a, 0x24)};
                CHead = new Color[]{
                    Color.FromArgb(0x1e, 0x20, 0x2e),
                    Color.FromArgb(0x22, 0x1c, 0x32),
                    Color.FromArgb(0x2a, 0x1c, 0x2a),
                    Color.FromArgb(0x22, 0x1c, 0x32)};
            }
            else
            {
                CBody = new Color[]{
                    Color.FromArgb(0xed, 0xf2, 0xfc),
                    Color.FromArgb(0xf3, 0xef, 0xfc),
                    Color.FromArgb(0xfc, 0xf0, 0xf6),
                    Color.FromArgb(0xf3, 0xef, 0xfc)};
                CHead = new Color[]{
                    Color.FromArgb(0xf8, 0xfb, 0xff),
                    Color.FromArgb(0xf7, 0xf4, 0xff),
                    Color.FromArgb(0xff, 0xf6, 0xfa),
                    Color.FromArgb(0xf7, 0xf4, 0xff)};
            }
        }
        public static Color[] ThemeControlColors()
        {
            // The order is fixed because RemapControlColor matches entries by index, not by
            // meaning.
            return new Color[] { CCard, CTile, CBar, CBorder, CTrack, CText, CSub };
        }
        public static Color RemapControlColor(Color color, Color[] oldColors, Color[] newColors)
        {
            // Colors are compared by ARGB value, so a named color matches an equal unnamed one.
            // The shorter array limits the search, and a color with no match comes back unchanged.
            for (int i = 0; i < oldColors.Length && i < newColors.Length; i++)
                if (color.ToArgb() == oldColors[i].ToArgb()) return newColors[i];
            return color;
        }
        public static void ApplyWindowTheme(IntPtr handle)
        {
            // A zero handle means there is no window yet. Any failure in the native call is
            // swallowed, so the window simply keeps its default frame.
            if (handle == IntPtr.Zero) return;
            try
            {
                // DWMWA_USE_IMMERSIVE_DARK_MODE = 20 on current Windows,
                // 19 on very early builds. Try the new constant first, then
                // fall back to the legacy one if it fails.
                int useDark = Dark ? 1 : 0;
                int hr = NativeMethods.DwmSetWindowAttribute(handle, 20,
                    ref useDark, 4);
                if (hr != 0)
                    NativeMethods.DwmSetWindowAttribute(handle, 19,
                        ref useDark, 4);
            }
            catch { }
        }
        /// <summary>
        /// Rounds to the nearest integer, with halves going to the even value. At 144 DPI (factor
        /// 1.5), S(16) = 24 and S(18) = 27, but S(3) = 4.5 rounds to 4.
        /// </summary>
        public static int S(double v) { return (int)Math.Round(v * ScaleFactor); }
        static float CalculateScale()
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Reads the screen's horizontal DPI, so 120 DPI gives 1.25. Any failure falls
                    // back to 1.
                    return g.DpiX / 96.0f;
                }
            }
            catch
            {
                return 1f;
            }
        }
        static bool DetectDarkTheme()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("AppsUseLightTheme");
                        // A stored AppsUseLightTheme of 0 means dark. A missing key, a missing
                        // value, a non-integer value or an error all fall through to light.
                        if (val is int) return (int)val == 0;
                    }
                }
            }
            catch { }
            return false;
        }
        static string DetectIconFamily()
        {
            try
            {
                using (InstalledFontCollection fonts = new InstalledFontCollection())
                {
                    foreach (FontFamily ff in fonts.Families)
                        if (ff.Name == "Segoe Fluent Icons") return ff.Name;
                }
            }
            catch { }
            return "Segoe MDL2 Assets";
        }
        public static Font F(string family, float size, FontStyle style = FontStyle.Regular)
        {
            // Invariant culture keeps the size text the same across locales, so 9.5 never becomes
            // "9,5" and the same request always hits the same entry.
            string key = family + "|" + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + ((int)style).ToString(System.Globalization.CultureInfo.InvariantCulture);
            Font candidate;
            if (!fontCache.TryGetValue(key, out candidate))
            {
                // If the constructor throws, the fallback font is cached under the requested key,
                // so a failing family is not retried.
                try { candidate = new Font(family, size, style); }
                catch { candidate = new Font("Segoe UI", size, style); }
                fontCache[key] = candidate;
            }
            return candidate;
        }
        public static Font IconFont(float pt)
        {
            return F(IconFamily, pt, FontStyle.Regular);
        }
        /// <summary>
        /// ConvertFromUtf32 turns codes above 0xFFFF into a two-character surrogate pair. Invalid
        /// code points throw.
        /// </summary>
        public static string Glyph(int code) { return char.ConvertFromUtf32(code); }
        public static Color Tint(Color c, int alpha)
        {
            // Alpha is clamped to 0–255, so Tint(c, 300) gives full opacity instead of throwing.
            return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), c);
        }
        public static Color Dim(Color c, bool enabled)
        {
            // A disabled color keeps 45 percent of its alpha, with a floor of 40. Alpha 255
            // becomes 114, and alpha 60 becomes 27, which is raised to 40.
            return enabled ? c : Color.FromArgb(Math.Max(40, (c.A * 45) / 100), c);
        }
        public static GraphicsPath RoundRect(Rectangle r, int rad)
        {
            // The diameter is at least 2, so a zero radius still yields real arcs. The shape
            // assumes the rectangle is at least D wide and high.
            int D = Math.Max(2, rad * 2);
            GraphicsPath p = new GraphicsPath();
            // Adds four quarter-arcs clockwise from the top-left corner, and CloseFigure joins
            // them with straight edges. The caller owns the returned path and must dispose it.
            p.AddArc(r.X, r.Y, D, D, 180, 90); p.AddArc(r.Right - D, r.Y, D, D, 270, 90);
            p.AddArc(r.Right - D, r.Bottom - D, D, D, 0, 90); p.AddArc(r.X, r.Bottom - D, D, D, 90, 90);
            p.CloseFigure(); return p;
        }
        public static void FillSoftGradient(Graphics g, Rectangle r, Color[] colors, float angle)
        {
            // LinearGradientBrush throws on an empty rectangle, so zero-size areas are skipped.
            if (r.Width <= 0 || r.Height <= 0)
                return;

            // The colors array needs at least four entries. The blend spreads them at 0, 0.34,
            // 0.67 and 1 along the given angle.
            using (LinearGradientBrush br = new LinearGradientBrush(r, colors[0], colors[3], angle))
            {
                br.InterpolationColors = new ColorBlend(4)
                {
                    Colors = colors,
                    Positions = new[] { 0f, .34f, .67f, 1f }
                };
                g.FillRectangle(br, r);
            }
        }
        public static void DrawGradientLine(Graphics g, Rectangle line)
        {
            if (line.Width <= 0 || line.Height <= 0)
                return;

            // These colors are fixed rather than taken from the palette, so the line looks the
            // same in both themes.
            Color blue = Color.FromArgb(0x60, 0xa5, 0xfa);
            Color indigo = Color.FromArgb(0xa7, 0x8b, 0xfa);
            Color pink = Color.FromArgb(0xf4, 0x72, 0xb6);

            using (LinearGradientBrush br = new LinearGradientBrush(
                line, Color.Transparent, Color.Transparent, 0f))
            {
                // The blend replaces the brush's transparent end colors. Blue fades in over the
                // first 20 percent, indigo fills the middle, and pink fades out over the last 20
                // percent.
                br.InterpolationColors = new ColorBlend(6)
                {
                    Colors = new[]
                    {
                        Color.FromArgb(0, blue), blue,
                        indigo, indigo,
                        pink, Color.FromArgb(0, pink)
                    },
                    Positions = new[] { 0f, .2f, .4f, .6f, .8f, 1f }
                };
                g.FillRectangle(br, line);
            }
        }
        public static Image LoadImage(string resourceName)
        {
            // A null or empty name returns null and is never cached.
            if (string.IsNullOrEmpty(resourceName))
                return null;
            Image cached;
            // Only successful loads are cached, so a missing image is searched for again on every
            // call.
            if (imageCache.TryGetValue(resourceName, out cached))
                return cached;
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string name in asm.GetManifestResourceNames())
                {
                    // Matching is by suffix, so any embedded name ending in the requested text
                    // qualifies, and the first one in manifest order wins.
                    if (name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream s = asm.GetManifestResourceStream(name))
                        {
                            if (s != null)
                            {
                                using (Bitmap bmp = new Bitmap(s))
                                {
                                    // A Bitmap built from a stream needs that stream kept open.
                                    // Copying it lets the stream close while the cached image
                                    // stays usable.
                                    cached = new Bitmap(bmp);
                                    imageCache[resourceName] = cached;
                                    return cached;
                                }
                            }
                        }
                    }
                }
                // If no embedded resource matches, the method looks for a Resources folder beside
                // the executable.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", resourceName);
                if (File.Exists(path))
                {
                    using (Bitmap bmp = new Bitmap(path))
                    {
                        // The image is copied so the file on disk is not left locked after
                        // loading.
                        cached = new Bitmap(bmp);
                        imageCache[resourceName] = cached;
                        return cached;
                    }
                }
            }
            catch { }
            return null;
        }
        public static Image LoadLogo()
        {
            // This cache is separate from imageCache, and only embedded resources are searched. A
            // failure returns null and is retried on the next call.
            if (cachedLogo != null)
                return cachedLogo;
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string name in asm.GetManifestResourceNames())
                {
                    if (name.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream s = asm.GetManifestResourceStream(name))
                        {
                            if (s != null)
                            {
                                using (Bitmap bmp = new Bitmap(s))
                                {
                                    cachedLogo = new Bitmap(bmp);
                                    return cachedLogo;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }
    }
    /// <summary>
    /// Represents one on/off setting, either as a registry path and value name with the DWORD
    /// written for on and for off, or through custom delegates. Box and Initial link the setting to
    /// its toggle and to a starting state.
    /// </summary>
    internal class RegOpt
    {
        public string Text { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public int OnVal { get; set; }
        public int OffVal { get; set; }
        public int Def { get; set; }
        public bool NeedsRefresh { get; set; }
        public bool OffNeedsRefresh { get; set; }
        public bool RequiresExplorerRestart { get; set; }
        public bool DefaultOn { get; set; }
        public bool Initial { get; set; }
        public ToggleSwitch Box { get; set; }
        // Optional custom read/write used by options that are backed by
        // more than a single registry integer. When set, ReadFn/WriteFn
        // replace the Key/Name registry round-trip.
        public Func<bool> ReadFn { get; set; }
        public Action<bool> WriteFn { get; set; }
        public RegOpt(string text, string key, string name, int onVal, int offVal, int def, bool needsRefresh)
        {
            Text = text; Key = key; Name = name; OnVal = onVal; OffVal = offVal; Def = def;
            // Key must be a full root-prefixed path, the form Registry.GetValue and SetValue take.
            // Only NeedsRefresh comes from the constructor, and OffNeedsRefresh and
            // RequiresExplorerRestart start false.
            NeedsRefresh = needsRefresh;
            // DefaultOn is true when the default registry value is the
            // ON target. This distinguishes between "feature is enabled"
            // (removing a policy restriction) and "feature is disabled"
            // (adding a policy restriction).
            DefaultOn = (def == onVal);
        }
        public static RegOpt Custom(string text, Func<bool> read, Action<bool> write, bool needsRefresh)
        {
            // Key and Name are null, and with on 1 and default 0, DefaultOn is false. Read and
            // Write never touch the registry because the delegates take over.
            return new RegOpt(text, null, null, 1, 0, 0, needsRefresh) { ReadFn = read, WriteFn = write };
        }
        public bool Read()
        {
            if (ReadFn != null) return ReadFn();
            try
            {
                // With a null default, a missing key or missing value both come back as null here.
                object v = Registry.GetValue(Key, Name, null);
                // Any stored integer other than OnVal reads as off, so with OnVal 1 a stored 2
                // gives false. Non-integer values fall through to DefaultOn.
                if (v is int) return (int)v == OnVal;
                // Absent entry – return the default state based on what
                // the default registry value represents (Enabled vs Disabled)
                return DefaultOn;
            }
            catch { return DefaultOn; }
        }
        public void Write(bool on)
        {
            if (WriteFn != null) { WriteFn(on); return; }
            // Unlike Read, failures here reach the caller.
            if (on)
                Registry.SetValue(Key, Name, OnVal, RegistryValueKind.DWord);
            else if (OffVal == -1)
            {
                // An OffVal of −1 means turning off deletes the value rather than writing one.
                // This is done only for paths under HKEY_CURRENT_USER.
                if (Key.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase))
                {
                    string sub = Key.Substring("HKEY_CURRENT_USER\\".Length);
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(sub, true))
                    {
                        // A missing subkey is skipped, and passing false makes DeleteValue not
                        // throw when the value is already absent.
                        if (rk != null) rk.DeleteValue(Name, false);
                    }
                }
            }
            else
                Registry.SetValue(Key, Name, OffVal, RegistryValueKind.DWord);
        }
    }
    /// <summary>
    /// Describes a multi-choice setting whose current choice is read and written as an integer
    /// through delegates, shown in the Seg control, with NeedsRefresh and Initial beside it.
    /// </summary>
    internal class ChoiceOpt
    {
        public string Text { get; set; }
        public string[] Items { get; set; }
        public Func<int> ReadFn { get; set; }
        public Action<int> WriteFn { get; set; }
        public bool NeedsRefresh { get; set; }
        public Program.Segmented Seg { get; set; }
        public int Initial { get; set; }
    }
    /// <summary>
    /// Pairs a CLSID string with its toggle and a starting state.
    /// </summary>
    internal class NavOpt
    {
        public string Clsid { get; set; }
        public ToggleSwitch Box { get; set; }
        public bool Initial { get; set; }
    }
}
