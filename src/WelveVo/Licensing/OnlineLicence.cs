using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelveVo.Licensing;

/// <summary>
/// The vendor-signed reply of the online licence check for one server and user, kept in a
/// cache file so it survives restarts.
/// </summary>
public sealed class OnlineLicence
{
    const string Format = "WVCHK1";

    /// <summary>"ok", or why this server may not use the licence ("server_limit", "seats_full", "revoked").</summary>
    public string Status { get; set; } = "";
    public DateTime CheckedUtc { get; set; }
    public DateTime ValidUntilUtc { get; set; }
    public int Seats { get; set; }
    public int SeatsUsed { get; set; }
    public int MaxServers { get; set; }
    public int ServersUsed { get; set; }
    /// <summary>The newest licence text for this customer, or empty.</summary>
    public string LicenceFile { get; set; } = "";
    // Whom the reply is for, so a reply copied from another customer, server or user is refused.
    public string CustomerId { get; set; } = "";
    public string ServerCode { get; set; } = "";
    public string User { get; set; } = "";

    /// <summary>
    /// Posts the check to <paramref name="checkUrl"/> and returns the verified reply, also written
    /// to <paramref name="cachePath"/>; null when the server gives no valid reply.
    /// </summary>
    public static async Task<OnlineLicence?> CheckAsync(string checkUrl, LicenseData lic, string serverCode, string user,
        string version, byte[] spki, string cachePath)
    {
        var request = JsonSerializer.Serialize(new { lic.LicenseId, lic.CustomerId, serverCode, user, version }, LicenceClient.Wire);
        using var response = await LicenceClient.Http.PostAsync(checkUrl, new StringContent(request, Encoding.UTF8, "application/json"));
        if (!response.IsSuccessStatusCode) return null;
        var text = await response.Content.ReadAsStringAsync();
        var reply = Verify(text, spki, lic.CustomerId, serverCode, user);
        if (reply is not null)
            try { File.WriteAllText(cachePath, text); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* the reply still counts this session */ }
        return reply;
    }

    /// <summary>The cached reply when its signature, customer, server and user match; otherwise null.</summary>
    public static OnlineLicence? LoadCache(string path, byte[] spki, string customerId, string serverCode, string user)
    {
        try { return File.Exists(path) ? Verify(File.ReadAllText(path), spki, customerId, serverCode, user) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    static OnlineLicence? Verify(string text, byte[] spki, string customerId, string serverCode, string user)
    {
        using var key = AdminKey.OpenPublic(Convert.ToBase64String(spki));
        var reply = SignedEnvelope.Open<OnlineLicence>(text, Format, key, out _);
        return reply is not null && reply.CustomerId == customerId && reply.ServerCode == serverCode && reply.User == user
            ? reply : null;
    }
}
