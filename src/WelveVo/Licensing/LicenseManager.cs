using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelveVo.Licensing;

/// <summary>Finds, verifies and stores this computer's licence file.</summary>
public static class LicenseManager
{
    const string Format = "WVLIC1";
    // The same vendor key MainForm hands to Activation.Apply: only Dorratix holds its private half.
    const string VendorKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBm6sN6gOVgwoCgh9P0nU+pjLabe3MIgYD+I72nkteBc9CFSs2eRWfkJ+ozL3Ucv1yykwqagKtKxb+kLNUXsXkw==";
    // Warn this long before the end, so there is time to renew.
    static readonly TimeSpan ExpiryWarning = TimeSpan.FromDays(30);

    /// <summary>
    /// The licence file in the folder the installer opens to users, so a licence activated by a
    /// standard user can be saved there.
    /// </summary>
    public static string DefaultProgramDataPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorratix", "WelveVo", "WelveVo.lic");

    /// <summary>Reads the licence the policy names (or the default one) and checks it for this computer.</summary>
    public static LicenseStatus Check(SecurityPolicy policy)
    {
        string path = !string.IsNullOrWhiteSpace(policy.LicensePath) && File.Exists(policy.LicensePath)
            ? policy.LicensePath! : DefaultProgramDataPath;
        if (!File.Exists(path))
            return new LicenseStatus(LicenseState.Missing, "No licence is installed on this computer.", null, path);

        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new LicenseStatus(LicenseState.Invalid, "The licence file could not be read.", null, path); }

        var data = VerifyAny(text, out var error);
        if (data is null) return new LicenseStatus(LicenseState.Invalid, error!, null, path);

        var now = DateTime.UtcNow;
        if (now >= data.ExpiresUtc)
            return new LicenseStatus(LicenseState.Expired, $"The licence expired on {data.ExpiresUtc:d MMMM yyyy}.", data, path);
        var here = CurrentDomains();
        if (data.Domains.Count > 0 && !here.Any(d => data.Domains.Contains(d, StringComparer.OrdinalIgnoreCase)))
            return new LicenseStatus(LicenseState.WrongDomain,
                $"The licence is for {string.Join(", ", data.Domains)}, but this computer is in {(here.Count == 0 ? "no domain" : string.Join(" / ", here))}.", data, path);
        if (data.ExpiresUtc - now < ExpiryWarning)
            return new LicenseStatus(LicenseState.ExpiringSoon,
                $"The licence expires on {data.ExpiresUtc:d MMMM yyyy}, in {(int)Math.Ceiling((data.ExpiresUtc - now).TotalDays)} days.", data, path);
        return new LicenseStatus(LicenseState.Valid, $"Licensed until {data.ExpiresUtc:d MMMM yyyy}.", data, path);
    }

    /// <summary>
    /// The licence in <paramref name="text"/> when Dorratix signed it, whatever its dates or
    /// domains; otherwise null and the reason.
    /// </summary>
    public static LicenseData? VerifyAny(string text, out string? error)
    {
        using var key = AdminKey.OpenPublic(VendorKey);
        var data = SignedEnvelope.Open<LicenseData>(text, Format, key, out error);
        if (data is not null && string.IsNullOrEmpty(data.LicenseId))
        { error = "The licence has no licence ID."; return null; }
        return data;
    }

    /// <summary>Stores a licence signed by Dorratix and returns where; refuses any other text.</summary>
    public static string Save(string text)
    {
        if (VerifyAny(text, out var error) is null) throw new InvalidDataException(error);
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultProgramDataPath)!);
        File.WriteAllText(DefaultProgramDataPath, text);
        return DefaultProgramDataPath;
    }

    /// <summary>The Windows domains this computer belongs to: its DNS domain and its logon domain.</summary>
    public static IReadOnlyList<string> CurrentDomains()
    {
        var names = new List<string>();
        try { names.Add(IPGlobalProperties.GetIPGlobalProperties().DomainName); } catch { /* no DNS domain */ }
        try { names.Add(Environment.UserDomainName); } catch { /* no logon domain */ }
        return names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Activation files sit beside the licence file, or in the default licence folder.</summary>
    public static IReadOnlyList<string> ActivationFolders(string? licencePath) =>
        new[] { licencePath, DefaultProgramDataPath }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.GetDirectoryName(Path.GetFullPath(p!))!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}

/// <summary>
/// The signed envelope licences, activation files and online replies share, in the manner of
/// TemplateCodec: the signed JSON bytes travel as Base64 beside their P1363 signature.
/// </summary>
internal static class SignedEnvelope
{
    /// <summary>The payload when the signature verifies with <paramref name="key"/>; otherwise null and the reason.</summary>
    public static T? Open<T>(string text, string format, AdminKey? key, out string? error) where T : class
    {
        error = null;
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(text);
            if (envelope is null || envelope.Format != format) { error = "This is not a WelveVo licence file."; return null; }
            if (key is null) { error = "The vendor key is unusable."; return null; }
            var payload = Convert.FromBase64String(envelope.Payload);
            // Nothing is deserialised from a payload whose signature fails.
            if (!key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256))
            { error = "The licence was not issued by Dorratix or has been changed (signature invalid)."; return null; }
            var value = JsonSerializer.Deserialize<T>(payload, JsonDefaults.Options);
            if (value is null) error = "The licence is empty.";
            return value;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or CryptographicException)
        {
            error = "The licence is corrupt or unreadable.";
            return null;
        }
    }

    private sealed class Envelope
    {
        public string Format { get; set; } = "";
        public string Payload { get; set; } = "";
        public string Signature { get; set; } = "";
    }
}
