using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelveVo.Licensing;

/// <summary>Asks the Dorratix licence server for a licence: by key, or a trial.</summary>
public static class LicenceClient
{
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    // camelCase on the wire, names read case-insensitively.
    internal static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    /// <summary>The key as typed, upper-case and without spaces (the installer stores keys the same way).</summary>
    public static string NormaliseKey(string text) =>
        new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>The licence text for <paramref name="key"/> on this server; throws with the server's reason when refused.</summary>
    public static Task<string> ActivateKeyAsync(string serverUrl, string key, string serverCode) =>
        RequestAsync(serverUrl, "activate", new { key, serverCode });

    /// <summary>A trial licence text for this server; throws with the server's reason when refused.</summary>
    public static Task<string> TrialAsync(string serverUrl, string serverCode) =>
        RequestAsync(serverUrl, "trial", new { serverCode });

    static async Task<string> RequestAsync(string serverUrl, string action, object request)
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.PostAsync(serverUrl.TrimEnd('/') + "/" + action,
                new StringContent(JsonSerializer.Serialize(request, Wire), Encoding.UTF8, "application/json"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("The licence server could not be reached. Check the connection and try again.", ex);
        }
        using (response)
        {
            Reply? reply = null;
            try { reply = JsonSerializer.Deserialize<Reply>(await response.Content.ReadAsStringAsync(), Wire); }
            catch (JsonException) { /* no readable reason */ }
            if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(reply?.Licence)) return reply!.Licence!;
            throw new InvalidOperationException(!string.IsNullOrWhiteSpace(reply?.Error)
                ? reply!.Error!
                : $"The licence server refused the request ({(int)response.StatusCode}).");
        }
    }

    private sealed class Reply
    {
        public string? Licence { get; set; }
        public string? Error { get; set; }
    }
}
