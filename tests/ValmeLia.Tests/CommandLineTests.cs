/*
 * Runs ValmeLia.exe under mono against a sandboxed desktop and checks its effects through the
 * registry, the state files that desktop keeps ("attributes", "broadcasts", "shell.pid") and the X
 * window list. The constants below are the full-path forms of the keys ShellHelper and Watcher
 * write. Each test builds a fresh Desktop, sets registry values or opens windows, runs one mode,
 * then polls with WaitFor, because the watcher and the shell restart finish after Run or Launch
 * returns.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The command-line modes, each run as ValmeLia.exe through stubs/windows on a desktop of its own.
/// </summary>
public class CommandLineTests
{
    const string NameSpace = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\";
    const string NameSpace32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\";
    static readonly string[] Folders = { "{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}", "{d3162b92-9365-467a-956b-92703aca08af}",
        "{088e3905-0323-4b02-9826-5d99428e115f}", "{3dfdf296-dbec-4fb4-81d1-6a3438bcf4de}",
        "{24ad3ad4-a569-4530-98e1-ab02f9417aa8}", "{f86fa3ab-70d2-4fc7-9c99-fcbf05467f3a}" };
    const string Settings = @"HKEY_CURRENT_USER\Software\ValmeLia";
    const string Ribbon = @"HKEY_CURRENT_USER\Software\Classes\CLSID\{d93ed569-3b3e-4bff-8355-3c44f6a52bb5}\InprocServer32";
    const string ClassicMenu = @"HKEY_CURRENT_USER\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32";

    [Fact]
    public void ThisPcHelperShowsAndHidesTheSixFoldersAndRefusesUnknownActions()
    {
        using (Desktop desktop = Desktop.New())
        {
            Assert.Equal(0, desktop.Run("/thispc show"));
            // RunThisPcHelper adds the WOW6432Node root only on a 64-bit system, so this expects
            // the keys in both views.
            Assert.All(Folders, f => Assert.True(desktop.KeyExists(NameSpace + f) && desktop.KeyExists(NameSpace32 + f), f));
            // The switch and action are written in other letter cases here, and the test still
            // expects success.
            Assert.Equal(0, desktop.Run("/THISPC Hide"));
            Assert.All(Folders, f => Assert.False(desktop.KeyExists(NameSpace + f) || desktop.KeyExists(NameSpace32 + f), f));
            // Any action other than show or hide makes RunThisPcHelper return 2 before touching a
            // key.
            Assert.Equal(2, desktop.Run("/thispc toggle"));
        }
    }

    [Fact]
    public void WatcherAppliesTheOptionsToEveryExplorerWindowOnce()
    {
        using (Desktop desktop = Desktop.New())
        {
            desktop.Explorer("/tmp", "/usr");
            desktop.Set(Settings, "DisableMica", 1);
            desktop.Set(Settings, "HideCaptionIcon", 1);
            desktop.Launch("mono", "\"" + Desktop.Exe + "\" /watch");
            // Each window gets two lines, one per attribute call in Watcher.Apply, so two windows
            // give four.
            Assert.True(Desktop.WaitFor(() => Lines(desktop.StateFile("attributes")).Length == 4), desktop.StateFile("attributes"));
            // The format is handle, call, attribute, value. DisableMica picks attribute 38 with
            // value 1 (no backdrop), so this desktop must report build 22621 or later. Only
            // HideCaptionIcon is set, so Flags = 0 | 2 = 2 and Mask = 1 | 2 = 3.
            Assert.Equal(new[] { "0x10010 dwm 38 1", "0x10010 nonclient 2 3", "0x10020 dwm 38 1", "0x10020 nonclient 2 3" }, Lines(desktop.StateFile("attributes")));
            // A window opened later gets the options too; the first two are not touched again.
            desktop.OpenWindow("/var");
            // The two older handles stay in the watcher's applied map with the same set, 1 | 4 =
            // 5, so only the new handle adds lines.
            Assert.True(Desktop.WaitFor(() => Lines(desktop.StateFile("attributes")).Length == 6), desktop.StateFile("attributes"));
            Assert.Equal(new[] { "0x10030 dwm 38 1", "0x10030 nonclient 2 3" }, Lines(desktop.StateFile("attributes")).Skip(4));
            // Apply stores each call's result. 0 means both calls succeeded.
            Assert.True(Desktop.WaitFor(() => 0.Equals(desktop.Value(Settings, "MicaLastResult")) && 0.Equals(desktop.Value(Settings, "ThemeLastResult"))));
        }
    }

    [Fact]
    public void WatcherEndsWhenNoOptionIsOn()
    {
        using (Desktop desktop = Desktop.New())
        {
            desktop.Explorer("/tmp");
            desktop.Set(Settings, "DisableMica", 0);
            // The watcher treats only a value of 1 as on, so 2 counts as off. With all three
            // options off, its loop returns before any window is touched.
            desktop.Set(Settings, "HideCaptionIcon", 2);
            Assert.Equal(0, desktop.Run("/x /mica", 15000));
            Assert.Equal(string.Empty, desktop.StateFile("attributes"));
        }
    }

    [Fact]
    public void WatcherUsesTheOlderMicaAttributeBeforeBuild22621()
    {
        using (Desktop desktop = Desktop.New("10"))
        {
            desktop.Explorer("/tmp");
            desktop.Set(Settings, "HideCaptionText", 1);
            desktop.Launch("mono", "\"" + Desktop.Exe + "\" /watch");
            // Below build 22621 Apply uses attribute 1029, where 1 means Mica on. HideCaptionText
            // alone gives Flags 1 with Mask 3.
            Assert.True(Desktop.WaitFor(() => Lines(desktop.StateFile("attributes")).Length == 2), desktop.StateFile("attributes"));
            // Mica is off, so the older attribute gets its default: Mica on.
            Assert.Equal(new[] { "0x10010 dwm 1029 1", "0x10010 nonclient 1 3" }, Lines(desktop.StateFile("attributes")));
        }
    }

    [Fact]
    public void HeadlessSwitchesWriteTheStyleKeysAndTellExplorer()
    {
        using (Desktop desktop = Desktop.New())
        {
            Assert.Equal(0, desktop.Run("/e10 /C10 /unknown"));
            Assert.True(desktop.KeyExists(Ribbon));
            Assert.True(desktop.KeyExists(ClassicMenu));
            // WM_SETTINGCHANGE sent to HWND_BROADCAST, and SHCNE_ASSOCCHANGED: the refresh path
            // without restart.
            Assert.Contains("message 0x001a to 0xffff", desktop.StateFile("broadcasts"));
            Assert.Contains("SHChangeNotify 0x08000000", desktop.StateFile("broadcasts"));
        }
    }

    [Fact]
    public void HeadlessFlagsTurnTheOtherSideOfTheirPairOff()
    {
        using (Desktop desktop = Desktop.New())
        {
            // Every run in this test passes /x, and the final check expects no broadcast at all.
            desktop.Run("/e10 /c10 /x");
            Assert.True(desktop.KeyExists(Ribbon));
            Assert.True(desktop.KeyExists(ClassicMenu));
            // /e11 takes the ribbon pair's off branch, which deletes its key tree. The menu pair
            // gets neither flag and is left as it was.
            desktop.Run("/e11 /x");
            Assert.False(desktop.KeyExists(Ribbon));
            Assert.True(desktop.KeyExists(ClassicMenu));
            // The last flag of a pair wins.
            desktop.Run("/c11 /e11 /e10 /x");
            Assert.True(desktop.KeyExists(Ribbon));
            Assert.False(desktop.KeyExists(ClassicMenu));
            Assert.Equal(string.Empty, desktop.StateFile("broadcasts"));
        }
    }

    [Fact]
    public void HeadlessRestartEndsAndStartsTheShell()
    {
        using (Desktop desktop = Desktop.New())
        {
            desktop.Explorer("/tmp");
            string before = desktop.StateFile("shell.pid");
            // /r expects the restart path. Explorer processes are ended and the shell is started
            // again, with no broadcast sent.
            Assert.Equal(0, desktop.Run("/c10 /r"));
            Assert.True(Desktop.WaitFor(() => desktop.StateFile("shell.pid") != before && desktop.StateFile("shell.pid").Length > 0));
            Assert.False(Alive(before));
            Assert.True(Alive(desktop.StateFile("shell.pid")));
            Assert.Equal(string.Empty, desktop.StateFile("broadcasts"));
        }
    }

    [Fact]
    public void HeadlessSwitchesDoNothingOnWindows10()
    {
        using (Desktop desktop = Desktop.New("10"))
        {
            Assert.Equal(0, desktop.Run("/e10 /c10"));
            Assert.False(desktop.KeyExists(Ribbon));
            Assert.False(desktop.KeyExists(ClassicMenu));
            Assert.Equal(string.Empty, desktop.StateFile("broadcasts"));
        }
    }

    [Fact]
    public void StartBelowBuild10240ShowsOnlyAMessage()
    {
        using (Desktop desktop = Desktop.New())
        {
            // ReadWinBuild parses this string, so the program sees build 9600.
            desktop.Set(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "9600");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Desktop.Exe + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = desktop.Home;
            // Points mono's registry emulation at the sandbox's machine hive, together with HOME
            // for the user hive.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = desktop.Machine;
            string[] before = ProgramWindows();
            using (Process program = Process.Start(start))
            {
                // The message box has the program's title; the options window would be 1060 wide.
                string[] shown = null;
                Desktop.WaitFor(() => (shown = ProgramWindows().Except(before).ToArray()).Length > 0);
                program.Kill();
                Assert.Single(shown);
                // The second field is the width. Anything under 600 is taken as the message box,
                // not the 1060-wide options window.
                Assert.True(int.Parse(shown[0].Split(' ')[1]) < 600, shown[0]);
            }
        }
    }

    /// <summary>The windows titled ValmeLia on the screen, as "id width".</summary>
    static string[] ProgramWindows()
    {
        // xwininfo prints lines such as 0x2a00003 "ValmeLia": (...) 320x140+0+0, which this turns
        // into "0x2a00003 320".
        using (Process x = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true }))
            return Regex.Matches(x.StandardOutput.ReadToEnd(), "(0x[0-9a-f]+) \"ValmeLia\": \\(.*\\)\\s+(\\d+)x\\d+")
                .Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();
    }

    static bool Alive(string pid)
    {
        // Trim drops the newline the pid file may end with. A process whose stat shows state Z has
        // ended, even though its entry still exists.
        string stat = "/proc/" + pid.Trim() + "/stat";
        return File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z ");
    }

    static string[] Lines(string text)
    {
        // Empty entries are dropped, so an empty file counts 0 lines and a trailing newline adds
        // none.
        return text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
