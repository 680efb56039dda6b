/*
 * Reads the Windows facts the app needs, wraps the registry reads and writes behind every option,
 * keeps the run log that ApplyChanges scans for FAILED lines, and tells Explorer about changes.
 * Registry paths passed to ReadDword, WriteDword and DeleteDword are full paths starting with
 * HKEY_CURRENT_USER\, the form Registry.GetValue takes. Writes made for the Explorer style are
 * logged and never thrown; the option writers throw and leave logging to their caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace ValmeLia.Core
{
    internal static class ShellHelper
    {
        public const string SettingsKey = @"HKEY_CURRENT_USER\Software\ValmeLia";
        private const string AdvancedKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        private const string ClsidKey = @"HKEY_CURRENT_USER\Software\Classes\CLSID\";
        private const string PinnedValue = "System.IsPinnedToNameSpaceTree";
        /// <summary>
        /// Each of these class keys holds an InprocServer32 subkey with an empty default value
        /// while its style is on: the first brings back the Windows 10 ribbon, the second the
        /// classic right-click menu.
        /// </summary>
        private const string RibbonKey = @"Software\Classes\CLSID\{d93ed569-3b3e-4bff-8355-3c44f6a52bb5}";
        private const string ClassicMenuKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
        /// <summary>
        /// Blocking this shell extension replaces the ribbon with the Windows 7 command bar.
        /// </summary>
        private const string BlockedKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked";
        private const string RibbonBlock = "{e2bf9676-5f8f-435c-97eb-11607a5bedf7}";
        private const string OwnFileKey = @"Software\Classes\*\shell\TakeOwnership";
        private const string OwnFolderKey = @"Software\Classes\Directory\shell\TakeOwnership";
        private const string ThisPcRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\";
        private const string ThisPcRoot32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\";
        /// <summary>
        /// Desktop, Documents, Downloads, Music, Pictures and Videos, in the order FolderBox shows
        /// them.
        /// </summary>
        private static readonly string[] ThisPcFolders = {
            "{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}", "{d3162b92-9365-467a-956b-92703aca08af}",
            "{088e3905-0323-4b02-9826-5d99428e115f}", "{3dfdf296-dbec-4fb4-81d1-6a3438bcf4de}",
            "{24ad3ad4-a569-4530-98e1-ab02f9417aa8}", "{f86fa3ab-70d2-4fc7-9c99-fcbf05467f3a}" };
        /// <summary>
        /// SortOrderIndex values that place an entry above or below every built-in navigation
        /// entry.
        /// </summary>
        private const int SortTop = 0x01, SortBottom = 0xFF;

        /// <summary>
        /// Read once: the build cannot change while the app runs. 0 when it cannot be read, which
        /// Main refuses as too old.
        /// </summary>
        public static readonly int WinBuild = ReadWinBuild();
        public static readonly bool IsWin11 = WinBuild >= 22000;
        /// <summary>
        /// The executable this code was loaded from; the icon, the elevated helper, the watcher and
        /// the Run entry all start or name it.
        /// </summary>
        public static readonly string MyExe = typeof(ShellHelper).Assembly.Location;
        public static readonly List<string> RunLog = new List<string>();

        /// <summary>
        /// Home and Gallery (Windows 11 only) come first, then the two entries shown on both pages.
        /// Column 0 is the display name and column 1 the CLSID.
        /// </summary>
        public static readonly string[,] NavItems = {
            { "Home", "{f874310e-b6b7-47dc-bc84-b9e6b38f5903}" },
            { "Gallery", "{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}" },
            { "OneDrive", "{018D5C66-4533-4307-9B53-224DE2ED1FE6}" },
            { "Network", "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}" } };

        private static int ReadWinBuild()
        {
            try
            {
                int build;
                string text = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", null) as string;
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out build) ? build : 0;
            }
            catch { return 0; }
        }

        public static string WinVersionLabel()
        {
            return (IsWin11 ? "Windows 11" : "Windows 10") + " \u00B7 build " + WinBuild.ToString(CultureInfo.InvariantCulture);
        }

        //=============================== registry =================================

        public static int ReadDword(string key, string name, int def)
        {
            try
            {
                object v = Registry.GetValue(key, name, null);
                return v is int ? (int)v : def;
            }
            catch { return def; }
        }

        public static void WriteDword(string key, string name, int value)
        {
            Registry.SetValue(key, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Deletes the named value, whatever its type, under a HKEY_CURRENT_USER\ path; a missing
        /// key or value is not an error.
        /// </summary>
        public static void DeleteDword(string key, string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key.Substring(@"HKEY_CURRENT_USER\".Length), true))
                if (k != null) k.DeleteValue(name, false);
        }

        private static bool KeyExists(RegistryKey hive, string sub)
        {
            using (RegistryKey k = hive.OpenSubKey(sub)) return k != null;
        }

        //=============================== log =================================

        /// <summary>
        /// Every line starts with a 12-character time and two spaces, 14 characters that
        /// ApplyChanges cuts off when it lists the FAILED lines.
        /// </summary>
        public static void Log(string message)
        {
            RunLog.Add(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message);
        }

        public static void LogErr(string what, Exception ex)
        {
            Log("FAILED  " + what + ": " + ex.Message);
        }

        public static string LogPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeLia", "ValmeLia.log");
        }

        /// <summary>
        /// Replaces the file with this run's lines; a log that cannot be written is skipped.
        /// </summary>
        public static void SaveLog()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath()));
                File.WriteAllLines(LogPath(), RunLog.ToArray());
            }
            catch { }
        }

        //=============================== Explorer style =================================

        public static void ReadStyleState(out bool ribbon, out bool classicMenu)
        {
            ribbon = KeyExists(Registry.CurrentUser, RibbonKey + @"\InprocServer32");
            classicMenu = KeyExists(Registry.CurrentUser, ClassicMenuKey + @"\InprocServer32");
        }

        /// <summary>
        /// Each pair is written as one choice: the first flag writes the key, else the second
        /// deletes it, and a pair with neither flag is left alone.
        /// </summary>
        public static void SaveSettings(bool ex10, bool ex11, bool mc10, bool mc11, bool refreshExplicit, bool refresh)
        {
            SetStyleKey("Windows 10 ribbon", RibbonKey, ex10, ex11);
            SetStyleKey("Classic right-click menu", ClassicMenuKey, mc10, mc11);
            if (refresh) RefreshExplorer(refreshExplicit);
        }

        private static void SetStyleKey(string what, string key, bool on, bool off)
        {
            if (!on && !off) return;
            try
            {
                if (on)
                    using (RegistryKey server = Registry.CurrentUser.CreateSubKey(key + @"\InprocServer32"))
                        server.SetValue(string.Empty, string.Empty);
                else
                    Registry.CurrentUser.DeleteSubKeyTree(key, false);
                Log(what + (on ? " turned on" : " turned off"));
            }
            catch (Exception ex) { LogErr(what, ex); }
        }

        public static bool RibbonOverrideActive()
        {
            try { return Registry.GetValue(BlockedKey, RibbonBlock, null) != null; }
            catch { return false; }
        }

        public static void ApplyRibbonOverride(bool on)
        {
            try
            {
                if (on) Registry.SetValue(BlockedKey, RibbonBlock, string.Empty, RegistryValueKind.String);
                else DeleteDword(BlockedKey, RibbonBlock);
                Log("Windows 7 command bar turned " + (on ? "on" : "off"));
            }
            catch (Exception ex) { LogErr("Windows 7 command bar", ex); }
        }

        //=============================== options =================================

        /// <summary>
        /// The watcher applies it to open windows; switching it off needs them reopened.
        /// </summary>
        public static RegOpt MicaOpt()
        {
            return new RegOpt("Disable Mica effect", SettingsKey, "DisableMica", 1, 0, 0, false) { OffNeedsRefresh = true };
        }

        public static RegOpt[] TweakOpts()
        {
            return new RegOpt[] {
                new RegOpt("Hide title text", SettingsKey, "HideCaptionText", 1, 0, 0, false) { OffNeedsRefresh = true },
                new RegOpt("Hide title icon", SettingsKey, "HideCaptionIcon", 1, 0, 0, false) { OffNeedsRefresh = true } };
        }

        public static RegOpt StatusBarOpt()
        {
            return new RegOpt("Status bar", AdvancedKey, "ShowStatusBar", 1, 0, 1, true);
        }

        public static RegOpt TakeOwnershipOpt()
        {
            return RegOpt.Custom("Take Ownership",
                delegate { return KeyExists(Registry.CurrentUser, OwnFileKey + @"\command") && KeyExists(Registry.CurrentUser, OwnFolderKey + @"\command"); },
                delegate (bool on)
                {
                    if (on)
                    {
                        WriteOwnershipVerb(OwnFileKey, @"takeown /f \""%1\"" && icacls \""%1\"" /grant *S-1-3-4:F /c /l");
                        WriteOwnershipVerb(OwnFolderKey, @"takeown /f \""%1\"" /r /d y && icacls \""%1\"" /grant *S-1-3-4:F /t /c /l");
                    }
                    else
                    {
                        Registry.CurrentUser.DeleteSubKeyTree(OwnFileKey, false);
                        Registry.CurrentUser.DeleteSubKeyTree(OwnFolderKey, false);
                    }
                }, false);
        }

        /// <summary>
        /// The verb runs takeown and icacls through an elevated cmd, because the per-user verb
        /// itself starts without administrator rights.
        /// </summary>
        private static void WriteOwnershipVerb(string key, string commands)
        {
            using (RegistryKey verb = Registry.CurrentUser.CreateSubKey(key))
            {
                verb.SetValue(string.Empty, "Take Ownership");
                verb.SetValue("HasLUAShield", string.Empty);
                verb.SetValue("NoWorkingDirectory", string.Empty);
                using (RegistryKey command = verb.CreateSubKey("command"))
                    command.SetValue(string.Empty, "powershell -windowstyle hidden -command \"Start-Process cmd -ArgumentList '/c " + commands + "' -Verb runAs\"");
            }
        }

        /// <summary>
        /// The folders live under HKEY_LOCAL_MACHINE, so the write runs this executable again as
        /// the elevated /thispc helper and waits for its exit code.
        /// </summary>
        public static RegOpt ThisPcOpt()
        {
            RegOpt opt = RegOpt.Custom("Show user folders in This PC",
                delegate
                {
                    foreach (string clsid in ThisPcFolders)
                        if (!KeyExists(Registry.LocalMachine, ThisPcRoot + clsid)) return false;
                    return true;
                },
                delegate (bool on)
                {
                    ProcessStartInfo start = new ProcessStartInfo(MyExe, "/thispc " + (on ? "show" : "hide")) { UseShellExecute = true, Verb = "runas" };
                    Process helper;
                    try { helper = Process.Start(start); }
                    catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { throw new InvalidOperationException("Administrator permission was refused."); }
                    using (helper)
                    {
                        helper.WaitForExit();
                        if (helper.ExitCode != 0) throw new InvalidOperationException("The This PC helper failed with exit code " + helper.ExitCode + ".");
                    }
                }, true);
            // Windows shows the folders unless they were removed.
            opt.DefaultOn = true;
            return opt;
        }

        /// <summary>
        /// Exit codes: 0 done, 1 a key could not be written or deleted, 2 unknown action. On 64-bit
        /// Windows the 32-bit view gets the same keys.
        /// </summary>
        public static int RunThisPcHelper(string action)
        {
            if (action != "show" && action != "hide") return 2;
            try
            {
                List<string> roots = new List<string> { ThisPcRoot };
                if (Environment.Is64BitOperatingSystem) roots.Add(ThisPcRoot32);
                foreach (string root in roots)
                    foreach (string clsid in ThisPcFolders)
                    {
                        if (action == "show") Registry.LocalMachine.CreateSubKey(root + clsid).Close();
                        else Registry.LocalMachine.DeleteSubKeyTree(root + clsid, false);
                    }
                return 0;
            }
            catch { return 1; }
        }

        /// <summary>
        /// A pinned flag of 0 hides a built-in entry; without the value Windows shows it.
        /// </summary>
        public static bool IsNavHidden(string clsid)
        {
            return ReadDword(ClsidKey + clsid, PinnedValue, 1) == 0;
        }

        public static void SetNavHidden(string clsid, bool hidden)
        {
            if (hidden) WriteDword(ClsidKey + clsid, PinnedValue, 0);
            else DeleteDword(ClsidKey + clsid, PinnedValue);
        }

        /// <summary>
        /// Off is -1, so switching one off deletes the pinned flag again.
        /// </summary>
        public static RegOpt[] NavAddOpts()
        {
            return new RegOpt[] {
                new RegOpt("Show Libraries", ClsidKey + "{031E4825-7B94-4dc3-B131-E946B44C8DD5}", PinnedValue, 1, -1, 0, true),
                new RegOpt("Show Recycle Bin", ClsidKey + "{645FF040-5081-101B-9F08-00AA002F954E}", PinnedValue, 1, -1, 0, true) };
        }

        /// <summary>
        /// Index 0 is Windows' own position (no value, or the built-in index), 1 above and 2 below
        /// every built-in entry.
        /// </summary>
        public static ChoiceOpt PosOpt(string text, string clsid, int defaultIndex)
        {
            string key = ClsidKey + clsid;
            return new ChoiceOpt
            {
                Text = text,
                Items = new string[] { "Default", "Top", "Bottom" },
                NeedsRefresh = true,
                ReadFn = delegate
                {
                    int index = ReadDword(key, "SortOrderIndex", defaultIndex);
                    return index == defaultIndex ? 0 : index < defaultIndex ? 1 : 2;
                },
                WriteFn = delegate (int choice)
                {
                    if (choice == 0) DeleteDword(key, "SortOrderIndex");
                    else WriteDword(key, "SortOrderIndex", choice == 1 ? SortTop : SortBottom);
                }
            };
        }

        /// <summary>
        /// The red Mica badge text, or null. Nothing shows while the toggle differs from what was
        /// applied or while Mica is left on.
        /// </summary>
        public static string MicaErrorStatus(bool isChecked, bool initial, int build, object lastResult)
        {
            if (isChecked != initial || !isChecked) return null;
            if (build < 22000) return "Status: Mica can only be turned off on Windows 11";
            if (lastResult is int && (int)lastResult != 0)
                return "Status: Windows refused the Mica change (0x" + ((int)lastResult).ToString("X8") + ")";
            return null;
        }

        //=============================== Explorer =================================

        private static string ExplorerPath()
        {
            // Where the Windows folder is unknown, the bare name is looked up on PATH.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return windows.Length > 0 ? Path.Combine(windows, "explorer.exe") : "explorer.exe";
        }

        /// <summary>
        /// Lists the open folder windows the shell offers. restart ends every Explorer process,
        /// starts the shell again and reopens those folders; otherwise Explorer is told about the
        /// change and each window is closed and opened again.
        /// </summary>
        public static void RefreshExplorer(bool restart)
        {
            List<dynamic> windows = new List<dynamic>();
            List<string> folders = new List<string>();
            try
            {
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                dynamic shell = Activator.CreateInstance(shellType);
                foreach (dynamic window in shell.Windows())
                {
                    // Windows without a file-system folder, such as Control Panel, are left alone.
                    string path = null;
                    try { path = window.Document.Folder.Self.Path; } catch { }
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) { windows.Add(window); folders.Add(path); }
                }
                Log("Open Explorer folders: " + folders.Count);
            }
            catch (Exception ex) { Log("Open Explorer folders not listed: " + ex.Message); }

            if (restart)
            {
                foreach (Process explorer in Process.GetProcessesByName("explorer"))
                    using (explorer)
                    {
                        try { explorer.Kill(); explorer.WaitForExit(5000); Log("Explorer process " + explorer.Id + " ended"); }
                        catch (Exception ex) { LogErr("Ending Explorer process " + explorer.Id, ex); }
                    }
                try
                {
                    Process.Start(new ProcessStartInfo(ExplorerPath()) { UseShellExecute = false }).Dispose();
                    Log("Explorer started");
                }
                catch (Exception ex) { throw new InvalidOperationException("Explorer could not be started again: " + ex.Message, ex); }
                // The shell needs a moment before it can open folder windows.
                if (folders.Count > 0) Thread.Sleep(2000);
            }
            else
            {
                IntPtr result;
                NativeMethods.SendMessageTimeout(NativeMethods.HWND_BROADCAST, NativeMethods.WM_SETTINGCHANGE, IntPtr.Zero, "ShellState",
                    NativeMethods.SMTO_ABORTIFHUNG, 1000, out result);
                Log("Settings change broadcast");
                NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED, NativeMethods.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                Log("Shell change notification sent");
                foreach (dynamic window in windows)
                {
                    try { window.Quit(); }
                    catch (Exception ex) { LogErr("Closing an Explorer window", ex); }
                }
            }
            foreach (string folder in folders)
            {
                try { Process.Start(ExplorerPath(), "\"" + folder + "\"").Dispose(); Log("Reopened " + folder); }
                catch (Exception ex) { LogErr("Reopening " + folder, ex); }
            }
        }
    }
}
