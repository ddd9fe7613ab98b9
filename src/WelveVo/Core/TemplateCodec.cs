using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelveVo.Core;

/// <summary>
/// Folders inside the shared "Templates" section.
/// </summary>
public sealed class TemplateFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<Macro> Macros { get; set; } = new();
}

/// <summary>
/// A shared template library: a named section holding folders of templates.
/// </summary>
public sealed class TemplateLibrary
{
    public const int MaxFolders = 5;
    public const int MaxNameLength = 30;
    public const int MaxPerFolder = 100;

    /// <summary>The administrator's name for this section.</summary>
    public string SectionName { get; set; } = "Templates";
    public List<TemplateFolder> Folders { get; set; } = new();
    public bool HideLicencePage { get; set; }
    public int Revision { get; set; }
    public DateTime PublishedUtc { get; set; }

    /// <summary>Every template across all folders – for filtering and flags.</summary>
    [JsonIgnore]
    public IEnumerable<Macro> AllMacros => Folders.SelectMany(f => f.Macros);

    /// <summary>
    /// This is a deep copy made by a round trip through JSON. Members marked [JsonIgnore] or not
    /// serialised are not carried over.
    /// </summary>
    public TemplateLibrary Clone() =>
        JsonSerializer.Deserialize<TemplateLibrary>(JsonSerializer.Serialize(this, JsonDefaults.Options), JsonDefaults.Options)!;

    /// <summary>The folder a given template belongs to, or null if none holds it.</summary>
    public TemplateFolder? FolderOf(Guid macroId) =>
        Folders.FirstOrDefault(f => f.Macros.Any(m => m.Id == macroId));
}

/// <summary>
/// File format for shared macro libraries.
///
/// <para>
/// The payload is signed with an administrator's private key and verified with the
/// matching public key from the licence. A file edited on disk, or a faked reply,
/// does not carry a valid signature and the library is refused.
/// </para>
/// </summary>
public static class TemplateCodec
{
    public const string Format = "MHKT1";
    /// <summary>
    /// The limit counts characters in the file text, checked before any parsing.
    /// </summary>
    public const int MaxFileChars = 4 * 1024 * 1024;

    private static string? NameError(string what, string name)
    {
        if (name.Length == 0) return what + " needs a name.";
        if (name.Length > TemplateLibrary.MaxNameLength) return $"{what} name must be {TemplateLibrary.MaxNameLength} characters or fewer.";
        if (name.Any(char.IsControl)) return what + " name contains invalid characters.";
        return null;
    }

    /// <summary>
    /// Check the section and folder names and limits, and validate every template
    /// with the security policy WelveVo uses everywhere else (the result is kept
    /// on each template). Returns an error message, or null.
    /// </summary>
    public static string? Validate(TemplateLibrary lib, SecurityPolicy policy)
    {
        // Names are trimmed and null lists replaced before checking, so the library is modified in
        // place even when validation fails.
        lib.SectionName = (lib.SectionName ?? "").Trim();
        lib.Folders ??= new List<TemplateFolder>();
        string? e;

        if ((e = NameError("The section", lib.SectionName)) != null) return e;
        if (lib.Folders.Count > TemplateLibrary.MaxFolders) return $"You can have up to {TemplateLibrary.MaxFolders} folders.";
        var folderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Folder ids and template ids share one set, so a template cannot reuse a folder's id
        // either.
        var ids = new HashSet<Guid>();
        foreach (var f in lib.Folders)
        {
            f.Name = (f.Name ?? "").Trim();
            f.Macros ??= new List<Macro>();
            if ((e = NameError("The folder", f.Name)) != null) return e;
            // Folder names are compared ignoring case, so "Sales" and "sales" clash.
            if (!folderNames.Add(f.Name)) return "There is already a folder called “" + f.Name + "”.";
            if (!ids.Add(f.Id)) return "Duplicate folder id.";
            if (f.Macros.Count > TemplateLibrary.MaxPerFolder) return $"A folder can hold up to {TemplateLibrary.MaxPerFolder} templates.";
            foreach (var m in f.Macros)
            {
                m.Steps ??= new List<MacroStep>();
                m.OnlyInApps ??= new List<string>();
                m.Description ??= ""; m.Name ??= "";
                // Each template's category is forced to its folder's name, overriding whatever the
                // file held.
                m.Category = f.Name;
                if (!ids.Add(m.Id)) return "Duplicate template id.";
                // A template that fails policy does not fail the library. Its error is stored on
                // the template and the loop continues.
                m.ValidationError = policy.ValidateMacro(m);
            }
        }
        return null;
    }

    // ------------------------------------------------------------------ packing

    public static string Pack(TemplateLibrary lib, ECDsa adminKey)
    {
        // The exact bytes that are signed are the bytes stored, as Base64, in Payload. Unpack
        // verifies those bytes before deserialising, so a different JSON formatting does not
        // matter.
        var payload = JsonSerializer.SerializeToUtf8Bytes(lib, JsonDefaults.Options);
        // This is ECDSA over a SHA-256 hash. Unpack must use the same hash algorithm or
        // verification fails.
        var signature = adminKey.SignData(payload, HashAlgorithmName.SHA256);

        var envelope = new Envelope
        {
            Format    = Format,
            Payload   = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(signature),
        };
        return JsonSerializer.Serialize(envelope);
    }

    /// <summary>Unpack and verify. Returns null and sets <paramref name="error"/> on failure.</summary>
    public static TemplateLibrary? Unpack(string text, string? adminPublicKeyB64, SecurityPolicy policy, out string? error)
    {
        error = null;
        try
        {
            // The size is checked before parsing so an oversized file is never deserialised.
            if (text.Length > MaxFileChars)
            {
                error = "Template file is too large.";
                return null;
            }

            // The envelope uses the serializer's default options, matching Pack, which also
            // serialises it without JsonDefaults.
            var envelope = JsonSerializer.Deserialize<Envelope>(text);
            if (envelope == null || envelope.Format != Format)
            {
                error = "Not a WelveVo template file.";
                return null;
            }

            // A null or unusable key from the licence refuses every library; nothing is loaded
            // without a signature check.
            using var publicKey = AdminKey.OpenPublic(adminPublicKeyB64);
            if (publicKey == null)
            {
                error = "This licence does not include an administrator key.";
                return null;
            }

            var payload   = Convert.FromBase64String(envelope.Payload);
            var signature = Convert.FromBase64String(envelope.Signature);

            // The signature is checked before the payload is deserialised, so unsigned JSON is
            // never turned into objects.
            if (!publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                error = "Templates were not published by an administrator of this organisation (signature invalid).";
                return null;
            }

            var lib = JsonSerializer.Deserialize<TemplateLibrary>(payload, JsonDefaults.Options);
            if (lib == null) { error = "Template file is empty."; return null; }

            // Run the exact same checks a macro must pass when a user records their own.
            error = Validate(lib, policy);
            return error == null ? lib : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or ArgumentException)
        {
            error = "Template file is corrupt or unreadable.";
            return null;
        }
    }

    private sealed class Envelope
    {
        public string Format    { get; set; } = "";
        public string Payload   { get; set; } = "";
        public string Signature { get; set; } = "";
    }
}
