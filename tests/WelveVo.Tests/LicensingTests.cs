/*
 * Builds signed envelopes — a JSON object with Format, a Base64 Payload and a Base64 Signature —
 * and feeds them to LicenseManager, Activation and OnlineLicence to see which are accepted. It
 * also checks how Activation.Apply turns a Valid status into another state from an online reply or
 * from offline activations. LicenceServerFixture runs the scripts that start and stop a local
 * licence server. LicenceServerTests check the client and the licence page against that server's
 * refusal. Tests that write MachineGuid under HKLM belong to the HKLM collection, which xUnit runs
 * without parallelism.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using WelveVo.Licensing;

namespace WelveVo.Tests;

public class LicensingTests
{
    // The vendor key exactly as MainForm.RefreshLicense hands it to Activation.Apply.
    static readonly byte[] VendorKey = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBm6sN6gOVgwoCgh9P0nU+pjLabe3MIgYD+I72nkteBc9CFSs2eRWfkJ+ozL3Ucv1yykwqagKtKxb+kLNUXsXkw==");
    // A key of the test's own: anything it signs is foreign to the program.
    static readonly AdminKey Foreign = AdminKey.FromSecret(Encoding.UTF8.GetBytes("not the vendor"));

    /// <summary>An envelope as the program reads them, signed with <paramref name="key"/> (or not at all).</summary>
    internal static string Envelope(string format, object payload, AdminKey? key, string? replacePayload = null)
    {
        // The signature covers the serialized payload before any replacement, so replacePayload
        // produces an envelope whose payload no longer matches its signature. A null key gives an
        // empty signature.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);
        var sig = key?.SignData(bytes, HashAlgorithmName.SHA256) ?? Array.Empty<byte>();
        if (replacePayload is not null) bytes = Encoding.UTF8.GetBytes(replacePayload);
        return JsonSerializer.Serialize(new { Format = format, Payload = Convert.ToBase64String(bytes), Signature = Convert.ToBase64String(sig) });
    }

    /// <summary>
    /// Issued one day ago and expiring in one year, so the dates are in range for every test that
    /// uses it.
    /// </summary>
    static LicenseData Licence(bool online = false) => new()
    {
        LicenseId = "L-1", Customer = "Contoso", CustomerId = "C-1", Edition = "Business", Seats = 5,
        IssuedUtc = DateTime.UtcNow.AddDays(-1), ExpiresUtc = DateTime.UtcNow.AddYears(1), RequireOnline = online,
    };

    [Fact]
    public void Check_WithoutLicenceFile_IsMissingAndBlocksPlayback()
    {
        // The test assumes no licence file exists at the default path. The check then reports
        // Missing, blocks playback and returns no data.
        Assert.False(File.Exists(LicenseManager.DefaultProgramDataPath));
        var st = LicenseManager.Check(SecurityPolicy.Load());
        Assert.Equal(LicenseState.Missing, st.State);
        Assert.False(st.AllowsPlayback);
        Assert.Null(st.Data);
    }

    [Theory]
    [InlineData("unsigned")]
    [InlineData("foreign")]
    [InlineData("tampered")]
    public void UnverifiedLicence_IsRefusedAndNotSaved(string kind)
    {
        var lic = Licence();
        // "unsigned" has an empty signature and "foreign" is signed with the test's key.
        // "tampered" is signed, then has Seats changed from 5 to 500 in the payload. All three
        // fail with "signature invalid".
        string text = kind switch
        {
            "unsigned" => Envelope("WVLIC1", lic, null),
            "foreign" => Envelope("WVLIC1", lic, Foreign),
            _ => Envelope("WVLIC1", lic, Foreign, JsonSerializer.Serialize(lic, JsonDefaults.Options).Replace("\"Seats\":5", "\"Seats\":500")),
        };
        Assert.Null(LicenseManager.VerifyAny(text, out var error));
        Assert.Contains("signature invalid", error);
        // Save refuses the same text with an InvalidDataException carrying the identical message,
        // and no licence file is written.
        var ex = Assert.Throws<InvalidDataException>(() => LicenseManager.Save(text));
        Assert.Equal(error, ex.Message);
        Assert.False(File.Exists(LicenseManager.DefaultProgramDataPath));
    }

    [Fact]
    public void NormaliseKey_UpperCasesAndDropsSpaces() =>
        Assert.Equal("WV-AB12CD34-EF56", LicenceClient.NormaliseKey("  wv-ab12 cd34-\tef56 "));

    [Fact]
    public void Apply_LeavesStatusThatIsNotValidUnchanged()
    {
        var st = new LicenseStatus(LicenseState.Expired, "x", Licence());
        // Assert.Same checks reference identity: for a status that is not Valid, Apply returns the
        // very object it was given.
        Assert.Same(st, Activation.Apply(st, "SRV", new List<string>(), null, DateTime.UtcNow, VendorKey));
    }

    [Theory]
    [InlineData("ok", 1, LicenseState.Valid)]
    [InlineData("revoked", 1, LicenseState.Revoked)]
    [InlineData("server_limit", 1, LicenseState.ServerLimit)]
    [InlineData("seats_full", 1, LicenseState.SeatsFull)]
    [InlineData("ok", -2, LicenseState.GracePeriod)]
    [InlineData("ok", -30, LicenseState.NotActivated)]
    [InlineData(null, 0, LicenseState.NotActivated)]
    public void Apply_OnlineLicence_FollowsTheReply(string? reply, int validDays, LicenseState expected)
    {
        var now = DateTime.UtcNow;
        // CheckedUtc is always three days before ValidUntilUtc. With "ok", a ValidUntilUtc one day
        // ahead stays Valid, two days past gives GracePeriod, and thirty days past gives
        // NotActivated. revoked, server_limit and seats_full map to their own states. A null reply
        // also gives NotActivated.
        var online = reply is null ? null : new OnlineLicence
        { Status = reply, CustomerId = "C-1", ServerCode = "SRV", CheckedUtc = now.AddDays(validDays - 3), ValidUntilUtc = now.AddDays(validDays) };
        // The licence has RequireOnline set and the activation list is empty, so only the online
        // reply decides the result.
        var st = Activation.Apply(new LicenseStatus(LicenseState.Valid, "ok", Licence(online: true)), "SRV", new List<string>(), online, now, VendorKey);
        Assert.Equal(expected, st.State);
    }

    [Fact]
    public void Apply_OfflineLicence_RefusesActivationNotSignedByVendor()
    {
        // The licence id and server code both match, but the activation is signed with Foreign
        // instead of the vendor key. Apply therefore leaves the licence NotActivated with playback
        // blocked.
        var forged = Envelope("WVACT1", new { LicenseId = "L-1", ServerCode = "SRV" }, Foreign);
        var st = Activation.Apply(new LicenseStatus(LicenseState.Valid, "ok", Licence()), "SRV", new List<string> { forged }, null, DateTime.UtcNow, VendorKey);
        Assert.Equal(LicenseState.NotActivated, st.State);
        Assert.False(st.AllowsPlayback);
    }

    [Fact]
    public void LoadCache_RefusesTamperedReply()
    {
        var reply = new OnlineLicence { Status = "revoked", CustomerId = "C-1", ServerCode = "SRV", User = "u1", ValidUntilUtc = DateTime.UtcNow.AddDays(3) };
        // The cache is checked against Foreign's public key, the same key that signs it below.
        var spki = Convert.FromBase64String(Foreign.PublicKeyBase64);
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, Envelope("WVCHK1", reply, Foreign));
            Assert.Equal("revoked", OnlineLicence.LoadCache(path, spki, "C-1", "SRV", "u1")?.Status);
            // The cache is accepted only for the matching customer, server code and user: "u1"
            // reads back revoked, while "u2" gets null.
            Assert.Null(OnlineLicence.LoadCache(path, spki, "C-1", "SRV", "u2"));

            // Changing revoked to ok after signing breaks the signature, so LoadCache returns null
            // instead of the edited reply.
            File.WriteAllText(path, Envelope("WVCHK1", reply, Foreign, JsonSerializer.Serialize(reply, JsonDefaults.Options).Replace("revoked", "ok")));
            Assert.Null(OnlineLicence.LoadCache(path, spki, "C-1", "SRV", "u1"));
        }
        finally { File.Delete(path); }
    }
}

/// <summary>Tests that change HKLM run alone, so no other test reads the registry meanwhile.</summary>
[CollectionDefinition("HKLM", DisableParallelization = true)]
public class HklmCollection { }

/// <summary>Starts the licence-server stand-in (stubs/licence-server) for the tests and stops it after.</summary>
public sealed class LicenceServerFixture : IDisposable
{
    /// <summary>
    /// Url is whatever start.sh prints, trimmed of its trailing newline.
    /// </summary>
    public LicenceServerFixture() => Url = Run("start.sh").Trim();
    public string Url { get; }
    public void Dispose() => Run("stop.sh");

    static string Run(string script, [CallerFilePath] string source = "")
    {
        // Up from the test output to the checkout; the source path serves a build output kept elsewhere.
        var path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "stubs", "licence-server", script));
        // A stubs/licence-server folder found by walking up from the output directory overrides
        // the path derived from the source file; the nearest match wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "licence-server", script)))
            { path = Path.Combine(dir.FullName, "stubs", "licence-server", script); break; }
        using var p = Process.Start(new ProcessStartInfo("sh", "\"" + path + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the script.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit throws with the script's stderr; a failing stop.sh throws from Dispose.
        if (p.ExitCode != 0) throw new InvalidOperationException($"{script} failed: {err.Result}");
        return output;
    }
}

[Collection("HKLM")]
public class LicenceServerTests : IClassFixture<LicenceServerFixture>
{
    readonly string _url;
    public LicenceServerTests(LicenceServerFixture server) => _url = server.Url;

    [Fact]
    public async Task ActivateKeyAndTrial_ThrowWithTheServersRefusal()
    {
        // The key activation and the trial both throw InvalidOperationException carrying the
        // server's refusal, and the two messages are identical.
        var key = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenceClient.ActivateKeyAsync(_url, "WV-AB12-CD34", "SRV"));
        var trial = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenceClient.TrialAsync(_url, "SRV"));
        Assert.StartsWith("The licence server refused the request: this is a stand-in", key.Message);
        Assert.Equal(key.Message, trial.Message);
    }

    [Fact]
    public void KeyEnteredOnTheLicencePage_ShowsTheServersRefusal() => WindowDriver.Ui(() =>
    {
        var root = Path.Combine(Path.GetTempPath(), "welvevo-key-" + Guid.NewGuid().ToString("N"));
        // Saved so finally can restore it, because the window runs against a temporary data
        // folder.
        var appData = Environment.GetEnvironmentVariable("APPDATA");
        var (policy, _) = WindowDriver.Library(root, "a");
        // The property is set by reflection so that the licence page talks to the local server.
        typeof(SecurityPolicy).GetProperty(nameof(SecurityPolicy.LicenceServerUrl))!.SetValue(policy, _url);
        var form = WindowDriver.Open(policy);
        try
        {
            WindowDriver.Click(WindowDriver.Find<WelveVo.UI.NavButton>(form, "Licence"));
            // The key is typed in lower case with a space, the form NormaliseKey cleans up.
            WindowDriver.Get<TextBox>(form, "_keyBox").Text = "wv-ab12 cd34-ef56";
            WindowDriver.Click(WindowDriver.Find<Button>(form, "Activate"));
            var status = WindowDriver.Get<Label>(form, "_keyStatus");
            WindowDriver.Pump(() => status.Text.StartsWith("The licence server refused the request"));
            // A refused activation leaves no licence file behind.
            Assert.False(File.Exists(LicenseManager.DefaultProgramDataPath));
        }
        finally
        {
            WindowDriver.Close(form);
            Environment.SetEnvironmentVariable("APPDATA", appData);
            try { Directory.Delete(root, true); } catch { }
        }
    });

    [Fact]
    public void ServerCode_IsStableForOneMachineId()
    {
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey opens the key, or creates it if it is absent, in the 64-bit view.
        using var crypto = hive.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var saved = crypto.GetValue("MachineGuid");
        try
        {
            crypto.SetValue("MachineGuid", "6f1c2a9e-0b7d-4e43-9a51-3c8e2f7d1b60");
            string? code = Activation.CurrentServerCode();
            Assert.Matches("^[2-9A-HJ-NP-Z]{4}(-[2-9A-HJ-NP-Z]{4}){3}$", code);
            Assert.Equal(code, Activation.CurrentServerCode());
            crypto.SetValue("MachineGuid", "0a4e9d1b-7c2f-4b8a-8e36-5d1f0c9b2a74");
            Assert.NotEqual(code, Activation.CurrentServerCode());
        }
        finally
        {
            // Passing false means no exception is thrown if the value is already gone.
            if (saved is null) crypto.DeleteValue("MachineGuid", false);
            else crypto.SetValue("MachineGuid", saved);
        }
    }
}
