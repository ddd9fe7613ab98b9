namespace WelveVo.Core;

public enum StepType { KeyDown, KeyUp, Text, Delay }

public enum MacroKind { KeySequence, Text }

/// <summary>
/// How the program starts at sign-in. Tray, Window and Hidden are the names the installer writes;
/// Tray is its name for Normal, so both parse to Normal.
/// </summary>
public enum StartMode { Normal, Tray = Normal, Window, Hidden }

/// <summary>What started a playback: the macro's hotkey, a typed abbreviation, or the Test button.</summary>
public enum TriggerSource { Hotkey, Abbreviation, Manual }

/// <summary>The folder the macros live in, and whether it is the AppData fallback.</summary>
public sealed record StorageLocation(string Directory, bool IsFallback)
{
    public string LogDirectory => Path.Combine(Directory, "Logs");
    public string MacroFile => Path.Combine(Directory, "macros.dat");
}
