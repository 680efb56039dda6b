/*
 * Declares the Windows API functions the app calls: system font metrics through
 * SystemParametersInfo, the DWM window attribute used for the dark title bar and Mica, the theme
 * attribute that hides a title bar's caption text and icon, the window enumeration that finds
 * Explorer folder windows, and the two notifications that tell Explorer a setting has changed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ValmeLia.Core
{
    internal static class NativeMethods
    {
        public const uint SPI_GETNONCLIENTMETRICS = 0x29;
        public const uint SPI_SETNONCLIENTMETRICS = 0x2A;
        public const uint SPIF_UPDATEINIFILE = 1;
        public const uint SPIF_SENDCHANGE = 2;

        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        public const uint WM_SETTINGCHANGE = 0x001A;
        public const uint SMTO_ABORTIFHUNG = 0x0002;
        public const int SHCNE_ASSOCCHANGED = 0x08000000;
        public const uint SHCNF_IDLIST = 0;

        /// <summary>
        /// WTA_NONCLIENT options for SetWindowThemeAttribute: Flags says which parts are hidden and
        /// Mask which of the flags are being set.
        /// </summary>
        public const int WTA_NONCLIENT = 1;
        public const uint WTNCA_NODRAWCAPTION = 1;
        public const uint WTNCA_NODRAWICON = 2;
        [StructLayout(LayoutKind.Sequential)]
        public struct WTA_OPTIONS
        {
            public uint Flags;
            public uint Mask;
        }

        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, byte[] buffer, uint flags);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("uxtheme.dll")]
        public static extern int SetWindowThemeAttribute(IntPtr hwnd, int attribute, ref WTA_OPTIONS options, uint size);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
    }
}
