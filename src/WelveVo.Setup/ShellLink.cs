namespace WelveVo.Setup {
    using System.Runtime.InteropServices;

    public static partial class Installer {
        /// <summary>
        /// The shell's ShellLink COM class (CLSID_ShellLink); CreateShortcut casts an instance to
        /// IShellLinkW and IPersistFile to write a .lnk file.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink {
        }
    }
}
