using System;
using System.IO;
using Microsoft.Win32;

namespace WelveVo.Core;

/// <summary>
/// Start-at-sign-in through the per-user Registry Run key, only ever pointing at an install
/// location that users can't write to.</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "WelveVo";

    /// <summary>True if a machine-wide (HKLM) autorun entry is managing this — the user then can't
    /// and shouldn't be asked to change it.</summary>
    public static bool IsMachineManaged()
    {
        try { using var k = Registry.LocalMachine.OpenSubKey(RunKey); return k?.GetValue(ValueName) != null; }
        catch { return false; }
    }

    public static bool IsEnabledForUser()
    {
        try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue(ValueName) != null; }
        catch { return false; }
    }

    /// <summary>Enable or disable the per-user autorun entry. Refuses to enable it when the running
    /// executable is NOT on a trusted install path — that guard is what stops a standard user
    /// pointing their own startup entry at a binary they control and persisting as themselves.</summary>
    public static void SetForUser(bool enable)
    {
        // Opens the per-user Run key writable, creating it if absent.
        using var k = Registry.CurrentUser.CreateSubKey(RunKey, true);
        // Disabling never checks the install location, and an absent value is not an error.
        if (!enable) { k.DeleteValue(ValueName, throwOnMissingValue: false); return; }

        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("Cannot determine application path.");
        if (!IsTrustedInstallLocation(exe))
            throw new InvalidOperationException(
                "Start-at-sign-in is only allowed when WelveVo is installed under Program Files " +
                "(so the same path exists on every Remote Desktop host and users cannot replace it).");
        // The path is quoted so the spaces in Program Files do not split it, and --startup marks a
        // sign-in launch.
        k.SetValue(ValueName, "\"" + exe + "\" --startup", RegistryValueKind.String);
    }

    /// <summary>True if the given executable lives somewhere only an administrator can write to.</summary>
    public static bool IsTrustedInstallLocation(string path)
    {
        // GetFullPath resolves ".." first, so "C:\Program Files\..\Temp\x.exe" becomes
        // "C:\Temp\x.exe" and matches no prefix.
        string full = Path.GetFullPath(path);
        // The admin-set InstallDir from HKLM is accepted as well as the Program Files folders.
        string? reg = MachineSettings.Load().InstallDir;
        // The appended backslash stops a sibling such as "C:\Program FilesX\" from matching
        // "C:\Program Files". The comparison ignores case, as Windows paths do.
        if (!string.IsNullOrEmpty(reg) && full.StartsWith(Path.GetFullPath(reg).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string? p = Environment.GetFolderPath(sf);
            if (!string.IsNullOrEmpty(p) && full.StartsWith(p.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
