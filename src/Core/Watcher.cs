/*
 * The background watcher (/watch) that keeps the Mica and title bar options on Explorer windows,
 * since Windows offers no setting for them: the options are per window and are lost with it.
 * Once a second it reads the three options from the settings key, ends when none is on, and
 * applies them to every Explorer folder window that has not had the current set. The results are
 * stored as MicaLastResult and ThemeLastResult for the status badges. A named mutex keeps one
 * watcher per session, and the Run entry starts it at logon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ValmeLia.Core
{
    internal static class Watcher
    {
        private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "ValmeLia";
        private const string MutexName = @"Local\ValmeLia.Watcher";
        /// <summary>
        /// DWMWA_SYSTEMBACKDROP_TYPE from build 22621 (1 = no backdrop, 0 = automatic), and the
        /// older DWMWA_MICA_EFFECT before it (0 = off, 1 = on).
        /// </summary>
        private const int BackdropAttribute = 38, MicaAttribute = 1029;

        private static string RunCommand() { return "\"" + ShellHelper.MyExe + "\" /watch"; }

        public static void SetWatcherRun(bool on)
        {
            if (on) Registry.SetValue(RunKey, RunValue, RunCommand(), RegistryValueKind.String);
            else ShellHelper.DeleteDword(RunKey, RunValue);
        }

        public static void StartWatcher()
        {
            Mutex running;
            if (Mutex.TryOpenExisting(MutexName, out running)) { running.Dispose(); return; }
            // The options may have been written a moment ago; the new process must read them.
            using (RegistryKey settings = Registry.CurrentUser.OpenSubKey(@"Software\ValmeLia"))
                if (settings != null) settings.Flush();
            Process.Start(new ProcessStartInfo(ShellHelper.MyExe, "/watch") { UseShellExecute = false }).Dispose();
        }

        /// <summary>
        /// A Run entry left by a copy of the app elsewhere is pointed at this one, then the watcher
        /// is started for this session.
        /// </summary>
        public static void EnsureCurrentWatcher()
        {
            object entry = Registry.GetValue(RunKey, RunValue, null);
            if (entry == null) return;
            if (!string.Equals(entry as string, RunCommand(), StringComparison.OrdinalIgnoreCase)) SetWatcherRun(true);
            StartWatcher();
        }

        public static void RunWatcher()
        {
            bool created;
            using (Mutex single = new Mutex(true, MutexName, out created))
            {
                if (!created) return;
                // Remembers the option set each window last got, as bits 1 Mica, 2 text, 4 icon.
                Dictionary<IntPtr, int> applied = new Dictionary<IntPtr, int>();
                try
                {
                    while (true)
                    {
                        bool noMica = ShellHelper.ReadDword(ShellHelper.SettingsKey, "DisableMica", 0) == 1;
                        bool noText = ShellHelper.ReadDword(ShellHelper.SettingsKey, "HideCaptionText", 0) == 1;
                        bool noIcon = ShellHelper.ReadDword(ShellHelper.SettingsKey, "HideCaptionIcon", 0) == 1;
                        if (!noMica && !noText && !noIcon) return;
                        int set = (noMica ? 1 : 0) | (noText ? 2 : 0) | (noIcon ? 4 : 0);
                        List<IntPtr> windows = ExplorerWindows();
                        foreach (IntPtr hwnd in windows)
                        {
                            int done;
                            if (applied.TryGetValue(hwnd, out done) && done == set) continue;
                            Apply(hwnd, noMica, noText, noIcon);
                            applied[hwnd] = set;
                        }
                        // Closed windows are forgotten, so a reused handle gets the options again.
                        foreach (IntPtr hwnd in new List<IntPtr>(applied.Keys))
                            if (!windows.Contains(hwnd)) applied.Remove(hwnd);
                        Thread.Sleep(1000);
                    }
                }
                finally { single.ReleaseMutex(); }
            }
        }

        private static void Apply(IntPtr hwnd, bool noMica, bool noText, bool noIcon)
        {
            bool backdrop = ShellHelper.WinBuild >= 22621;
            int value = backdrop ? (noMica ? 1 : 0) : (noMica ? 0 : 1);
            int hr = NativeMethods.DwmSetWindowAttribute(hwnd, backdrop ? BackdropAttribute : MicaAttribute, ref value, sizeof(int));
            ShellHelper.WriteDword(ShellHelper.SettingsKey, "MicaLastResult", hr);
            NativeMethods.WTA_OPTIONS options = new NativeMethods.WTA_OPTIONS
            {
                Flags = (noText ? NativeMethods.WTNCA_NODRAWCAPTION : 0) | (noIcon ? NativeMethods.WTNCA_NODRAWICON : 0),
                Mask = NativeMethods.WTNCA_NODRAWCAPTION | NativeMethods.WTNCA_NODRAWICON
            };
            hr = NativeMethods.SetWindowThemeAttribute(hwnd, NativeMethods.WTA_NONCLIENT, ref options, 8);
            ShellHelper.WriteDword(ShellHelper.SettingsKey, "ThemeLastResult", hr);
        }

        private static List<IntPtr> ExplorerWindows()
        {
            List<IntPtr> found = new List<IntPtr>();
            StringBuilder name = new StringBuilder(256);
            NativeMethods.EnumWindows(delegate (IntPtr hwnd, IntPtr lParam)
            {
                name.Length = 0;
                if (NativeMethods.GetClassName(hwnd, name, name.Capacity) > 0 && name.ToString() == "CabinetWClass") found.Add(hwnd);
                return true;
            }, IntPtr.Zero);
            return found;
        }
    }
}
