/*
 * Reads and writes system fonts through SystemParametersInfo using raw byte buffers laid out as
 * the icon-metrics and non-client-metrics structures. Sizes convert between points and negative
 * logical heights at a DPI of 96 times ThemeColors.ScaleFactor. ApplyTypography reads each
 * structure, patches only the chosen font slots, and writes it back with the update and
 * change-broadcast flags.
 */
using System;
using System.Runtime.InteropServices;

namespace ValmeLia.Core
{
    internal static class TypographyHelper
    {
        private const uint SPI_GETICONMETRICS = 45;
        private const uint SPI_SETICONMETRICS = 46;

        /// <summary>
        /// Defaults to Segoe UI at 9 points and keeps them on any failure, since the catch discards
        /// all errors.
        /// </summary>
        public static void GetCurrentFont(out string face, out int pt)
        {
            face = "Segoe UI"; pt = 9;
            try
            {
                byte[] buf = new byte[108];
                BitConverter.GetBytes(108).CopyTo(buf, 0);
                if (NativeMethods.SystemParametersInfo(SPI_GETICONMETRICS, 108, buf, 0))
                {
                    // The face name starts at 44, the icon font offset 16 plus the 28 that
                    // SetLogFont uses; its 64 bytes are cut at the first null.
                    string n = System.Text.Encoding.Unicode.GetString(buf, 44, 64).Split('\0')[0];
                    if (n.Length > 0) face = n;
                    // Example: a height of -12 at scale 1.0 gives dpi 96 and 12 * 72 / 96 = 9
                    // points; -18 at scale 1.5 (dpi 144) also gives 9.
                    int h = Math.Abs(BitConverter.ToInt32(buf, 16));
                    int dpi = (int)Math.Round(96f * ThemeColors.ScaleFactor);
                    if (h > 0) pt = (int)Math.Round(h * 72.0 / dpi);
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites height and width and the whole 64-byte face field; weight, italic and the
        /// other fields keep what was read. At most 31 characters (62 bytes) are copied, so the
        /// last two bytes stay zero as a terminator.
        /// </summary>
        private static void SetLogFont(byte[] buf, int offset, string face, int height)
        {
            BitConverter.GetBytes(height).CopyTo(buf, offset);
            BitConverter.GetBytes(0).CopyTo(buf, offset + 4); // lfWidth
            byte[] faceField = new byte[64];
            byte[] faceBytes = System.Text.Encoding.Unicode.GetBytes(face.Length <= 31 ? face : face.Substring(0, 31));
            Array.Copy(faceBytes, faceField, faceBytes.Length);
            Array.Copy(faceField, 0, buf, offset + 28, 64);
        }

        public static void ApplyTypography(string face, int pt,
            bool icons, bool menus, bool messages, bool titles, bool status)
        {
            int dpi = (int)Math.Round(96f * ThemeColors.ScaleFactor);
            // Negative height as in a LOGFONT; 9 points at scale 1.25 gives dpi 120 and -15.
            int h = -(int)Math.Round(pt * dpi / 72.0);
            if (menus || messages || titles || status)
            {
                // The structure size goes in the first four bytes before the read.
                byte[] buf = new byte[504];
                BitConverter.GetBytes(504).CopyTo(buf, 0);
                if (!NativeMethods.SystemParametersInfo(NativeMethods.SPI_GETNONCLIENTMETRICS, 504, buf, 0))
                    throw new Exception("Could not read non-client metrics (Win32 error " + Marshal.GetLastWin32Error() + ")");
                // Titles patch two font slots, at 24 and 124.
                if (titles) { SetLogFont(buf, 24, face, h); SetLogFont(buf, 124, face, h); }
                if (menus) SetLogFont(buf, 224, face, h);
                if (status) SetLogFont(buf, 316, face, h);
                if (messages) SetLogFont(buf, 408, face, h);
                uint flags = NativeMethods.SPIF_UPDATEINIFILE | NativeMethods.SPIF_SENDCHANGE;
                if (!NativeMethods.SystemParametersInfo(NativeMethods.SPI_SETNONCLIENTMETRICS, 504, buf, flags))
                    throw new Exception("Windows refused font metrics change (Win32 error " + Marshal.GetLastWin32Error() + ")");
            }
            // A separate call, so if the icon step fails, changes already applied above stay in
            // effect.
            if (icons)
            {
                byte[] buf = new byte[108];
                BitConverter.GetBytes(108).CopyTo(buf, 0);
                if (!NativeMethods.SystemParametersInfo(SPI_GETICONMETRICS, 108, buf, 0))
                    throw new Exception("Could not read icon font (Win32 error " + Marshal.GetLastWin32Error() + ")");
                SetLogFont(buf, 16, face, h);
                uint flags = NativeMethods.SPIF_UPDATEINIFILE | NativeMethods.SPIF_SENDCHANGE;
                if (!NativeMethods.SystemParametersInfo(SPI_SETICONMETRICS, 108, buf, flags))
                    throw new Exception("Windows refused icon font change (Win32 error " + Marshal.GetLastWin32Error() + ")");
            }
        }
    }
}
