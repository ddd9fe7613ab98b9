namespace WelveVo.Core;

public static class Abbreviations
{
    /// <summary>Strip whitespace and control characters from an abbreviation.</summary>
    public static string Normalise(string? s) =>
        new string((s ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
}
