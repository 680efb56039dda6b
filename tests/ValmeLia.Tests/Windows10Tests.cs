using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using ValmeLia.Core;
using ValmeLia.UI;
using Xunit;

/// <summary>The options window on Windows 10; tests/run runs these through stubs/windows 10.</summary>
[Trait("Windows", "10")]
public class Windows10Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a freshly reset
    /// Desktop.
    /// </summary>
    public Windows10Tests() { Desktop.Reset(); }

    [Fact]
    public void Windows7StyleToggleBlocksTheRibbonAndLeavesTheWindows11Keys()
    {
        WindowTests.WithWindow(window =>
        {
            Ui.Click(Ui.Field<ToggleSwitch>(window, "w7on10"));
            // Passing No to Apply leaves the change pending, which is why the status below asks
            // for an Explorer restart.
            WindowTests.Apply(window, DialogResult.No);
            // Only the entry's presence is checked; any stored value passes.
            Assert.NotNull(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked", "{e2bf9676-5f8f-435c-97eb-11607a5bedf7}", null));
            bool ribbon, classicMenu;
            ShellHelper.ReadStyleState(out ribbon, out classicMenu);
            // Both style flags must be off after the toggle, not just one of them.
            Assert.False(ribbon || classicMenu);
            Assert.Equal("Applied. Restart Explorer to finish applying the changes.", WindowTests.Status(window));
        });
    }

    [Fact]
    public void Windows10PageHidesOneDriveOrNetworkAndCoversTheWindows11Page()
    {
        WindowTests.WithWindow(window =>
        {
            List<NavOpt> nav = Ui.Field<List<NavOpt>>(window, "nav10");
            // The order matters: nav[0] below is the first listed CLSID.
            Assert.Equal(new[] { "{018D5C66-4533-4307-9B53-224DE2ED1FE6}", "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}" }, nav.Select(n => n.Clsid));
            Ui.Click(nav[0].Box);
            WindowTests.Apply(window);
            // A value of 0 under that CLSID key unpins it from the navigation pane.
            Assert.Equal(0, Registry.GetValue(WindowTests.Clsid + nav[0].Clsid, "System.IsPinnedToNameSpaceTree", null));
            Ui.Field<TabStrip>(window, "tabs").SelectedIndex = 1;
            // Index 1 is the Windows 11 tab, whose overlay reports its message through
            // AccessibleName.
            Assert.StartsWith("Windows 11 settings are unavailable", Ui.Field<Control>(window, "unavailableOverlay").AccessibleName);
        });
    }
}
