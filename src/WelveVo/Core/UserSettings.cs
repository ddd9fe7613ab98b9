using System.Text.Json;

namespace WelveVo.Core;

/// <summary>
/// The per-user choices, kept as JSON in the user's macro folder so they follow the user to
/// every server that folder is reached from.
/// </summary>
public sealed class UserSettings
{
    private const string FileName = "settings.json";

    /// <summary>"System", "Light", "Dark" or "HighContrast".</summary>
    public string Theme { get; set; } = "System";
    public bool RemoteDesktopMode { get; set; }
    public bool ReduceMotion { get; set; }
    public bool CheatSheetEnabled { get; set; } = true;
    public HotkeyBinding? CheatSheetHotkey { get; set; }
    /// <summary>Template folders the user has collapsed in the tree.</summary>
    public List<Guid> CollapsedFolders { get; set; } = new();

    /// <summary>The saved settings, or the defaults when the file is missing or unreadable.</summary>
    public static UserSettings Load(string dir)
    {
        try
        {
            var s = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(Path.Combine(dir, FileName)), JsonDefaults.Options);
            if (s is null) return new UserSettings();
            // A hand-edited file may hold nulls; the callers rely on these being set.
            s.Theme ??= "System";
            s.CollapsedFolders ??= new();
            return s;
        }
        catch { return new UserSettings(); }
    }

    /// <summary>
    /// Saves straight from the option switches' handlers, so a folder that went away is logged
    /// rather than thrown at the user; the choice still holds for this session.
    /// </summary>
    public void Save(string dir)
    {
        try { File.WriteAllText(Path.Combine(dir, FileName), JsonSerializer.Serialize(this, JsonDefaults.Options)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { AuditLog.Write("SETTINGS_SAVE_FAILED", ex.Message); }
    }
}
