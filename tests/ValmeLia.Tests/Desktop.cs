using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

/// <summary>
/// A desktop of its own: a registry (Mono keeps HKCU under HOME and HKLM under
/// MONO_REGISTRY_PATH), the stand-ins' state folder, and the built program started in it through
/// stubs/windows. The test process itself runs on the desktop tests/run gave it; Current is that
/// one. Another process's registry values are read from Mono's files, because Mono keeps the
/// values it loaded for the life of a process.
/// </summary>
internal sealed class Desktop : IDisposable
{
    public static readonly string Exe = typeof(ValmeLia.Program).Assembly.Location;
    static readonly string Wrapper = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Exe), "..", "..", "..", "..", "..", "stubs", "windows"));
    public static readonly Desktop Current = new Desktop(ValmeLia.Core.ShellHelper.IsWin11 ? "11" : "10", Environment.GetEnvironmentVariable("HOME"),
        Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), Environment.GetEnvironmentVariable("WINDOWS_STUB_STATE"));

    public readonly string Windows, Home, Machine, State;
    readonly List<Process> started = new List<Process>();

    Desktop(string windows, string home, string machine, string state) { Windows = windows; Home = home; Machine = machine; State = state; }

    /// <summary>A new user's desktop on Windows 10 or 11.</summary>
    public static Desktop New(string windows = "11")
    {
        string root = Path.Combine(Path.GetTempPath(), "desktop-" + Guid.NewGuid().ToString("N"));
        Desktop desktop = new Desktop(windows, Path.Combine(root, "home"), Path.Combine(root, "machine"), Path.Combine(root, "state"));
        Directory.CreateDirectory(desktop.Home); Directory.CreateDirectory(desktop.State);
        return desktop;
    }

    ProcessStartInfo Start(string program, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(Wrapper, Windows + " " + program + " " + arguments) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Machine;
        start.EnvironmentVariables["WINDOWS_STUB_STATE"] = State;
        return start;
    }

    /// <summary>Runs ValmeLia.exe with the arguments and returns its exit code.</summary>
    public int Run(string arguments, int timeoutMs = 30000)
    {
        using (Process p = Process.Start(Start("mono \"" + Exe + "\"", arguments)))
        {
            if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException("ValmeLia.exe " + arguments + " did not end"); }
            return p.ExitCode;
        }
    }

    /// <summary>Starts a program in the background; it is ended by Dispose.</summary>
    public Process Launch(string program, string arguments)
    {
        Process p = Process.Start(Start(program, arguments));
        started.Add(p);
        return p;
    }

    public void Dispose()
    {
        foreach (Process p in started) { try { if (!p.HasExited) p.Kill(); } catch { } }
        Pkill("-x explorer.exe");
        try { Directory.Delete(Path.GetDirectoryName(Home), true); } catch (IOException) { }
    }

    public static void Pkill(string arguments)
    {
        using (Process p = Process.Start(new ProcessStartInfo("pkill", arguments) { UseShellExecute = false })) p.WaitForExit();
    }

    /// <summary>
    /// Starts the stand-in shell and opens a folder window for each folder. The shell is not this
    /// process's child, so that Mono lists it under its own name as it does any other process.
    /// </summary>
    public void Explorer(params string[] folders)
    {
        using (Process p = Process.Start(Start("sh", "-c \"explorer.exe >/dev/null 2>&1 &\""))) p.WaitForExit();
        WaitFor(() => File.Exists(Path.Combine(State, "shell.pid")));
        foreach (string folder in folders) OpenWindow(folder);
    }

    public void OpenWindow(string folder)
    {
        using (Process p = Process.Start(Start("explorer.exe", "\"" + folder + "\""))) p.WaitForExit();
    }

    public string StateFile(string name)
    {
        string path = Path.Combine(State, name);
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition()) { if (DateTime.Now > end) return false; Thread.Sleep(100); }
        return true;
    }

    //---------------------------------------------------------- Mono's registry files

    string KeyDir(string key)
    {
        int slash = key.IndexOf('\\');
        string hive = key.Substring(0, slash), sub = key.Substring(slash + 1).ToLowerInvariant().Replace('\\', '/');
        return hive == "HKEY_LOCAL_MACHINE" ? Path.Combine(Machine, "LocalMachine", sub) : Path.Combine(Home, ".mono", "registry", "CurrentUser", sub);
    }

    public bool KeyExists(string key) { return Directory.Exists(KeyDir(key)); }

    /// <summary>The value as Mono stored it (an int for a DWORD), or null.</summary>
    public object Value(string key, string name)
    {
        string file = Path.Combine(KeyDir(key), "values.xml");
        if (!File.Exists(file)) return null;
        foreach (XElement v in XDocument.Load(file).Root.Elements("value"))
            if ((string)v.Attribute("name") == name)
                return (string)v.Attribute("type") == "int" ? (object)int.Parse(v.Value) : v.Value;
        return null;
    }

    /// <summary>Writes a DWORD (an int) or string value into this desktop's registry, keeping the others.</summary>
    public void Set(string key, string name, object value)
    {
        string dir = KeyDir(key), file = Path.Combine(dir, "values.xml");
        Directory.CreateDirectory(dir);
        XDocument doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
        foreach (XElement v in new List<XElement>(doc.Root.Elements("value")))
            if ((string)v.Attribute("name") == name) v.Remove();
        doc.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
        File.WriteAllText(file, doc.Root.ToString());
    }

    //---------------------------------------------------------- the test process's own desktop

    /// <summary>
    /// Returns the test process's desktop to a new user's: the keys the program writes, its
    /// files, the stand-ins' state, and any watcher or shell started by an earlier test.
    /// </summary>
    public static void Reset()
    {
        Pkill("-f ValmeLia.exe./watch");
        Pkill("-x explorer.exe");
        foreach (string key in new[] { @"Software\ValmeLia", @"Software\Classes", @"Software\Microsoft", @"Software\VelsaviaThemeUI", @"Software\VelsaviaExplorer" })
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node", false);
        foreach (string file in Directory.GetFiles(Current.State)) File.Delete(file);
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeLia");
        if (Directory.Exists(data)) Directory.Delete(data, true);
        ValmeLia.Core.ShellHelper.RunLog.Clear();
        Ui.Messages.Clear();
        Ui.Answers.Clear();
    }
}
