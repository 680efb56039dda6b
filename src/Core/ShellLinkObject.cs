/*
 * The shell's link class (CLSID_ShellLink). Creating it asks COM for a new shortcut object, which
 * CreateShortcut then drives through IShellLinkW and saves through IPersistFile.
 */
using System.Runtime.InteropServices;

namespace ValmeLia.Core
{
    internal static partial class CustomNavigation
    {
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLinkObject
        {
        }
    }
}
