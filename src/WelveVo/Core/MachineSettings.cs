using System;
using Microsoft.Win32;

namespace WelveVo.Core;

/// <summary>
/// Per-machine configuration the installer writes under HKLM. It is the single source of truth
/// that an admin controls — nothing here can be altered from within the app.
/// </summary>
public sealed class MachineSettings
{
    public const string KeyPath = @"SOFTWARE\Dorratix\WelveVo";

    public string? InstallDir { get; private set; }
    public bool StartForAllUsers { get; private set; }
    public bool ShowStartupNotification { get; private set; } = true;
    public string Version { get; private set; } = "";
    public StartMode StartMode { get; private set; }
    public bool HideLicencePage { get; private set; } = false;

    /// <summary>True only when the installer has actually placed the app for this machine.</summary>
    public bool IsInstalled => InstallDir != null;

    /// <summary>
    /// Any read failure returns defaults with InstallDir null, so IsInstalled is false.
    /// </summary>
    public static MachineSettings Load()
    {
        var s = new MachineSettings();
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(KeyPath, writable: false);
            if (k is null) return s;
            s.InstallDir = k.GetValue("InstallDir") as string;
            // DWORDs arrive as int, so a missing value or a value of another type counts as off.
            s.StartForAllUsers = k.GetValue("StartForAllUsers") is int v1 && v1 != 0;
            // Defaults to on, and only an explicit DWORD 0 turns it off.
            s.ShowStartupNotification = k.GetValue("ShowStartupNotification") is not int v2 || v2 != 0;
            s.Version = k.GetValue("Version") as string ?? "";
            s.HideLicencePage = k.GetValue("HideLicencePage") is int v3 && v3 != 0;
            // Read as a case-insensitive name; a missing or unparseable value leaves the enum
            // default.
            if (Enum.TryParse<StartMode>(k.GetValue("StartMode") as string, ignoreCase: true, out var mode))
                s.StartMode = mode;
        }
        catch { /* treat as not installed */ }
        return s;
    }

    /// <summary>
    /// Any mode other than Window or Hidden, including the default, is described as tray.
    /// </summary>
    public static string Describe(StartMode m) => m switch
    {
        StartMode.Window => "Open the WelveVo window",
        StartMode.Hidden => "Fully silent (no tray icon)",
        _ => "Silently in the system tray",
    };
}
