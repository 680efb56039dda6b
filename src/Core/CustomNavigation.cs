/*
 * Pins user-chosen files and folders into Explorer's navigation pane by writing per-user CLSID
 * entries whose Instance is the folder-shortcut class pointed at a target folder. For a file, that
 * target is a private proxy folder holding a shortcut to the file. Metadata for each item lives
 * under a private key. Enabling writes the class, desktop namespace and NewStartPanel entries, and
 * disabling removes them. Every key written carries an owner marker, and reusing or deleting a
 * slot is refused when a key exists without it. Add, SetEnabled and Delete check the metadata
 * first, and Add and Register roll back partial work when a step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;

namespace ValmeLia.Core
{
    /// <summary>
    /// User-defined Explorer navigation items. Files receive a local proxy shortcut
    /// so they appear as native Explorer entries without modifying protected Windows
    /// folder objects. All stored entries are ownership-marked and reversible.
    /// </summary>
    internal static partial class CustomNavigation
    {
        /// <summary>
        /// One navigation entry. Id holds a GUID string, and InitialEnabled is filled only by Load,
        /// from what the registry shows at load time.
        /// </summary>
        internal sealed class Item
        {
            public string Id;
            public string Path;
            public string Name;
            public bool IsFile;
            public bool InitialEnabled;
        }

        /// <summary>
        /// Marker string stored under OwnerValue in every key this class writes; Owned compares it
        /// ordinally, so any other text or casing counts as foreign.
        /// </summary>
        private const string Owner = "ValmeLia.CustomNavigation.v1";
        private const string OwnerValue = "ValmeLiaOwner";
        private const string MetadataRoot = @"Software\ValmeLia\CustomNavigation";
        private const string ClassRoot = @"Software\Classes\CLSID\";
        private const string ClassRoot32 = @"Software\Classes\Wow6432Node\CLSID\";
        private const string DesktopRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\";
        /// <summary>
        /// Register sets a DWORD value named by the item id to 1 in this key, and Unregister
        /// deletes that value.
        /// </summary>
        private const string DesktopHidden = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
        private const string FolderShortcutClsid = "{0E5AAE11-A475-4C5B-AB00-C66DE400274E}";
        /// <summary>
        /// File name of the shortcut placed inside a file item's proxy directory.
        /// </summary>
        private const string ProxyShortcut = "Open file.lnk";

        /// <summary>
        /// Normalizes any GUID format to braced upper case, so registry paths built from one id
        /// always match; for example "1b4c0e2a-0000-0000-0000-000000000001" becomes
        /// "{1B4C0E2A-0000-0000-0000-000000000001}". Non-GUID text throws
        /// InvalidOperationException, which Load catches to skip stray subkeys.
        /// </summary>
        private static string CanonicalId(string id)
        {
            Guid parsed;
            if (!Guid.TryParse(id, out parsed)) throw new InvalidOperationException("Invalid custom item identifier.");
            return parsed.ToString("B").ToUpperInvariant();
        }

        /// <summary>
        /// Build a registration request from an existing file or folder. Explorer
        /// namespace extensions require a COM CLSID; therefore this creates a
        /// documented folder-shortcut instance whose target is the chosen path.
        /// A missing target is rejected before any desktop/Explorer object is created.
        /// </summary>
        public static Item FromPath(string value)
        {
            // Whitespace is trimmed before quotes, so a pasted "\"C:\\Data\"" is accepted.
            string text = (value ?? string.Empty).Trim().Trim('"');
            if (text.Length == 0) throw new ArgumentException("Enter a file or folder path.");
            // Variables are expanded before the rooted check, so a value like %USERPROFILE%\Docs
            // passes once expanded.
            string raw = Environment.ExpandEnvironmentVariables(text);
            if (!Path.IsPathRooted(raw)) throw new ArgumentException("Enter an absolute file or folder path.");
            string full = Path.GetFullPath(raw);
            // The directory test runs first, so IsFile is true only for an existing path that is
            // not a directory.
            bool isDirectory = Directory.Exists(full);
            bool isFile = !isDirectory && File.Exists(full);
            if (!isDirectory && !isFile) throw new ArgumentException("The file or folder does not exist or cannot be accessed.");
            // Trailing separators are stripped so "C:\Data\" is named "Data"; a drive root such as
            // "C:\" trims to "C:", which has no file name, so the full path becomes the name.
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(trimmed); if (String.IsNullOrEmpty(name)) name = full;
            // Each call makes a fresh id, and the item is neither stored nor registered until Add
            // runs.
            return new Item { Id = Guid.NewGuid().ToString("B").ToUpperInvariant(), Path = full, Name = name, IsFile = isFile };
        }

        public static List<Item> Load()
        {
            List<Item> items = new List<Item>();
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(MetadataRoot))
            {
                if (root == null) return items;
                foreach (string name in root.GetSubKeyNames())
                {
                    try
                    {
                        // Throws for a non-GUID subkey name; the catch below skips that entry.
                        string id = CanonicalId(name);
                        using (RegistryKey key = root.OpenSubKey(name))
                        {
                            if (!Owned(key)) continue;
                            string path = key.GetValue("Path") as string;
                            string label = key.GetValue("Name") as string;
                            // IsFile must be a DWORD (read back as int), so an entry stored as a
                            // string is skipped instead of misread.
                            object isFile = key.GetValue("IsFile"); // string/object, not implicit bool
                            if (String.IsNullOrEmpty(path) || String.IsNullOrEmpty(label) || !(isFile is int))
                                continue; // malformed persisted data must not brick navigation load
                            Item item = new Item { Id = id, Path = path, Name = label, IsFile = (int)isFile == 1 };
                            // Reflects the live registry state, not a stored flag, so an entry
                            // changed outside the application loads as disabled.
                            item.InitialEnabled = IsEnabled(item);
                            items.Add(item);
                        }
                    }
                    catch (ArgumentException) { } // private registry corruption; skip this entry
                    catch (InvalidOperationException) { }
                }
            }
            // Sorted by display name, case-insensitively in the current culture.
            items.Sort(delegate(Item a, Item b) { return String.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });
            return items;
        }

        /// <summary>
        /// A null key returns false, so callers treat a missing key the same as a foreign one.
        /// </summary>
        private static bool Owned(RegistryKey key)
        {
            return key != null && String.Equals(key.GetValue(OwnerValue) as string, Owner, StringComparison.Ordinal);
        }

        /// <summary>
        /// A missing key or an owned key passes; only an existing key without the marker throws.
        /// </summary>
        private static void AssertSlotAvailable(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                if (key != null && !Owned(key)) throw new InvalidOperationException("This navigation identifier is already used by another item.");
        }

        /// <summary>
        /// Enabled only when the desktop key and the ClassRoot key both carry the marker and the
        /// pin flag is DWORD 1; the Wow6432Node copy is not checked.
        /// </summary>
        private static bool IsEnabled(Item item)
        {
            string id = CanonicalId(item.Id);
            using (RegistryKey desktop = Registry.CurrentUser.OpenSubKey(DesktopRoot + id))
            using (RegistryKey cls = Registry.CurrentUser.OpenSubKey(ClassRoot + id))
            {
                object pinned = cls == null ? null : cls.GetValue("System.IsPinnedToNameSpaceTree");
                return Owned(desktop) && Owned(cls) && pinned is int && (int)pinned == 1;
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without braces or dashes, so every format of the same
        /// id maps to one folder under LocalApplicationData\ValmeLia\NavigationItems.
        /// </summary>
        private static string ProxyDirectory(string id)
        {
            Guid parsed;
            if (!Guid.TryParse(id, out parsed)) throw new InvalidOperationException("Invalid custom item identifier.");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeLia", "NavigationItems", parsed.ToString("N"));
        }

        /// <summary>
        /// Returns the directory, not the shortcut path, because Register stores it as
        /// TargetFolderPath, so the entry targets a folder that holds the shortcut to the file.
        /// </summary>
        internal static string MakeProxy(Item item, string proxyDirectory, Action<string, string> createShortcut)
        {
            Directory.CreateDirectory(proxyDirectory);
            string target = Path.Combine(proxyDirectory, ProxyShortcut);
            createShortcut(item.Path, target);
            return proxyDirectory;
        }

        /// <summary>
        /// The check follows IsFile, so a path that was a file and is now a folder fails.
        /// </summary>
        private static void CheckTarget(Item item)
        {
            if (!(item.IsFile ? File.Exists(item.Path) : Directory.Exists(item.Path)))
                throw new InvalidOperationException("The selected file or folder is missing or cannot be accessed: " + item.Path);
        }

        /// <summary>
        /// Yields the class path, plus the Wow6432Node path on 64-bit Windows; the sequence is lazy
        /// and re-enumerated by each loop that uses it.
        /// </summary>
        private static IEnumerable<string> ClassPaths(string id)
        {
            yield return ClassRoot + id;
            if (Environment.Is64BitOperatingSystem) yield return ClassRoot32 + id;
        }

        /// <summary>
        /// All checks (id, target, every slot) run before anything is written, so a foreign key
        /// stops the call with nothing changed.
        /// </summary>
        private static void Register(Item item, Action<string, string> createShortcut)
        {
            string id = CanonicalId(item.Id);
            CheckTarget(item);
            foreach (string path in ClassPaths(id)) AssertSlotAvailable(path);
            AssertSlotAvailable(DesktopRoot + id);
            // Set after the proxy exists but before the first class key, so a failed MakeProxy
            // rolls back only the proxy while any later failure also runs Unregister.
            bool classCreated = false;
            try
            {
                // Folders are targeted directly; files go through the proxy directory.
                string instanceTarget = item.IsFile ? MakeProxy(item, ProxyDirectory(id), createShortcut) : item.Path;
                classCreated = true;
                foreach (string classPath in ClassPaths(id))
                using (RegistryKey cls = Registry.CurrentUser.CreateSubKey(classPath))
                {
                    if (cls == null) throw new InvalidOperationException("Cannot create the navigation item.");
                    // The marker is written first so that a key left half-written by a failure is
                    // still owned and can be removed by the rollback.
                    cls.SetValue(OwnerValue, Owner);
                    cls.SetValue(String.Empty, item.Name);
                    cls.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
                    cls.SetValue("SortOrderIndex", 0x42, RegistryValueKind.DWord);
                    using (RegistryKey icon = cls.CreateSubKey("DefaultIcon"))
                        icon.SetValue(String.Empty, item.IsFile ? "%SystemRoot%\\System32\\shell32.dll,-1" : "%SystemRoot%\\System32\\imageres.dll,-3", RegistryValueKind.ExpandString);
                    using (RegistryKey shell = cls.CreateSubKey("InProcServer32"))
                    {
                        shell.SetValue(String.Empty, "%SystemRoot%\\System32\\shell32.dll", RegistryValueKind.ExpandString);
                        shell.SetValue("ThreadingModel", "Both", RegistryValueKind.String);
                    }
                    using (RegistryKey instance = cls.CreateSubKey("Instance"))
                    {
                        // The instance uses the folder-shortcut class, and its InitPropertyBag
                        // below supplies the target path.
                        instance.SetValue("CLSID", FolderShortcutClsid, RegistryValueKind.String);
                        using (RegistryKey bag = instance.CreateSubKey("InitPropertyBag"))
                        {
                            bag.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
                            bag.SetValue("TargetFolderPath", instanceTarget, RegistryValueKind.String);
                        }
                    }
                    using (RegistryKey shellFolder = cls.CreateSubKey("ShellFolder"))
                    {
                        shellFolder.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
                        shellFolder.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
                    }
                }
                // The desktop namespace key also carries the marker, which IsEnabled and
                // Unregister require.
                using (RegistryKey desktop = Registry.CurrentUser.CreateSubKey(DesktopRoot + id))
                {
                    desktop.SetValue(OwnerValue, Owner);
                    desktop.SetValue(String.Empty, item.Name);
                }
                using (RegistryKey hidden = Registry.CurrentUser.CreateSubKey(DesktopHidden))
                    hidden.SetValue(id, 1, RegistryValueKind.DWord);
            }
            catch
            {
                // Roll back a partially registered item before rethrowing.
                if (classCreated) { try { Unregister(item); } catch { } }
                // Runs for every failure; for folder items it returns at once, and the bare throw
                // rethrows the original exception rather than a rollback error.
                RemoveProxy(item);
                throw;
            }
        }

        /// <summary>
        /// A missing key is a no-op, while a foreign key throws. The read-only handle is closed
        /// before DeleteSubKeyTree, whose false argument ignores a key that has vanished meanwhile.
        /// </summary>
        private static void RemoveOwnedKey(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                if (key == null) return;
                if (!Owned(key)) throw new InvalidOperationException("A navigation entry is owned by another application and was not removed.");
            }
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
        }

        /// <summary>
        /// Removes only the registration; the metadata key and proxy stay, so the item can be
        /// enabled again later.
        /// </summary>
        private static void Unregister(Item item)
        {
            string id = CanonicalId(item.Id);
            // Validate everything first; avoid partially unpinning and erroring.
            foreach (string path in ClassPaths(id)) AssertSlotAvailable(path);
            AssertSlotAvailable(DesktopRoot + id);
            // The desktop entry goes first, then each class view; a second disable finds nothing
            // and succeeds because missing keys are skipped.
            RemoveOwnedKey(DesktopRoot + id);
            foreach (string path in ClassPaths(id)) RemoveOwnedKey(path);
            // Opened writable, and DeleteValue with false ignores a value that is already gone.
            using (RegistryKey hidden = Registry.CurrentUser.OpenSubKey(DesktopHidden, true))
                if (hidden != null) hidden.DeleteValue(id, false);
        }

        /// <summary>
        /// Only file items have a proxy. The directory is deleted only when empty, so anything else
        /// placed in it is left in place.
        /// </summary>
        private static void RemoveProxy(Item item)
        {
            if (!item.IsFile) return;
            string proxyDirectory = ProxyDirectory(item.Id);
            string proxy = Path.Combine(proxyDirectory, ProxyShortcut);
            try
            {
                if (File.Exists(proxy)) File.Delete(proxy);
                if (Directory.Exists(proxyDirectory) && Directory.GetFileSystemEntries(proxyDirectory).Length == 0) Directory.Delete(proxyDirectory, false);
            }
            catch (IOException) { } // locked/in-use proxy is harmless; next uninstall can retry
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Points the shortcut at the target, uses the target's containing folder as the working
        /// directory and "Open &lt;name&gt;" as the description, then saves it to the shortcut
        /// path. The finally block releases the COM object even when a call throws.
        /// </summary>
        private static void CreateShortcut(string target, string shortcut)
        {
            object shellLink = new ShellLinkObject();
            try
            {
                IShellLinkW link = (IShellLinkW)shellLink;
                link.SetPath(target);
                string workDir = Path.GetDirectoryName(target);
                if (!String.IsNullOrEmpty(workDir)) link.SetWorkingDirectory(workDir);
                link.SetDescription("Open " + Path.GetFileName(target));
                ((IPersistFile)shellLink).Save(shortcut, true);
            }
            finally { Marshal.FinalReleaseComObject(shellLink); }
        }

        /// <summary>
        /// Public entry that passes the real shortcut writer to AddWithShortcut.
        /// </summary>
        public static void Add(Item item, bool enabled)
        {
            AddWithShortcut(item, enabled, CreateShortcut);
        }

        /// <summary>
        /// Any existing metadata key for the id throws, owned or not, so the same id cannot be
        /// added twice.
        /// </summary>
        internal static void AddWithShortcut(Item item, bool enabled, Action<string, string> createShortcut)
        {
            string id = CanonicalId(item.Id);
            CheckTarget(item);
            using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(MetadataRoot + "\\" + id))
                if (existing != null) throw new InvalidOperationException("This custom navigation item already exists.");
            bool registered = false;
            try
            {
                // Registration happens before the metadata write; if that write then fails, the
                // catch undoes the registration.
                if (enabled) { Register(item, createShortcut); registered = true; }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MetadataRoot + "\\" + id))
                {
                    if (key == null) throw new InvalidOperationException("Cannot save the navigation item.");
                    key.SetValue(OwnerValue, Owner);
                    key.SetValue("Path", item.Path);
                    key.SetValue("Name", item.Name);
                    key.SetValue("IsFile", item.IsFile ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch
            {
                // Rollback steps are each wrapped so their own failures cannot replace the
                // original exception.
                if (registered) { try { Unregister(item); } catch { } }
                try { RemoveOwnedKey(MetadataRoot + "\\" + id); } catch { }
                // Only needed after a successful Register, because a failed Register already
                // removes its proxy.
                if (registered) RemoveProxy(item);
                throw;
            }
        }

        public static void SetEnabled(Item item, bool enabled)
        {
            SetEnabledWithShortcut(item, enabled, CreateShortcut);
        }

        /// <summary>
        /// Requires owned metadata. Enabling an enabled item rewrites its owned keys in place, and
        /// disabling a disabled one does nothing, since missing keys are skipped.
        /// </summary>
        internal static void SetEnabledWithShortcut(Item item, bool enabled, Action<string, string> createShortcut)
        {
            string id = CanonicalId(item.Id);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(MetadataRoot + "\\" + id))
                if (!Owned(key)) throw new InvalidOperationException("The custom navigation item could not be found.");
            if (enabled) Register(item, createShortcut); else Unregister(item);
        }

        /// <summary>
        /// Runs in order registration, metadata, proxy; if Unregister throws on a foreign key, the
        /// metadata stays so the item still loads.
        /// </summary>
        public static void Delete(Item item)
        {
            string id = CanonicalId(item.Id);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(MetadataRoot + "\\" + id))
                if (!Owned(key)) throw new InvalidOperationException("The custom navigation item could not be found.");
            Unregister(item);
            RemoveOwnedKey(MetadataRoot + "\\" + id);
            RemoveProxy(item);
        }

        /// <summary>
        /// Declared in the vtable order of IShellLinkW, so every earlier method must stay listed
        /// for SetPath and the other calls used here to reach the right slots.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, IntPtr data, uint flags);
            void GetIDList(out IntPtr list);
            void SetIDList(IntPtr list);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description, int count);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int count);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int count);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int command);
            void SetShowCmd(int command);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
        }
    }
}
