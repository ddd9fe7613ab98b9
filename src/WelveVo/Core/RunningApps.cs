/*
 * Builds the list of applications with a visible, titled main window in the current session, each
 * with a name fit for display. IsExcluded rejects empty names, names in NotApps and names that
 * SecurityPolicy disallows. List combines that test with session, window, version-info and
 * temp-folder checks, keeps one entry per normalised process name and sorts the result by display
 * text.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WelveVo.Core;

/// <summary>
/// ToString returns DisplayName so that list controls show the friendly text.
/// </summary>
public sealed record RunningApp(string ProcessName, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public static class RunningApps
{
    private static readonly HashSet<string> NotApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd", "powershell", "pwsh", "powershell_ise", "windowsterminal", "wt", "openconsole",
        "conhost",
        "bash", "wsl", "wslhost",
        "python", "pythonw", "py", "pyw", "node", "java", "javaw", "javaws", "perl", "ruby", "php",
        "lua", "wscript", "cscript", "mshta", "autohotkey", "autoit3",
        "explorer", "applicationframehost", "textinputhost", "shellexperiencehost",
        "startmenuexperiencehost", "searchhost", "searchapp", "searchui", "systemsettings",
        "lockapp", "logonui", "dwm", "csrss", "winlogon", "sihost", "ctfmon", "svchost",
        "dllhost", "rundll32", "taskhostw", "rdpclip", "rdpinit", "rdpshell", "runtimebroker",
        "smartscreen", "securityhealthsystray", "msiexec", "consent",
        "regedit", "regedt32", "mmc", "taskmgr", "control", "msconfig", "eventvwr", "compmgmt",
        "services", "gpedit", "welvevo"
    };

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    public static bool IsExcluded(string processName, SecurityPolicy policy)
    {
        string p = SecurityPolicy.NormaliseProcess(processName);
        // An empty normalised name counts as excluded, as does any name the policy rejects.
        return p.Length == 0 || NotApps.Contains(p) || !policy.IsProcessAllowed(p, out _);
    }

    public static List<RunningApp> List(SecurityPolicy policy)
    {
        var byName = new Dictionary<string, RunningApp>(StringComparer.OrdinalIgnoreCase);
        int session;
        // The session of this process limits the list to the same logged-on desktop.
        using (var self = Process.GetCurrentProcess())
            session = self.SessionId;

        string tempDir = Path.GetTempPath();

        foreach (var proc in Process.GetProcesses())
        {
            using (proc)
            {
                try
                {
                    if (proc.SessionId != session) continue;
                    // Processes without a main window or with a blank title are treated as
                    // background work.
                    if (proc.MainWindowHandle == IntPtr.Zero || string.IsNullOrWhiteSpace(proc.MainWindowTitle))
                        continue;
                    if (!IsWindowVisible(proc.MainWindowHandle)) continue;

                    string name = SecurityPolicy.NormaliseProcess(proc.ProcessName);

                    if (IsExcluded(name, policy)) continue;
                    // The first qualifying process for a name wins; later ones with the same name
                    // are skipped.
                    if (byName.ContainsKey(name)) continue;

                    string? friendly = null;
                    string? exePath = null;
                    // Reading MainModule can throw. Then friendly and exePath stay null and the
                    // process is still listed under its process name.
                    try
                    {
                        exePath = proc.MainModule?.FileName;
                        var info = proc.MainModule?.FileVersionInfo;
                        // FileDescription is preferred, with ProductName used when the description
                        // is blank.
                        friendly = string.IsNullOrWhiteSpace(info?.FileDescription)
                            ? info?.ProductName
                            : info?.FileDescription;
                        bool hasBrand = !string.IsNullOrWhiteSpace(info?.CompanyName)
                                       || !string.IsNullOrWhiteSpace(info?.ProductName);
                        // If version info was read but holds neither company nor product name, the
                        // process is skipped.
                        if (!hasBrand) continue;
                    }
                    catch
                    {
                        // access denied for some processes; still show with exe name
                    }

                    // Executables run from the user's temp folder are left out.
                    if (exePath != null
                        && exePath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string display = string.IsNullOrWhiteSpace(friendly)
                        ? name
                        : friendly.Trim();
                    // Display text is cut to its first 60 characters.
                    if (display.Length > 60)
                        display = display[..60];

                    byName[name] = new RunningApp(name, display);
                }
                catch
                {
                    // process exited between snapshot and inspection
                }
            }
        }

        // Sorted by display text using the current culture and ignoring case.
        return byName.Values.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
