using System.Text;
using System.Text.RegularExpressions;

namespace WelveVo.Core;

/// <summary>
/// Variables a text macro can hold, such as {date}; they are expanded when the macro plays, so
/// the saved text stays as written.
/// </summary>
public static class TextTokens
{
    public static readonly IReadOnlyList<(string Token, string Description)> Help = new[]
    {
        ("{date}", "today’s date"),
        ("{time}", "the time now"),
        ("{day}", "the day of the week"),
        ("{clipboard}", "the text on the clipboard"),
        ("{user}", "your Windows user name"),
    };

    static readonly Regex Token = new(@"\{(date|time|day|clipboard|user)\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Replaces each known variable; unknown braces stay as typed. The clipboard is read only
    /// when the text asks for it.
    /// </summary>
    public static string Expand(string text, DateTime now, Func<string> clipboard)
    {
        string? clip = null;
        return Token.Replace(text, m => m.Groups[1].Value.ToLowerInvariant() switch
        {
            "date" => now.ToShortDateString(),
            "time" => now.ToShortTimeString(),
            "day" => now.ToString("dddd"),
            "clipboard" => Sanitise(clip ??= clipboard()),
            _ => Environment.UserName,
        });
    }

    /// <summary>Drops control characters other than line breaks and tab, which the policy refuses in macro text.</summary>
    public static string Sanitise(string? text)
    {
        var sb = new StringBuilder((text ?? "").Length);
        foreach (var ch in text ?? "")
            if (!char.IsControl(ch) || ch is '\r' or '\n' or '\t') sb.Append(ch);
        return sb.ToString();
    }
}
