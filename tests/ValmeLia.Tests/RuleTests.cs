using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using ValmeLia;
using ValmeLia.Core;
using ValmeLia.UI;
using Xunit;

/// <summary>The rules the jobs rest on, through the program's own classes.</summary>
public class RuleTests
{
    const string Settings = WindowTests.Settings;
    const string Run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

    public RuleTests() { Desktop.Reset(); }

    /// <summary>Puts a file where Mono would keep a registry key, so that writing the key fails.</summary>
    static void BlockKey(string key)
    {
        string path = Path.Combine(Desktop.Current.Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "in the way");
    }

    [Fact]
    public void RegOptReadsOnlyItsOnValueAsOnAndOffValueMinusOneDeletes()
    {
        const string key = Settings + @"\Test";
        RegOpt pin = new RegOpt("Pin", key, "Pinned", 1, -1, 0, true);
        Assert.False(pin.Read());
        pin.Write(true);
        Assert.Equal(1, Registry.GetValue(key, "Pinned", null));
        Assert.True(pin.Read());
        Registry.SetValue(key, "Pinned", 2, RegistryValueKind.DWord);
        Assert.False(pin.Read());
        pin.Write(false);
        Assert.Null(Registry.GetValue(key, "Pinned", null));

        RegOpt bar = new RegOpt("Bar", key, "Bar", 1, 0, 1, true);
        Assert.True(bar.DefaultOn);
        Registry.SetValue(key, "Bar", "text");
        Assert.True(bar.Read());
        bar.Write(false);
        Assert.Equal(0, Registry.GetValue(key, "Bar", null));
        Assert.False(bar.Read());
    }

    [Fact]
    public void SaveSettingsWritesEachPairByItsFirstFlagAndLogsFailures()
    {
        const string ribbon = @"Software\Classes\CLSID\{d93ed569-3b3e-4bff-8355-3c44f6a52bb5}\InprocServer32";
        const string menu = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32";
        Func<string, bool> exists = key => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k != null; };
        ShellHelper.SaveSettings(true, true, false, false, false, false);
        Assert.True(exists(ribbon));
        Assert.False(exists(menu));
        bool ribbonOn, menuOn;
        ShellHelper.ReadStyleState(out ribbonOn, out menuOn);
        Assert.True(ribbonOn && !menuOn);
        ShellHelper.SaveSettings(false, true, true, false, false, false);
        Assert.False(exists(ribbon));
        Assert.True(exists(menu));
        Assert.DoesNotContain(ShellHelper.RunLog, l => l.Contains("FAILED"));

        BlockKey(@"Software\Classes\CLSID\{d93ed569-3b3e-4bff-8355-3c44f6a52bb5}");
        ShellHelper.SaveSettings(true, false, false, true, false, false);
        Assert.Contains(ShellHelper.RunLog, l => l.Substring(14).StartsWith("FAILED  Windows 10 ribbon: "));
        Assert.False(exists(menu));
    }

    [Fact]
    public void ThisPcHelperReturnsOneWhenAKeyCannotBeWritten()
    {
        string blocker = Path.Combine(Desktop.Current.Machine, "LocalMachine", "software", "microsoft", "windows", "currentversion", "explorer", "mycomputer");
        Directory.CreateDirectory(Path.GetDirectoryName(blocker));
        File.WriteAllText(blocker, "in the way");
        Assert.Equal(1, ShellHelper.RunThisPcHelper("show"));
    }

    [Fact]
    public void MicaStatusShowsOnlyForAnAppliedDisableThatWindowsRefusedOrCannotDo()
    {
        object refused = unchecked((int)0x80070057);
        Assert.Null(ShellHelper.MicaErrorStatus(true, false, 22631, refused));
        Assert.Null(ShellHelper.MicaErrorStatus(false, false, 22631, refused));
        Assert.Null(ShellHelper.MicaErrorStatus(true, true, 22631, 0));
        Assert.Null(ShellHelper.MicaErrorStatus(true, true, 22631, null));
        Assert.Equal("Status: Windows refused the Mica change (0x80070057)", ShellHelper.MicaErrorStatus(true, true, 22631, refused));
        Assert.Contains("Windows 11", ShellHelper.MicaErrorStatus(true, true, 19045, 0));
    }

    [Fact]
    public void TypographyPatchesOnlyTheChosenFontSlots()
    {
        int dpi = (int)Math.Round(96f * ThemeColors.ScaleFactor);
        TypographyHelper.ApplyTypography("DejaVu Serif", 10, false, true, false, false, false);
        byte[] metrics = File.ReadAllBytes(Path.Combine(Desktop.Current.State, "nonclientmetrics"));
        Func<int, string> face = offset => Encoding.Unicode.GetString(metrics, offset + 28, 64).Split('\0')[0];
        Assert.Equal("DejaVu Serif", face(224));
        Assert.Equal(-(int)Math.Round(10 * dpi / 72.0), BitConverter.ToInt32(metrics, 224));
        Assert.Equal(400, BitConverter.ToInt32(metrics, 224 + 16));
        foreach (int other in new[] { 24, 124, 316, 408 }) Assert.Equal("Segoe UI", face(other));
        Assert.False(File.Exists(Path.Combine(Desktop.Current.State, "iconmetrics")));

        TypographyHelper.ApplyTypography("DejaVu Sans Mono", 12, true, false, false, true, false);
        metrics = File.ReadAllBytes(Path.Combine(Desktop.Current.State, "nonclientmetrics"));
        Assert.Equal("DejaVu Sans Mono", face(24));
        Assert.Equal("DejaVu Sans Mono", face(124));
        Assert.Equal("DejaVu Serif", face(224));
        string current; int pt;
        TypographyHelper.GetCurrentFont(out current, out pt);
        Assert.Equal("DejaVu Sans Mono", current);
        Assert.Equal(12, pt);
    }

    [Fact]
    public void MigrationCopiesTheOldValuesOnceAndStartsTheWatcher()
    {
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\VelsaviaThemeUI", "DisableMica", 0, RegistryValueKind.DWord);
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\VelsaviaExplorer", "DisableMica", 1, RegistryValueKind.DWord);
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\VelsaviaExplorer", "HideCaptionText", 1, RegistryValueKind.DWord);
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\VelsaviaExplorer", "HideCaptionIcon", 1, RegistryValueKind.DWord);
        Registry.SetValue(Settings, "HideCaptionIcon", 0, RegistryValueKind.DWord);
        MethodInfo migrate = typeof(Program).GetMethod("MigrateOldSettings", BindingFlags.NonPublic | BindingFlags.Static);
        migrate.Invoke(null, null);
        Assert.Equal(0, Registry.GetValue(Settings, "DisableMica", null));
        Assert.Equal(1, Registry.GetValue(Settings, "HideCaptionText", null));
        Assert.Equal(0, Registry.GetValue(Settings, "HideCaptionIcon", null));
        Assert.Equal("\"" + Desktop.Exe + "\" /watch", Registry.GetValue(Run, "ValmeLia", null));

        Registry.SetValue(Settings, "HideCaptionText", 0, RegistryValueKind.DWord);
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\VelsaviaThemeUI", "HideCaptionText", 1, RegistryValueKind.DWord);
        migrate.Invoke(null, null);
        Assert.Equal(0, Registry.GetValue(Settings, "HideCaptionText", null));
    }

    [Fact]
    public void WatcherCheckPointsARunEntryOfAnotherCopyAtThisOne()
    {
        Watcher.EnsureCurrentWatcher();
        Assert.Null(Registry.GetValue(Run, "ValmeLia", null));
        Registry.SetValue(Run, "ValmeLia", "\"C:\\Old\\ValmeLia.exe\" /watch");
        Watcher.EnsureCurrentWatcher();
        Assert.Equal("\"" + Desktop.Exe + "\" /watch", Registry.GetValue(Run, "ValmeLia", null));
    }

    [Fact]
    public void PositionPickerReadsTheIndexAgainstTheBuiltInOne()
    {
        const string key = WindowTests.Clsid + "{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}";
        ChoiceOpt gallery = ShellHelper.PosOpt("Gallery position", "{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}", 73);
        Assert.Equal(new[] { "Default", "Top", "Bottom" }, gallery.Items);
        Assert.Equal(0, gallery.ReadFn());
        Registry.SetValue(key, "SortOrderIndex", 73, RegistryValueKind.DWord);
        Assert.Equal(0, gallery.ReadFn());
        Registry.SetValue(key, "SortOrderIndex", 80, RegistryValueKind.DWord);
        Assert.Equal(2, gallery.ReadFn());
        gallery.WriteFn(1);
        Assert.True((int)Registry.GetValue(key, "SortOrderIndex", null) < 66);
        Assert.Equal(1, gallery.ReadFn());
        gallery.WriteFn(0);
        Assert.Null(Registry.GetValue(key, "SortOrderIndex", null));
    }

    [Fact]
    public void CustomItemsRefuseForeignKeysAndRollBackAFailedAdd()
    {
        string file = Path.Combine(Desktop.Current.Home, "report.txt");
        File.WriteAllText(file, "report");
        CustomNavigation.Item taken = CustomNavigation.FromPath(file);
        Registry.SetValue(WindowTests.Clsid + taken.Id, "", "another program");
        Assert.Throws<InvalidOperationException>(() => CustomNavigation.Add(taken, true));
        Assert.Equal("another program", Registry.GetValue(WindowTests.Clsid + taken.Id, "", null));
        Assert.Empty(CustomNavigation.Load());

        CustomNavigation.Item item = CustomNavigation.FromPath(file);
        Assert.Throws<IOException>(() => CustomNavigation.AddWithShortcut(item, true, (target, link) => { throw new IOException("disk full"); }));
        using (RegistryKey cls = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + item.Id)) Assert.Null(cls);
        Assert.Empty(CustomNavigation.Load());
        Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeLia", "NavigationItems", new Guid(item.Id).ToString("N"))));

        CustomNavigation.Add(item, false);
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + item.Id, "", "another program");
        Assert.Throws<InvalidOperationException>(() => CustomNavigation.Delete(item));
        Assert.Single(CustomNavigation.Load());
    }

    [Fact]
    public void PathDialogRefusesEmptyRelativeAndMissingPaths()
    {
        Ui.Run(() =>
        {
            using (CustomPathDialog dialog = new CustomPathDialog())
            {
                dialog.Show();
                PillButton add = Ui.All(dialog).OfType<PillButton>().Single(b => b.Text == "Add");
                foreach (string[] refusal in new[] {
                    new[] { "  ", "Enter a file or folder path." },
                    new[] { "notes/today.txt", "Enter an absolute file or folder path." },
                    new[] { "/no/such/folder", "The file or folder does not exist or cannot be accessed." } })
                {
                    Ui.Field<TextBox>(dialog, "pathBox").Text = refusal[0];
                    Ui.Click(add);
                    Assert.Equal(refusal[1], Ui.Field<Label>(dialog, "message").Text);
                    Assert.Null(dialog.SelectedItem);
                    Assert.True(dialog.Visible);
                }
                Ui.Field<TextBox>(dialog, "pathBox").Text = "\"" + Desktop.Current.Home + "\"";
                Ui.Click(add);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.False(dialog.SelectedItem.IsFile);
            }
        });
    }

    [Fact]
    public void ApplyKeepsTheBaselineOfWhatFailedAndAdvancesTheRest()
    {
        string blocker = Path.Combine(Desktop.Current.Machine, "LocalMachine", "software", "microsoft", "windows", "currentversion", "explorer", "mycomputer");
        Directory.CreateDirectory(Path.GetDirectoryName(blocker));
        File.WriteAllText(blocker, "in the way");
        WindowTests.WithWindow(window =>
        {
            Ui.Click(WindowTests.Toggle(window, "Show user folders in This PC"));
            Ui.Click(WindowTests.Toggle(window, "Show Recycle Bin"));
            WindowTests.Apply(window);
            Assert.Contains("FAILED  Show user folders in This PC: The This PC helper failed with exit code 1.", Ui.Messages.Single());
            Assert.Equal(1, Registry.GetValue(WindowTests.Clsid + "{645FF040-5081-101B-9F08-00AA002F954E}", "System.IsPinnedToNameSpaceTree", null));
            Assert.True(WindowTests.ApplyEnabled(window));
            File.Delete(blocker);
            WindowTests.Apply(window);
            Assert.Equal(1, Ui.Messages.Count);
            Assert.True(Desktop.Current.KeyExists(WindowTests.ThisPcDesktop));
            Assert.False(WindowTests.ApplyEnabled(window));
        });
    }
}
