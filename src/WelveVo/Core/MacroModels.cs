/*
 * Defines the data saved for macros. A macro holds a list of key presses, releases, text and
 * pauses, a hotkey binding that compares by value and converts to RegisterHotKey modifier flags,
 * and playback options. It can produce a one-line summary. A library wrapper holds the macros, and
 * shared JSON options store enums as names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace WelveVo.Core;

public sealed class MacroStep
{
    public StepType Type { get; set; }
    public int VirtualKey { get; set; }
    public bool Extended { get; set; }
    public string? Text { get; set; }
    public int DelayMs { get; set; }

    /// <summary>
    /// The shallow copy suffices because every property is a value type or a string.
    /// </summary>
    public MacroStep Clone() => (MacroStep)MemberwiseClone();
}

public sealed class HotkeyBinding : IEquatable<HotkeyBinding>
{
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
    public int Key { get; set; }

    /// <summary>MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4.</summary>
    [JsonIgnore]
    public uint Modifiers => (uint)((Ctrl ? 2 : 0) | (Alt ? 1 : 0) | (Shift ? 4 : 0));

    /// <summary>
    /// Modifiers print in the fixed order Ctrl, Alt, Shift before the key name, for example "Ctrl +
    /// Shift + F5".
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string>();
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        parts.Add(KeyNames.Name(Key));
        return string.Join(" + ", parts);
    }

    public bool Equals(HotkeyBinding? o) => o != null && o.Ctrl == Ctrl && o.Alt == Alt && o.Shift == Shift && o.Key == Key;
    public override bool Equals(object? obj) => Equals(obj as HotkeyBinding);
    /// <summary>
    /// The hash uses the same four fields as Equals, so equal bindings hash alike in dictionaries
    /// and sets.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Ctrl, Alt, Shift, Key);
}

public sealed class Macro
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public HotkeyBinding? Trigger { get; set; }
    public List<MacroStep> Steps { get; set; } = new();
    public string Category { get; set; } = "General";
    /// <summary>How the macro is played back; Text macros are summarised by their first text step.</summary>
    public MacroKind Kind { get; set; }
    public bool UseRecordedTiming { get; set; }
    public int RepeatCount { get; set; } = 1;
    public string? Abbreviation { get; set; }
    public bool PasteText { get; set; } = false;
    /// <summary>Names of programs this macro is allowed to run inside. Empty = allowed everywhere.</summary>
    public List<string> OnlyInApps { get; set; } = new();
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// These two properties are left out of JSON, so they exist only in memory.
    /// </summary>
    [JsonIgnore] public string? ValidationError { get; set; }
    [JsonIgnore] public string RuntimeStatus { get; set; } = "";

    public Macro Clone()
    {
        // The JSON round trip gives a deep copy, including Steps, Trigger and OnlyInApps, and
        // keeps the same Id.
        var json = System.Text.Json.JsonSerializer.Serialize(this, JsonDefaults.Options);
        var copy = System.Text.Json.JsonSerializer.Deserialize<Macro>(json, JsonDefaults.Options)!;
        // The round trip loses the ignored runtime fields, so they are copied across by hand.
        copy.ValidationError = ValidationError;
        copy.RuntimeStatus = RuntimeStatus;
        return copy;
    }

    /// <summary>A short human-readable description of what this macro types.</summary>
    public string Summary(int max = 90)
    {
        string s;
        if (Kind == MacroKind.Text)
        {
            string first = Steps.FirstOrDefault(x => x.Type == StepType.Text)?.Text ?? "";
            // Tabs and line feeds become visible marks so the summary stays on one line. Carriage
            // returns are dropped, so CRLF counts as a single break.
            s = "“" + first.Replace("\r", "").Replace("\n", " ↵ ").Replace("\t", " ⇥ ") + "”";
        }
        else
        {
            var parts = new List<string>();
            var held = new List<int>();
            foreach (var step in Steps)
            {
                switch (step.Type)
                {
                    case StepType.KeyDown:
                        // A modifier key down is only remembered. Any other key down is shown with
                        // the modifiers still held, so Ctrl down then C down gives "Ctrl+C".
                        // Distinct merges left and right Ctrl into one "Ctrl".
                        if (KeyNames.IsModifier(step.VirtualKey)) { if (!held.Contains(step.VirtualKey)) held.Add(step.VirtualKey); }
                        else parts.Add(string.Join("+", held.Select(KeyNames.ModifierName).Distinct().Append(KeyNames.Name(step.VirtualKey))));
                        break;
                    // Releasing a modifier removes it from the held list; releasing any other key
                    // changes nothing.
                    case StepType.KeyUp: held.Remove(step.VirtualKey); break;
                    case StepType.Delay: parts.Add($"[pause {step.DelayMs}ms]"); break;
                    // Text inside a key macro is shown only as a placeholder.
                    case StepType.Text: parts.Add("“…”"); break;
                }
            }
            s = parts.Count == 0 ? "(no keys)" : string.Join(", ", parts);
        }
        // Cuts to max-1 characters plus an ellipsis, so max must be at least 1 for non-empty text.
        // With max 90, a 120-character summary becomes 89 characters plus "…".
        return s.Length > max ? s[..(max - 1)] + "…" : s;
    }
}

public sealed class MacroLibrary
{
    public int SchemaVersion { get; set; } = 1;
    public List<Macro> Macros { get; set; } = new();
}

public static class JsonDefaults
{
    /// <summary>
    /// Enums are written as their names, and MaxDepth 16 limits nesting when reading and writing.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        MaxDepth = 16,
    };
}
