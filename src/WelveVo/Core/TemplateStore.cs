using System.Security.Cryptography;
using System.Text.Json;

namespace WelveVo.Core;

/// <summary>
/// The shared template library: one signed file (TemplateCodec) in the shared folder that
/// administrators publish and every user reads. Nothing is loaded without a valid signature
/// from the licence's administrator key.
/// </summary>
public sealed class TemplateStore
{
    private const string FileName = "templates.mhkt";

    private readonly SecurityPolicy _policy;
    // The last verified file, kept so the start-up can tell whether to hide the Licence page
    // before the shared folder has been reached.
    private readonly string _cacheFile;
    // What the last read saw (write time, length, key), so an unchanged file is not re-verified.
    private (DateTime, long, string?)? _seen;

    /// <summary>The verified library; empty until one has loaded.</summary>
    public TemplateLibrary Library { get; private set; } = new();

    private string SharedFile => Path.Combine(_policy.SharedLibraryPath, FileName);

    public TemplateStore(SecurityPolicy policy, string userDir)
    {
        _policy = policy;
        _cacheFile = Path.Combine(userDir, FileName);
    }

    /// <summary>
    /// Reads the shared file when forced or when it changed since the last read. Returns true when
    /// Library changed. A missing file keeps what is loaded; a file that fails verification, or no
    /// key to verify it with, empties the library.
    /// </summary>
    public bool Refresh(string? adminPublicKey, bool force)
    {
        if (!_policy.AllowTemplates) return Replace(new TemplateLibrary());
        var info = new FileInfo(SharedFile);
        if (!info.Exists) return false;
        var seen = (info.LastWriteTimeUtc, info.Length, adminPublicKey);
        if (!force && _seen == seen) return false;

        string text = File.ReadAllText(info.FullName);
        _seen = seen;
        var lib = TemplateCodec.Unpack(text, adminPublicKey, _policy, out string? error);
        if (lib is null)
        {
            AuditLog.Write("TEMPLATES_REFUSED", error ?? "");
            return Replace(new TemplateLibrary());
        }
        TryWriteCache(text);
        return Replace(lib);
    }

    /// <summary>Whether the last verified library hides the Licence page; false when there is none.</summary>
    public bool PeekHideLicence(string? adminPublicKey)
    {
        if (!_policy.AllowTemplates) return false;
        try
        {
            return TemplateCodec.Unpack(File.ReadAllText(_cacheFile), adminPublicKey, _policy, out _)?.HideLicencePage == true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Signs and writes <paramref name="library"/> as the shared library, with a revision above
    /// the loaded one. Throws with a message fit for the user when it cannot.
    /// </summary>
    public void Publish(TemplateLibrary library, ECDsa adminKey)
    {
        if (!_policy.AllowTemplates) throw new InvalidOperationException("Shared templates are turned off by your IT policy.");
        library.Revision = Math.Max(library.Revision, Library.Revision) + 1;
        library.PublishedUtc = DateTime.UtcNow;
        if (TemplateCodec.Validate(library, _policy) is { } error) throw new InvalidOperationException(error);
        string text = TemplateCodec.Pack(library, adminKey);

        string path = SharedFile, temp = path + ".tmp";
        try
        {
            // Written aside and swapped in, so a reader never sees half a file.
            File.WriteAllText(temp, text);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch { }
            throw new InvalidOperationException(ex is UnauthorizedAccessException
                ? "You do not have permission to write to the shared folder."
                : "The shared folder could not be written (" + ex.Message + ").", ex);
        }
        _seen = null; // the next Refresh reads the file back and verifies it
        Library = library;
        TryWriteCache(text);
    }

    private bool Replace(TemplateLibrary lib)
    {
        bool changed = JsonSerializer.Serialize(lib, JsonDefaults.Options) != JsonSerializer.Serialize(Library, JsonDefaults.Options);
        Library = lib;
        return changed;
    }

    private void TryWriteCache(string text)
    {
        try { File.WriteAllText(_cacheFile, text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
