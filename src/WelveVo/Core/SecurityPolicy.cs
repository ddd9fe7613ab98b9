/*
 * Reads an administrator-only machine policy from the registry and then applies it in two places:
 * when macros are saved and when they run. Load is the only code here that sets most properties,
 * and they start at fixed defaults. It overwrites a value only when the registry holds one of the
 * right type, clamping numbers into fixed ranges. The validation methods each return the first
 * error message they find, or null. The blocked and allowed process sets are used both by
 * ValidateMacro at save time and by IsProcessAllowed and CheckForeground, which check the
 * foreground application just before typing.
 */
using System.Diagnostics;
using Microsoft.Win32;
using WelveVo.Native;

namespace WelveVo.Core;

/// <summary>
/// What a standard user may do with WelveVo.
///
/// The policy is read from HKLM\SOFTWARE\Policies\Dorratix\WelveVo, a key that only
/// administrators can write. Users can read it (which is all we need) but cannot
/// change it. Where no policy is set, sensible defaults apply.
/// </summary>
public sealed class SecurityPolicy
{
    /// <summary>
    /// Subkey of HKEY_LOCAL_MACHINE. Load opens it with OpenSubKey and no writable flag, so it is
    /// opened read-only.
    /// </summary>
    public const string PolicyKeyPath = @"SOFTWARE\Policies\Dorratix\WelveVo";

    /// <summary>
    /// Refused by ValidateKey for triggers and for recorded key steps alike. This set is static, so
    /// no registry value can add to it or remove from it.
    /// </summary>
    public static readonly IReadOnlyCollection<int> HardBlockedKeys = new HashSet<int>
    {
        VirtualKeys.LButton, VirtualKeys.RButton, VirtualKeys.Cancel, VirtualKeys.MButton,
        VirtualKeys.XButton1, VirtualKeys.XButton2,
        0x2B, // Execute
        VirtualKeys.LWin, VirtualKeys.RWin, VirtualKeys.Apps,
        0x5F, // Sleep
        0xA6, 0xA7, 0xA8, 0xA9, 0xAA, 0xAB, 0xAC, // browser keys
        0xB4, 0xB5, 0xB6, 0xB7, // launch mail / media / application keys
    };

    /// <summary>
    /// Applications macros are never allowed to type into.
    /// Typing into these would let a macro run commands as the user – i.e. privilege
    /// escalation.
    /// </summary>
    private static readonly string[] DefaultBlockedProcesses =
    {
        "explorer", "cmd", "powershell", "pwsh", "powershell_ise", "windowsterminal", "wt",
        "openconsole", "conhost", "wscript", "cscript", "mshta", "regedit", "regedt32", "mmc",
        "taskmgr", "rundll32", "msiexec", "control", "systemsettings", "searchapp", "searchhost",
        "searchui", "startmenuexperiencehost", "shellexperiencehost", "bash", "wsl", "wslhost",
        "python", "pythonw", "py", "node", "certutil", "bitsadmin", "msbuild", "installutil",
        "regsvr32", "schtasks", "at", "sc", "netsh", "wmic", "consent", "lockapp", "logonui",
        "welvevo",
    };

    /// <summary>
    /// Storage and licensing defaults. The %APPDATA% token is kept as written here; Load does not
    /// expand it.
    /// </summary>
    public string DataPath { get; private set; } = @"%APPDATA%\Dorratix\WelveVo";
    public string LicenceServerUrl { get; private set; } = "https://licensing.example/licence/";
    public bool AllowTrial { get; private set; } = true;
    public bool AllowAppDataFallback { get; private set; } = true;
    /// <summary>
    /// Load clamps a policy value to 0–600.
    /// </summary>
    public int DriveWaitSeconds { get; private set; } = 60;

    /// <summary>
    /// Load clamps the policy values into these ranges: MaxMacros 1–500, MaxStepsPerMacro 2–5000,
    /// MaxTextLength 1–20000, MaxPlaybackSeconds 1–300. For example, a policy value of 9000 steps
    /// becomes 5000.
    /// </summary>
    public int MaxMacros { get; private set; } = 100;
    public int MaxStepsPerMacro { get; private set; } = 1000;
    public int MaxTextLength { get; private set; } = 4000;
    public int MaxPlaybackSeconds { get; private set; } = 30;
    public bool AllowRecording { get; private set; } = true;
    public bool AllowTextMacros { get; private set; } = true;
    public bool EncryptStore { get; private set; } = true;
    // Ceiling for macro Repeat, and whether screen-capture tools are offered.
    public int MaxRepeat { get; private set; } = 50;
    public bool AllowScreenCapture { get; private set; } = true;

    // Shared template library.
    public string SharedLibraryPath { get; internal set; } = DefaultSharedPath;
    /// <summary>
    /// Feature switches. Bool treats any non-zero DWORD as true and ignores values of other types.
    /// </summary>
    public bool AllowTemplates { get; private set; } = true;
    public bool AllowUsageStats { get; private set; } = true;
    public bool AllowOnlineLicenceCheck { get; private set; } = true;
    public bool AllowTextExpansion { get; private set; } = true;
    public bool AllowClipboardPaste { get; private set; } = true;
    public bool AllowExit { get; private set; } = true;

    /// <summary>
    /// Computed on every read from the common application data folder. It is also the starting
    /// value of SharedLibraryPath.
    /// </summary>
    public static string DefaultSharedPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Dorratix", "WelveVo", "Shared");
    /// <summary>
    /// Off unless policy turns it on.
    /// </summary>
    public bool ManagedAutostart { get; private set; }

    /// <summary>True when policy hides the About/Licence page.</summary>
    public bool HideLicencePage { get; private set; }
    /// <summary>Optional path to a licence file, set by policy.</summary>
    public string? LicensePath { get; private set; }

    /// <summary>True when the managed policy key exists.</summary>
    public bool IsPolicyManaged { get; private set; }

    /// <summary>
    /// Seeded with the built-in list and compared without regard to case. Policy entries are only
    /// ever added, so policy cannot unblock a built-in name.
    /// </summary>
    private readonly HashSet<string> _blocked =
        new(DefaultBlockedProcesses, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty set means there is no allow-list restriction at all.
    /// </summary>
    private readonly HashSet<string> _allowed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read-only views of the live sets, not copies.
    /// </summary>
    public IReadOnlyCollection<string> BlockedProcesses => _blocked;
    public IReadOnlyCollection<string> AllowedProcesses => _allowed;

    // ------------------------------------------------------------------ loading

    public static SecurityPolicy Load()
    {
        // A fresh instance already holds every default. It is returned as-is when the key is
        // absent.
        var policy = new SecurityPolicy();

        // Local machine policy only. Reading HKCU as well would mean an ordinary user
        // could loosen the restrictions by writing their own hive.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PolicyKeyPath);
            // No key means the machine is not managed, so IsPolicyManaged stays false.
            if (key == null) return policy;
            policy.IsPolicyManaged = true;

            // Str yields a trimmed, non-blank string or null, so a blank value keeps the default.
            policy.DataPath = Str(key, "DataPath") ?? policy.DataPath;
            var policyUrl = Str(key, "LicenceServerUrl");
            // Only accept an https:// server.
            if (policyUrl != null && policyUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                policy.LicenceServerUrl = policyUrl;
            policy.AllowTrial        = Bool(key, "AllowTrial", policy.AllowTrial);
            // Assigned directly with no fallback, so it stays null when the value is absent.
            policy.LicensePath = Str(key, "LicensePath");
            policy.AllowAppDataFallback = Bool(key, "AllowAppDataFallback", policy.AllowAppDataFallback);
            // Int clamps out-of-range numbers rather than rejecting them. For example, 900 becomes
            // 600.
            policy.DriveWaitSeconds   = Int(key, "DriveWaitSeconds", policy.DriveWaitSeconds, 0, 600);

            policy.MaxMacros          = Int(key, "MaxMacros",          policy.MaxMacros,          1, 500);
            policy.MaxStepsPerMacro   = Int(key, "MaxStepsPerMacro",   policy.MaxStepsPerMacro,   2, 5000);
            policy.MaxTextLength      = Int(key, "MaxTextLength",      policy.MaxTextLength,      1, 20000);
            policy.MaxPlaybackSeconds = Int(key, "MaxPlaybackSeconds", policy.MaxPlaybackSeconds, 1, 300);
            policy.AllowRecording     = Bool(key, "AllowRecording",    policy.AllowRecording);
            policy.AllowTextMacros    = Bool(key, "AllowTextMacros",   policy.AllowTextMacros);
            policy.EncryptStore       = Bool(key, "EncryptStore",      policy.EncryptStore);
            policy.AllowTextExpansion = Bool(key, "AllowTextExpansion", policy.AllowTextExpansion);
            policy.AllowClipboardPaste = Bool(key, "AllowClipboardPaste", policy.AllowClipboardPaste);
            policy.AllowScreenCapture = Bool(key, "AllowScreenCapture", policy.AllowScreenCapture);
            var sharedPath = Str(key, "SharedLibraryPath");
            // Environment variables are expanded here, unlike DataPath, so %ProgramData%\Lib
            // resolves to an absolute folder.
            if (sharedPath != null) policy.SharedLibraryPath = Environment.ExpandEnvironmentVariables(sharedPath);
            policy.AllowTemplates     = Bool(key, "AllowTemplates",    policy.AllowTemplates);
            policy.AllowUsageStats    = Bool(key, "AllowUsageStats",   policy.AllowUsageStats);
            policy.AllowOnlineLicenceCheck = Bool(key, "AllowOnlineLicenceCheck", policy.AllowOnlineLicenceCheck);
            // The range tops out at the default of 50, so policy can only lower the repeat
            // ceiling.
            policy.MaxRepeat          = Int(key, "MaxRepeat",          policy.MaxRepeat, 1, 50);
            policy.ManagedAutostart   = Bool(key, "ManagedAutostart",  policy.ManagedAutostart);
            policy.AllowExit          = Bool(key, "AllowExit",         policy.AllowExit);
            policy.HideLicencePage    = Bool(key, "HideLicencePage",   policy.HideLicencePage);

            // Entries are normalised on the way in, so "C:\Tools\Foo.EXE" is stored as "foo" and
            // matches the runtime lookups.
            foreach (var name in Multi(key, "BlockedProcesses"))
                policy._blocked.Add(NormaliseProcess(name));
            // A non-empty allow list turns IsProcessAllowed into allow-only mode.
            foreach (var name in Multi(key, "AllowedProcesses"))
                policy._allowed.Add(NormaliseProcess(name));
        }
        catch
        {
            // Unreadable policy: keep what has been read so far and the defaults.
        }
        // If an exception interrupts loading, the values read before it stay in place and the rest
        // keep their defaults.
        return policy;
    }

    /// <summary>
    /// Only string values count. Any other type, or an all-whitespace string, gives null.
    /// </summary>
    private static string? Str(RegistryKey k, string n) =>
        k.GetValue(n) is string s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>
    /// Only a boxed int counts, meaning a DWORD value. A QWORD comes back as long and a string such
    /// as "1" stays a string, so both fall back to the default.
    /// </summary>
    private static bool Bool(RegistryKey k, string n, bool d) =>
        k.GetValue(n) is int i ? i != 0 : d;

    /// <summary>
    /// A DWORD is clamped into [min, max]. Any other type keeps the default d.
    /// </summary>
    private static int Int(RegistryKey k, string n, int d, int min, int max) =>
        k.GetValue(n) is int i ? Math.Clamp(i, min, max) : d;

    /// <summary>
    /// Accepts a multi-string value, or one string split on ';' or ','. For example, "notepad;
    /// winword.exe" gives "notepad" and "winword.exe". Multi-string entries are not trimmed here,
    /// but NormaliseProcess trims them later.
    /// </summary>
    private static IEnumerable<string> Multi(RegistryKey k, string n) =>
        k.GetValue(n) switch
        {
            string[] arr   => arr.Where(x => !string.IsNullOrWhiteSpace(x)),
            string one     => one.Split(new[] { ';', ',' }).Select(x => x.Trim()).Where(x => x.Length > 0),
            _              => Array.Empty<string>(),
        };

    /// <summary>
    /// Worked example: " C:\Apps\Foo.EXE" is trimmed and lower-cased, cut after the last slash to
    /// "foo.exe", then stripped of the suffix to "foo". Only a trailing ".exe" is removed, so
    /// "foo.com" stays as it is.
    /// </summary>
    public static string NormaliseProcess(string name)
    {
        // Accept "notepad", "notepad.exe" or a full path; compare without the extension.
        var n = name.Trim().ToLowerInvariant();
        // Both slash styles are accepted, so forward-slash paths reduce the same way.
        var slash = n.LastIndexOfAny(new[] { '\\', '/' });
        if (slash >= 0) n = n[(slash + 1)..];
        return n.EndsWith(".exe") ? n[..^4] : n;
    }

    // ------------------------------------------------------------------ validation

    public static string? ValidateKey(int vk)
    {
        // Windows virtual-key codes run from 1 to 0xFE, so 0, negatives and anything higher are
        // rejected.
        if (vk <= 0 || vk > 0xFE) return $"Key code {vk} is not a valid keyboard key.";
        // This check does not depend on policy, which is why the method is static.
        if (HardBlockedKeys.Contains(vk))
            return $"The {KeyNames.Name(vk)} key is blocked for security (it can open the Start menu, Run box or launch programs).";
        return null;
    }

    /// <summary>Check a macro trigger. Returns an error message, or null if it is acceptable.</summary>
    public string? ValidateTrigger(HotkeyBinding hk)
    {
        // A null binding or key 0 means no hotkey has been chosen.
        if (hk == null || hk.Key == 0) return "Choose a hotkey for this macro.";
        // A modifier on its own cannot be the main key.
        if (KeyNames.IsModifier(hk.Key)) return "The hotkey needs a main key as well as Ctrl/Alt/Shift.";

        var keyError = ValidateKey(hk.Key);
        if (keyError != null) return keyError;

        // Relies on the F1–F24 codes being one contiguous range.
        bool functionKey = hk.Key is >= VirtualKeys.F1 and <= VirtualKeys.F24;
        // For example, Shift+K is refused, while F5 alone and Ctrl+Shift+K pass this check.
        if (!hk.Ctrl && !hk.Alt && !functionKey)
            return "Hotkeys must use Ctrl or Alt, or be a function key (F1–F24).";

        // Standard shortcuts used in every app; do not allow users to set these.
        if (hk.Ctrl && !hk.Alt && !hk.Shift && hk.Key is
            VirtualKeys.A or VirtualKeys.C or VirtualKeys.F or VirtualKeys.P or VirtualKeys.S
            or VirtualKeys.V or VirtualKeys.W or VirtualKeys.X or VirtualKeys.Y or VirtualKeys.Z)
            return $"{hk} is a standard Windows shortcut and cannot be used.";

        // Windows (and Remote Desktop clients) already claim these chords, and a
        // macro claiming them would hijack built-in behaviour.
        if (hk.Alt && !hk.Ctrl && hk.Key is VirtualKeys.Tab or VirtualKeys.Escape or VirtualKeys.Space
            or VirtualKeys.Home or VirtualKeys.F4)
            return $"{hk} is reserved by Windows / Remote Desktop.";
        // Matches whatever other modifiers are held, so Ctrl+Shift+Esc is refused too.
        if (hk.Ctrl && hk.Key == VirtualKeys.Escape)
            return $"{hk} is reserved by Windows.";
        // Applies whether or not Shift is also held.
        if (hk.Ctrl && hk.Alt && hk.Key is VirtualKeys.End or VirtualKeys.Delete
            or VirtualKeys.Add or VirtualKeys.Subtract)
            return $"{hk} is reserved by Windows / Remote Desktop.";

        return null;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: fields, abbreviation, reachability,
    /// trigger, clipboard, app scope, steps, then totals. Description must not be null;
    /// TemplateCodec.Validate fills nulls with defaults before calling this.
    /// </summary>
    public string? ValidateMacro(Macro m)
    {
        if (string.IsNullOrWhiteSpace(m.Name)) return "Give the macro a name.";
        if (m.Name.Length > 80)                return "Macro name must be 80 characters or fewer.";
        if (m.Description.Length > 500)        return "Description must be 500 characters or fewer.";
        // A null Category passes, because the lifted comparison is false.
        if (m.Category?.Length > 40)  return "Category must be 40 characters or fewer.";
        // Uses the policy's MaxRepeat, which Load limits to 1–50.
        if (m.RepeatCount < 1 || m.RepeatCount > MaxRepeat) return $"Repeat count must be between 1 and {MaxRepeat}.";

        var hasAbbreviation = !string.IsNullOrEmpty(m.Abbreviation);
        if (hasAbbreviation)
        {
            // This check also refuses any abbreviation when policy disables text expansion.
            var abError = ValidateAbbreviation(m.Abbreviation);
            if (abError != null) return abError;
        }

        // A macro must be reachable: a global hotkey, and/or an abbreviation.
        if (m.Trigger == null && !hasAbbreviation) return "Choose a hotkey or an abbreviation for this macro.";

        // A hotkey is optional only when an abbreviation is present.
        if (m.Trigger != null)
        {
            var trigError = ValidateTrigger(m.Trigger);
            if (trigError != null) return trigError;
        }

        if (m.PasteText && !AllowClipboardPaste)
            return "Pasting via the clipboard is disabled by your IT policy.";

        // A null list counts as empty, meaning the macro may run in any application.
        foreach (var raw in m.OnlyInApps ?? new List<string>())
        {
            var p = NormaliseProcess(raw);
            // Length and characters are checked after normalising, so "WINWORD.EXE" is judged as
            // "winword".
            if (p.Length == 0 || p.Length > 64 || p.Any(c => !(char.IsLetterOrDigit(c) || c is '-' or '.' or '_' or ' ')))
                return $"“{raw}” is not a valid application name (e.g. winword or outlook).";
            // Only the blocked set is checked here. The allow list is applied at run time by
            // IsProcessAllowed.
            if (_blocked.Contains(p))
                return $"“{p}” is a blocked application and cannot be targeted.";
        }

        // The message depends on Kind because text snippets and recorded macros are built
        // differently.
        if (m.Steps == null || m.Steps.Count == 0)
            return m.Kind == MacroKind.Text ? "Enter the text to type." : "Record some keystrokes first.";
        if (m.Steps.Count > MaxStepsPerMacro) return $"Macro has too many steps (max {MaxStepsPerMacro}).";
        // Text snippets insert text only; they never run keystrokes or commands.
        if (m.Kind == MacroKind.Text && !AllowTextMacros)
            return "Text snippets are disabled by your IT policy.";

        // Tracks the keys held down as the steps replay in order, so CheckChord sees modifiers
        // pressed earlier and not yet released.
        var down = new HashSet<int>();
        int textLength = 0;
        long totalDelay = 0;

        foreach (var step in m.Steps)
        {
            // Both 0 and 10,000 are accepted. Every step type's delay counts towards the total.
            if (step.DelayMs is < 0 or > 10000) return "Step delays must be between 0 and 10,000 ms.";
            totalDelay += step.DelayMs;

            switch (step.Type)
            {
                case StepType.KeyDown:
                case StepType.KeyUp:
                    if (m.Kind == MacroKind.Text)
                        return "Text snippets cannot contain key presses.";
                    var keyError = ValidateKey(step.VirtualKey);
                    if (keyError != null) return keyError;
                    if (step.Type == StepType.KeyDown)
                    {
                        // The new key is added before the check, so Ctrl down followed by Esc down
                        // sees ctrl held with vk Escape, and is refused.
                        down.Add(step.VirtualKey);
                        var chordError = CheckChord(down, step.VirtualKey);
                        if (chordError != null) return chordError;
                    }
                    else down.Remove(step.VirtualKey);
                    // Releasing a key that was never pressed is a no-op in the set.
                    break;

                case StepType.Text:
                    // This applies to keystroke macros as well, so text steps are refused whenever
                    // policy disables text.
                    if (!AllowTextMacros) return "Typing text is disabled by your IT policy.";
                    if (string.IsNullOrEmpty(step.Text)) return "Enter the text to type.";
                    // Summed across all text steps and compared to MaxTextLength after the loop.
                    textLength += step.Text.Length;

                    // Refuse control characters other than the line breaks and tab we
                    // know how to handle – they should not be hidden in macro text.
                    foreach (var ch in step.Text)
                        if (char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t')
                            return "Text contains hidden control characters, which are not allowed.";
                    break;

                case StepType.Delay:
                    // Its DelayMs has already been validated and counted above.
                    break;

                default:
                    // Catches enum values outside the known step types.
                    return "Macro contains an unknown step type.";
            }
        }

        if (textLength > MaxTextLength)
            return $"Text is too long (max {MaxTextLength} characters).";
        // Integer division truncates, so with a 30 s limit a 30,999 ms total passes and 31,000 ms
        // fails.
        if (totalDelay / 1000 > MaxPlaybackSeconds)
            return $"Macro would run longer than the {MaxPlaybackSeconds}s limit.";

        return null;
    }

    /// <summary>
    /// Check a text-expansion abbreviation. Short, unspaced strings only. Returns
    /// null for a valid abbreviation.
    /// </summary>
    public string? ValidateAbbreviation(string a)
    {
        // Empty counts as "no abbreviation", which is why ValidateMacro calls this only for
        // non-empty values.
        if (string.IsNullOrEmpty(a)) return null;
        if (!AllowTextExpansion)
            return "Abbreviations (text expansion) are disabled by your IT policy.";
        // Length is counted in UTF-16 characters.
        if (a.Length is < 2 or > 20)
            return "Abbreviations must be 2–20 characters, e.g. /sig or ;addr.";
        if (a.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return "Abbreviations cannot contain spaces.";
        // A short, all-alphabetic abbreviation like "bp" fires inside ordinary words.
        // Require a non-letter (e.g. the punctuation people bind these to anyway) so
        // words can't be clobbered by accident.
        if (a.All(char.IsLetter) && a.Length < 4)
            return "Short abbreviations need a symbol (e.g. /bp or ;bp) so normal words don’t trigger them.";
        // For example, "/sig" and "addr" pass, while "bp" is refused.
        return null;
    }

    /// <summary>
    /// A null or empty list matches every process. Only the list entries are normalised, so
    /// processName must already be normalised, as CheckForeground provides.
    /// </summary>
    public static bool InScope(Macro m, string processName) =>
        m.OnlyInApps is not { Count: > 0 } || m.OnlyInApps.Any(a => NormaliseProcess(a) == processName);

    /// <summary>
    /// Called after each key-down, with the set already holding that key.
    /// </summary>
    private static string? CheckChord(HashSet<int> down, int vk)
    {
        bool ctrl = down.Any(KeyNames.IsCtrl);
        bool alt  = down.Any(KeyNames.IsAlt);

        // Only Ctrl is tested, so the Shift variant is covered as well.
        if (ctrl && vk is VirtualKeys.Escape)
            return "Ctrl+Esc / Ctrl+Shift+Esc (Start menu / Task Manager) is blocked.";
        if (ctrl && alt && vk is VirtualKeys.End or VirtualKeys.Delete)
            return "Ctrl+Alt+Del / Ctrl+Alt+End (security screen) is blocked.";
        if (alt && vk == VirtualKeys.Home)
            return "Alt+Home (Remote Desktop Start menu) is blocked.";
        // The pattern is parsed as vk is (F8 or F11), so both keys are blocked under Alt.
        if (alt && vk is VirtualKeys.F8 or VirtualKeys.F11)
            return "Alt+F11 / Alt+F8 (Office VBA editor / macro runner) is blocked.";
        return null;
    }

    // ------------------------------------------------------------------ runtime safety

    public bool IsProcessAllowed(string processName, out string reason)
    {
        var name = NormaliseProcess(processName);

        // The blocked set is checked first, so a name on both lists is still refused.
        if (_blocked.Contains(name))
        {
            reason = $"Macros are not allowed to type into “{name}” (Windows shell, command line or admin tool).";
            return false;
        }

        // The allow list takes effect only when policy supplied at least one name.
        if (_allowed.Count > 0 && !_allowed.Contains(name))
        {
            reason = $"“{name}” is not on the list of applications approved by IT.";
            return false;
        }

        // On success reason is null despite its non-nullable type, so callers should read it only
        // when the method returns false.
        reason = null!;
        return true;
    }

    /// <summary>
    /// Decide whether it is safe to type into whatever is in the foreground. Fails
    /// closed: if the process cannot be identified, nothing is typed.
    /// </summary>
    public bool CheckForeground(out string processName, out string reason)
    {
        processName = "unknown";

        // A zero id means no foreground window could be resolved, so nothing is typed.
        var pid = NativeMethods.GetForegroundProcessId();
        if (pid == 0) { reason = "No application is active."; return false; }

        // Do not allow macros to inject into WelveVo itself.
        if ((int)pid == Environment.ProcessId)
        {
            // Reports a name for messages; the process lookup and lists are skipped entirely.
            processName = "welvevo";
            reason = "Macros cannot type into WelveVo itself.";
            return false;
        }

        try
        {
            // If the process has exited or cannot be opened, the call throws, and the catch
            // refuses to type.
            using var p = Process.GetProcessById((int)pid);
            processName = NormaliseProcess(p.ProcessName);
        }
        catch
        {
            reason = "The active application could not be identified, so the macro was not run.";
            return false;
        }

        // Blocked and allowed lists are applied to the normalised name.
        return IsProcessAllowed(processName, out reason);
    }
}
