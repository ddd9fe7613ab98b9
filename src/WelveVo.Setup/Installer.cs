/*
 * Installs, upgrades and removes the program for the whole machine. Install validates the chosen
 * folder, locks its permissions and unpacks the embedded payload.zip into it. It then copies the
 * running setup executable in as Uninstall.exe and writes machine settings, policy values, the
 * all-users Run entry, shortcuts and the Apps & features entry, reporting each stage through the
 * progress callback. Uninstall reverses these steps, using the InstallDir value that Install saved
 * and ExistingInstallDir reads back. Several helpers only log or swallow their failures, while bad
 * input, a missing payload and licence problems throw and stop Install part way.
 */
namespace WelveVo.Setup {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// Choices for one Install call. The field initialisers are the defaults a caller gets for any
    /// field it leaves unset, and Install reads every one of these fields.
    /// </summary>
    public sealed class InstallOptions {
        public string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Dorratix", "WelveVo");
        public bool StartForAllUsers = true;
        /// <summary>
        /// Stored in the registry exactly as given; nothing in this file checks it against a list
        /// of modes.
        /// </summary>
        public string StartMode = "Tray";
        public bool StartupNotification = true;
        public bool StartMenuShortcut = true;
        public bool HideLicencePage;
        /// <summary>
        /// Kept with the environment variable unexpanded, and written to the policy key as text, so
        /// the stored value still contains %APPDATA%.
        /// </summary>
        public string DataPath = @"%APPDATA%\Dorratix\WelveVo";
        /// <summary>
        /// Created, and given user permissions, by PrepareShared during Install; a UNC path here is
        /// skipped there.
        /// </summary>
        public string SharedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorratix", "WelveVo", "Shared");
        public bool DesktopShortcut;
        /// <summary>
        /// Stored trimmed and upper-cased as PendingLicenceKey, whereas LicenseFile is a path to a
        /// file that is copied into the install folder.
        /// </summary>
        public string LicenceKey;
        public string LicenseFile;
    }

    public static partial class Installer {
        public const string Version = "1.0.0";
        public const string AppExe = "WelveVo.exe";

        /// <summary>
        /// All four key paths are opened under HKEY_LOCAL_MACHINE through Hklm, so the settings
        /// apply to the machine, not to one user.
        /// </summary>
        private const string MachineKey = @"SOFTWARE\Dorratix\WelveVo";
        private const string PolicyKey = @"SOFTWARE\Policies\Dorratix\WelveVo";
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WelveVo";

        /// <summary>
        /// Lives in the temp folder of the account running setup; every Log call appends a
        /// timestamped line here.
        /// </summary>
        public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "WelveVo-Setup.log");

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existing, string newName, int flags);

        /// <summary>
        /// Forces the 64-bit registry view, so a 32-bit setup process reads and writes the same
        /// keys as 64-bit code and is not redirected to WOW6432Node.
        /// </summary>
        private static RegistryKey Hklm() {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        /// <summary>
        /// Any write error is swallowed, so logging can never interrupt an install or uninstall
        /// step.
        /// </summary>
        public static void Log(string s) {
            try {
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}\r\n");
            } catch {
            }
        }

        /// <summary>True when any Microsoft Windows Desktop Runtime 8/9/10 is present.</summary>
        public static bool DesktopRuntimeInstalled() {
            // Looks only in the dotnet folder under Program Files and checks version-named
            // subfolders by prefix.
            try {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App");
                // For example, a subfolder "8.0.11" or "10.0.0" counts, while "7.0.20" does not.
                return Directory.Exists(dir) && Array.Exists(Directory.GetDirectories(dir),
                    d => Path.GetFileName(d).StartsWith("8.") || Path.GetFileName(d).StartsWith("9.") || Path.GetFileName(d).StartsWith("10."));
            } catch {
                // Any error reading the folders is reported as "not installed".
                return false;
            }
        }

        /// <summary>
        /// Returns null when the key or value is missing or is not a string. Install uses the
        /// result to detect a moved folder, and Uninstall uses it as the folder to remove.
        /// </summary>
        public static string ExistingInstallDir() {
            try {
                using (RegistryKey k = Hklm().OpenSubKey(MachineKey)) return k?.GetValue("InstallDir") as string;
            } catch {
                return null;
            }
        }

        /// <summary>Returns an error for unacceptable install folders (UNC, drive root, etc.), else null.</summary>
        public static string ValidateDir(string dir) {
            // Checks run in a fixed order: UNC before path normalising, and drive type last. The
            // first failing check decides the message.
            if (string.IsNullOrWhiteSpace(dir)) return "Choose an installation folder.";
            if (dir.StartsWith(@"\\")) return "Network (UNC) folders are not allowed. Install to a local drive on each Remote Desktop host.";
            string full;
            try { full = Path.GetFullPath(dir.Trim()); } catch { return "That folder path is not valid."; }
            // The trailing backslash is trimmed first, so "C:\" becomes "C:" (length 2) and is
            // rejected, while "C:\Apps" passes.
            if (!Path.IsPathRooted(full) || full.TrimEnd('\\').Length <= 2) return "Choose a folder, not the root of a drive.";
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Takes the parent of the current profile, e.g. C:\Users\name gives C:\Users, so every
            // profile folder is covered. The literal is used only when there is no parent.
            string users = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? @"C:\Users";
            // A plain prefix match, so a folder such as C:\Windows\Apps is also rejected.
            if (full.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) return "WelveVo cannot be installed inside the Windows folder.";
            if (full.StartsWith(users, StringComparison.OrdinalIgnoreCase)) return "User profile folders are not allowed (users could replace the program).";
            try {
                // Removable, network and optical drives fail the Fixed test; an exception here
                // means the root could not be inspected.
                var drive = new DriveInfo(Path.GetPathRoot(full));
                if (drive.DriveType != DriveType.Fixed) return "Choose a folder on a local fixed drive.";
            } catch {
                return "That drive is not available.";
            }
            return null;
        }

        /// <summary>
        /// Matches by process name without ".exe", across all sessions on the machine, and returns
        /// an empty array if the lookup fails.
        /// </summary>
        public static Process[] RunningInstances() {
            try {
                return Process.GetProcessesByName("WelveVo");
            } catch {
                return new Process[0];
            }
        }

        /// <summary>
        /// Each process is killed and given up to five seconds to exit; a failure is logged and the
        /// loop moves on to the next one.
        /// </summary>
        public static void CloseRunningInstances() {
            foreach (Process p in RunningInstances()) {
                try {
                    Log($"Closing WelveVo pid={p.Id} session={p.SessionId}");
                    p.Kill();
                    p.WaitForExit(5000);
                } catch (Exception ex) {
                    Log("Close failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs synchronously and calls progress at fixed percentages from 5 to 100. Any exception
        /// leaves whatever steps already ran in place.
        /// </summary>
        public static void Install(InstallOptions o, Action<int, string> progress) {
            Log($"Install v{Version} dir={o.InstallDir} allUsers={o.StartForAllUsers} mode={o.StartMode}");
            string badDir = ValidateDir(o.InstallDir);
            if (badDir != null) throw new InvalidOperationException(badDir);
            // Normalised the same way ValidateDir did (trim, then GetFullPath), so the folder used
            // is the one that was checked.
            string dir = Path.GetFullPath(o.InstallDir.Trim());

            progress(5, "Preparing installation folder");
            string oldDir = ExistingInstallDir();
            Directory.CreateDirectory(dir);

            progress(15, "Securing folder (administrators can change it, users can only run it)");
            // Done before extraction, so the files written next inherit the restricted
            // permissions. LockDown throws on failure, which stops Install.
            LockDown(dir);

            progress(30, "Copying WelveVo files");
            using (Stream s = typeof(Installer).Assembly.GetManifestResourceStream("payload.zip")) {
                if (s == null) throw new InvalidOperationException("Installer payload is missing.");
                using (var zip = new System.IO.Compression.ZipArchive(s, System.IO.Compression.ZipArchiveMode.Read)) {
                    foreach (var entry in zip.Entries) {
                        // Folder entries in a zip have an empty Name, so they are skipped; their
                        // folders are created from file paths instead.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        string target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                        // Each entry must resolve strictly inside the install folder; a name using
                        // ".." or an absolute path is rejected before anything is written. The
                        // trailing backslash keeps a sibling such as "WelveVo2" from matching
                        // "WelveVo".
                        if (!target.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Unsafe path in payload.");
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Existing files are overwritten, so re-running over the same folder
                        // replaces the program files.
                        entry.ExtractToFile(target, true);
                    }
                }
            }

            string selfPath = Process.GetCurrentProcess().MainModule.FileName;
            string uninstallCopy = Path.Combine(dir, "Uninstall.exe");
            // When setup is itself running as the installed Uninstall.exe, copying onto itself is
            // skipped.
            if (!string.Equals(selfPath, uninstallCopy, StringComparison.OrdinalIgnoreCase))
                File.Copy(selfPath, uninstallCopy, true);

            progress(50, "Installing licence");
            string licenceTarget = null;
            if (!string.IsNullOrWhiteSpace(o.LicenseFile)) {
                if (!File.Exists(o.LicenseFile)) throw new FileNotFoundException("Licence file not found.", o.LicenseFile);
                // Files over 65536 bytes (64 KiB) are refused before anything is copied.
                if (new FileInfo(o.LicenseFile).Length > 65536) throw new InvalidDataException("Licence file is too large.");
                // Placed inside the locked install folder, so it inherits the rights that let
                // users only read it.
                licenceTarget = Path.Combine(dir, "Licence", "WelveVo.lic");
                Directory.CreateDirectory(Path.GetDirectoryName(licenceTarget));
                File.Copy(o.LicenseFile, licenceTarget, true);
            }

            progress(62, "Saving machine settings");
            // CreateSubKey opens or creates the key; each value is overwritten on every install.
            // Booleans are stored as DWORD 1 or 0.
            using (RegistryKey k = Hklm().CreateSubKey(MachineKey)) {
                k.SetValue("InstallDir", dir);
                k.SetValue("Version", Version);
                k.SetValue("StartForAllUsers", o.StartForAllUsers ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("StartMode", o.StartMode);
                k.SetValue("ShowStartupNotification", o.StartupNotification ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("HideLicencePage", o.HideLicencePage ? 1 : 0, RegistryValueKind.DWord);
                // For example, " ab-12 " is stored as "AB-12". A blank key leaves any earlier
                // PendingLicenceKey in place.
                if (!string.IsNullOrWhiteSpace(o.LicenceKey))
                    k.SetValue("PendingLicenceKey", o.LicenceKey.Trim().ToUpperInvariant());
            }

            using (RegistryKey p = Hklm().CreateSubKey(PolicyKey)) {
                // A blank DataPath or SharedPath does not delete an earlier policy value; it only
                // skips writing a new one.
                if (!string.IsNullOrWhiteSpace(o.DataPath))
                    p.SetValue("DataPath", o.DataPath.Trim());
                if (!string.IsNullOrWhiteSpace(o.SharedPath))
                    p.SetValue("SharedLibraryPath", o.SharedPath.Trim());
                if (licenceTarget != null) p.SetValue("LicensePath", licenceTarget);
                if (o.StartForAllUsers) p.SetValue("ManagedAutostart", 1, RegistryValueKind.DWord);
                else p.DeleteValue("ManagedAutostart", false);
            }

            progress(68, "Preparing the shared templates folder");
            // Both helpers log their errors instead of throwing, so permission problems here do
            // not stop the install.
            PrepareShared(o.SharedPath);
            PrepareLicenceFolder();

            progress(72, o.StartForAllUsers
                ? "Starting WelveVo for every user at sign-in"
                : "Removing all-users startup");
            // The exe path is quoted so folders with spaces work, e.g. "<dir>\<AppExe>" --startup.
            // When the option is off, an existing value is removed.
            using (RegistryKey run = Hklm().CreateSubKey(RunKey)) {
                if (o.StartForAllUsers)
                    run.SetValue("WelveVo", $"\"{Path.Combine(dir, AppExe)}\" --startup");
                else
                    run.DeleteValue("WelveVo", false);
            }

            progress(82, "Creating shortcuts");
            // Common (all-users) Start menu and desktop locations. An unchecked option deletes any
            // existing link, so a re-run reflects the current choices.
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "WelveVo.lnk");
            string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "WelveVo.lnk");
            if (o.StartMenuShortcut) CreateShortcut(lnk, Path.Combine(dir, AppExe), dir);
            else TryDelete(lnk);
            if (o.DesktopShortcut) CreateShortcut(desktopLnk, Path.Combine(dir, AppExe), dir);
            else TryDelete(desktopLnk);

            progress(92, "Registering in Apps & features");
            using (RegistryKey u = Hklm().CreateSubKey(UninstallKey)) {
                u.SetValue("DisplayName", "WelveVo");
                u.SetValue("DisplayVersion", Version);
                u.SetValue("Publisher", "Dorratix");
                u.SetValue("InstallLocation", dir);
                u.SetValue("DisplayIcon", Path.Combine(dir, AppExe));
                // Points at the Uninstall.exe copy made earlier, which is what Uninstall runs
                // from.
                u.SetValue("UninstallString", $"\"{uninstallCopy}\" /uninstall");
                u.SetValue("QuietUninstallString", $"\"{uninstallCopy}\" /uninstall /quiet");
                u.SetValue("NoModify", 1, RegistryValueKind.DWord);
                u.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Apps & features reads EstimatedSize in kilobytes, so 1024 shows as about 1 MB.
                u.SetValue("EstimatedSize", 1024, RegistryValueKind.DWord);
                u.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }

            // Upgrade: remove the previous program files if the folder changed. The folder goes only
            // once empty, so anything else kept there, such as a licence, stays.
            if (oldDir != null && !string.Equals(Path.GetFullPath(oldDir).TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
                progress(96, "Removing previous installation folder");
                try {
                    // The payload is read again only to learn which file names to delete from the
                    // old folder. Folder entries give paths where no file exists, so TryDelete
                    // skips them.
                    using (Stream s = typeof(Installer).Assembly.GetManifestResourceStream("payload.zip"))
                    using (var zip = new System.IO.Compression.ZipArchive(s, System.IO.Compression.ZipArchiveMode.Read))
                        foreach (var entry in zip.Entries) TryDelete(Path.Combine(oldDir, entry.FullName));
                    TryDelete(Path.Combine(oldDir, "Uninstall.exe"));
                    // A non-recursive delete throws while anything is left, including subfolders;
                    // the catch below turns that into a silent skip.
                    Directory.Delete(oldDir);
                } catch {
                }
            }

            progress(100, "Done");
            Log("Install complete");
        }

        /// <summary>
        /// If InstallDir was never saved, dir is null and only the registry and shortcut steps do
        /// anything.
        /// </summary>
        public static void Uninstall(Action<int, string> progress) {
            string dir = ExistingInstallDir();
            Log("Uninstall dir=" + dir);

            progress(10, "Removing startup entry");
            // Opened writable; a missing key yields null, and the null-conditional skips the
            // delete.
            using (RegistryKey run = Hklm().OpenSubKey(RunKey, true)) run?.DeleteValue("WelveVo", false);

            progress(30, "Removing shortcuts");
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "WelveVo.lnk"));
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "WelveVo.lnk"));

            progress(50, "Removing settings");
            using (RegistryKey p = Hklm().OpenSubKey(PolicyKey, true)) {
                p?.DeleteValue("ManagedAutostart", false);
                if (dir != null) {
                    // LicensePath is removed only when it points inside the install folder, which
                    // is where Install puts a copied licence. A licence path elsewhere is kept.
                    string licensePath = p?.GetValue("LicensePath") as string;
                    if (licensePath != null && licensePath.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                        p.DeleteValue("LicensePath", false);
                }
            }
            // Only computer settings are removed; users' own data is kept.
            try {
                Hklm().DeleteSubKeyTree(MachineKey, false);
            } catch {
            }
            try {
                Hklm().DeleteSubKeyTree(UninstallKey, false);
            } catch {
            }

            progress(70, "Removing program files");
            if (dir != null && Directory.Exists(dir)) {
                // The running executable cannot be deleted while it runs, so it is handed to
                // MoveFileEx with no new name instead of TryDelete.
                string self = Process.GetCurrentProcess().MainModule.FileName;
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
                    if (string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) {
                        MoveFileEx(f, null, 0x00000004);
                        continue;
                    }
                    TryDelete(f);
                }
                // Longest paths first, so "dir\a\b" is removed before "dir\a" and each parent is
                // empty when it is reached. Non-empty folders stay.
                foreach (string d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length)) {
                    try {
                        Directory.Delete(d);
                    } catch {
                    }
                }
                try {
                    Directory.Delete(dir);
                } catch {
                    // When the folder cannot be removed now, for example because the running
                    // Uninstall.exe is still inside it, it gets the same MoveFileEx request.
                    MoveFileEx(dir, null, 0x00000004);
                }
            }
            progress(100, "WelveVo has been removed. Users' macros on their home drives were kept.");
            Log("Uninstall complete");
        }

        /// <summary>
        /// Creates the shared folder and its Stats subfolder, then adds three user rules to its
        /// existing permissions. UNC and blank paths are left alone, and errors are only logged.
        /// </summary>
        private static void PrepareShared(string path) {
            try {
                if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\")) return;
                string full = Path.GetFullPath(path.Trim());
                Directory.CreateDirectory(Path.Combine(full, "Stats"));
                var sec = Directory.GetAccessControl(full);
                var users = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                var inherit = System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
                // Users can read and run everything in the folder, its subfolders and its files.
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users, System.Security.AccessControl.FileSystemRights.ReadAndExecute, inherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                // ContainerInherit only, so users may create files and folders in folders, but
                // this write right does not flow down onto the files themselves.
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users, System.Security.AccessControl.FileSystemRights.Write, System.Security.AccessControl.InheritanceFlags.ContainerInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                // Inherit-only CREATOR OWNER: it does not apply to the folder itself, but whoever
                // creates an item below gets full control of that item.
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.CreatorOwnerSid, null), System.Security.AccessControl.FileSystemRights.FullControl, inherit, System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
                Directory.SetAccessControl(full, sec);
            } catch (Exception ex) {
                Log("Shared folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives users Modify on the common application-data folder. With ObjectInherit only, the
        /// rule covers the folder and files, with no inheritable rule for subfolders.
        /// </summary>
        private static void PrepareLicenceFolder() {
            try {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorratix", "WelveVo");
                Directory.CreateDirectory(folder);
                var sec = Directory.GetAccessControl(folder);
                var users = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users, System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                Directory.SetAccessControl(folder, sec);
            } catch (Exception ex) {
                Log("Licence folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a new permission set instead of editing the current one. Administrators and
        /// SYSTEM get full control and Users get read and execute, all inherited by new files and
        /// folders.
        /// </summary>
        private static void LockDown(string dir) {
            var sec = new System.Security.AccessControl.DirectorySecurity();
            // Turns off inheritance from the parent and drops inherited rules, so only the three
            // rules below remain on the folder.
            sec.SetAccessRuleProtection(true, false);
            var inherit = System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null), System.Security.AccessControl.FileSystemRights.FullControl, inherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), System.Security.AccessControl.FileSystemRights.FullControl, inherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.ReadAndExecute, inherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            Directory.SetAccessControl(dir, sec);
        }

        /// <summary>
        /// A path with no file is a no-op, which lets callers pass folder paths or already-removed
        /// files. Errors are logged, not thrown.
        /// </summary>
        private static void TryDelete(string f) {
            try {
                if (File.Exists(f)) File.Delete(f);
            } catch (Exception ex) {
                Log("Delete " + f + ": " + ex.Message);
            }
        }

        /// <summary>
        /// COM interface declared for creating shortcuts. Its methods must stay in this order,
        /// because calls go through the interface's method table by position.
        /// </summary>
        [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("000214F9-0000-0000-C000-000000000046"), System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW {
            void GetPath([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder pszName, int cch);
            void SetDescription([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder pszDir, int cch);
            void SetWorkingDirectory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder pszArgs, int cch);
            void SetArguments([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// Sets the target, working folder, description and icon (index 0 of the target exe), then
        /// saves through IPersistFile, replacing any existing link at that path. A failure throws
        /// out of Install.
        /// </summary>
        private static void CreateShortcut(string lnk, string target, string workDir) {
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(workDir);
            link.SetDescription("WelveVo – secure keyboard macros");
            link.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, false);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(link);
        }
    }
}
