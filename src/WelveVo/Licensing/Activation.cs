using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WelveVo.Licensing;

/// <summary>
/// Whether a valid licence is in force on this particular server: confirmed by the online check
/// for licences that require it, or by a vendor-signed activation file for offline licences.
/// </summary>
public static class Activation
{
    const string Format = "WVACT1";
    const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"; // no 0/O or 1/I, so it reads out over the phone
    // How long an "ok" online reply keeps counting after it lapses, so a short outage of the
    // licence server does not stop macros.
    static readonly TimeSpan Grace = TimeSpan.FromDays(7);

    /// <summary>
    /// This computer's server code, derived from the Windows machine identity, as four groups of
    /// four characters; null when the identity cannot be read.
    /// </summary>
    public static string? CurrentServerCode()
    {
        try
        {
            // The 64-bit view, so a 32-bit process reads the same MachineGuid as a 64-bit one.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is not string id || string.IsNullOrWhiteSpace(id)) return null;
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("WelveVo server|" + id.Trim().ToLowerInvariant()));
            var code = new StringBuilder();
            // 16 characters of 5 bits each take the first 80 bits of the hash.
            for (int i = 0; i < 16; i++)
            {
                int bit = i * 5, v = ((hash[bit / 8] << 8) | hash[bit / 8 + 1]) >> (11 - bit % 8) & 31;
                if (i > 0 && i % 4 == 0) code.Append('-');
                code.Append(Alphabet[v]);
            }
            return code.ToString();
        }
        catch { return null; }
    }

    /// <summary>The text of every activation file (*.activation) in the given folders; unreadable ones are skipped.</summary>
    public static List<string> ReadFiles(IEnumerable<string> folders)
    {
        var texts = new List<string>();
        foreach (var folder in folders)
        {
            try
            {
                if (!Directory.Exists(folder)) continue;
                foreach (var file in Directory.GetFiles(folder, "*.activation"))
                    try { texts.Add(File.ReadAllText(file)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return texts;
    }

    /// <summary>
    /// Decides whether the licence in <paramref name="status"/> is active on this server. A status
    /// that does not allow playback is returned unchanged.
    /// </summary>
    public static LicenseStatus Apply(LicenseStatus status, string? serverCode, IEnumerable<string> otherActivations,
        OnlineLicence? onlineReply, DateTime now, byte[] vendorKey)
    {
        if (!status.AllowsPlayback || status.Data is not { } lic) return status;
        LicenseStatus As(LicenseState state, string message) => new(state, message, lic, status.Path);
        if (serverCode is null)
            return As(LicenseState.NotActivated, "This computer could not be identified, so the licence cannot be activated on it.");

        if (lic.RequireOnline)
        {
            var r = onlineReply;
            if (r is null || r.CustomerId != lic.CustomerId || r.ServerCode != serverCode)
                return As(LicenseState.NotActivated, "This server has not yet been confirmed by the Dorratix licence server.");
            if (now < r.ValidUntilUtc)
                return r.Status switch
                {
                    "ok" => status,
                    "server_limit" => As(LicenseState.ServerLimit, $"The licence already covers its {r.MaxServers} servers; this one cannot be added."),
                    "seats_full" => As(LicenseState.SeatsFull, $"All {r.Seats} seats of the licence are in use."),
                    "revoked" => As(LicenseState.Revoked, "The licence has been revoked. Contact Dorratix."),
                    _ => As(LicenseState.NotActivated, "The licence server did not confirm this server."),
                };
            if (r.Status == "ok" && now < r.ValidUntilUtc + Grace)
                return As(LicenseState.GracePeriod,
                    $"The licence server has not been reached since {r.CheckedUtc:d MMMM}. Macros keep working until {r.ValidUntilUtc + Grace:d MMMM}.");
            return As(LicenseState.NotActivated, $"The licence has not been confirmed online since {r.CheckedUtc:d MMMM yyyy}.");
        }

        using var key = AdminKey.OpenPublic(Convert.ToBase64String(vendorKey));
        foreach (var text in otherActivations)
        {
            var act = SignedEnvelope.Open<ActivationRecord>(text, Format, key, out _);
            if (act is not null && act.LicenseId == lic.LicenseId && act.ServerCode == serverCode) return status;
        }
        return As(LicenseState.NotActivated, $"This server is not activated for licence {lic.LicenseId}. Send the server code {serverCode} to Dorratix.");
    }

    /// <summary>The content of a vendor-signed activation file: one licence on one server.</summary>
    private sealed class ActivationRecord
    {
        public string LicenseId { get; set; } = "";
        public string ServerCode { get; set; } = "";
    }
}
