/*
 * Loads and saves the macro library as one file made of a 4-byte marker, a mode byte (0 for plain
 * JSON, 1 for JSON protected with DPAPI for the current user) and the payload. Load resets all
 * state first, then decodes, repairs and validates each macro; any failure it catches leaves an
 * empty library, marks the store read-only and rethrows as InvalidDataException. Save refuses
 * while read-only, so a file that failed to load is never overwritten. Both methods record the
 * file's write time, which HasExternalChanges compares against.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelveVo.Store;

/// <summary>
/// Persists the macro library with DPAPI encryption scoped to the current Windows user.
/// The file is useless to any other account.
/// </summary>
public sealed class MacroStore
{
    static readonly byte[] Magic = "MHK1"u8.ToArray();
    static readonly byte[] Entropy = "Dorratix.WelveVo.MacroStore.v1"u8.ToArray();
    /// <summary>No legitimate library comes close; refuse to parse a multi-gigabyte file into memory.</summary>
    const long MaxFileBytes = 5 * 1024 * 1024;

    readonly SecurityPolicy _policy;
    /// <summary>
    /// MinValue when no file existed at load, so any file created later counts as an external
    /// change.
    /// </summary>
    DateTime _loadedWriteTimeUtc;

    public string FilePath { get; }
    public MacroLibrary Library { get; private set; } = new();
    public bool IsReadOnly { get; private set; }
    public string? ReadOnlyReason { get; private set; }

    public MacroStore(string path, SecurityPolicy policy)
    {
        FilePath = path;
        _policy = policy;
    }

    public void Load()
    {
        // Reset before reading, so a failed load never leaves the previous library in use.
        IsReadOnly = false;
        ReadOnlyReason = null;
        Library = new MacroLibrary();

        if (!File.Exists(FilePath))
        {
            _loadedWriteTimeUtc = DateTime.MinValue;
            return;
        }

        try
        {
            var info = new FileInfo(FilePath);
            if (info.Length > MaxFileBytes) throw new InvalidDataException("The macro file is unexpectedly large.");
            _loadedWriteTimeUtc = info.LastWriteTimeUtc;

            var all = File.ReadAllBytes(FilePath);
            // Five bytes is the smallest valid file: the marker plus the mode byte, with an empty
            // payload.
            if (all.Length < 5 || !all.AsSpan(0, 4).SequenceEqual(Magic))
                throw new InvalidDataException("The macro file is not a WelveVo file.");

            var payload = all.AsSpan(5).ToArray();
            // Mode byte selects decoding; a plain file is rejected whenever policy demands
            // encryption, so it cannot slip in unprotected.
            byte[] json = all[4] switch
            {
                0 when !_policy.EncryptStore => payload,
                0 when _policy.EncryptStore => throw new InvalidDataException(
                    "An unencrypted macro file was found but policy requires encryption."),
                1 => ProtectedData.Unprotect(payload, Entropy, DataProtectionScope.CurrentUser),
                _ => throw new InvalidDataException("Unknown macro file format."),
            };

            var lib = JsonSerializer.Deserialize<MacroLibrary>(json, JsonDefaults.Options) ?? new MacroLibrary();
            // Null lists and names are filled in so later code can use them without null checks.
            lib.Macros ??= new List<Macro>();

            var seen = new HashSet<Guid>();
            int count = 0;
            foreach (var m in lib.Macros)
            {
                m.Steps ??= new List<MacroStep>();
                m.Name ??= "";
                m.Description ??= "";
                // A repeated Id gets a fresh Guid; the first macro with that Id keeps it.
                if (!seen.Add(m.Id)) m.Id = Guid.NewGuid();
                m.ValidationError = _policy.ValidateMacro(m);
                // Only macros that pass validation count toward the limit: with MaxMacros 2 and
                // three valid macros, the third is flagged; invalid ones are not counted.
                if (m.ValidationError is null && ++count > _policy.MaxMacros)
                    m.ValidationError = $"Over the limit of {_policy.MaxMacros} macros.";
            }
            Library = lib;
        }
        catch (CryptographicException)
        {
            MarkReadOnly("Your macro file could not be decrypted. This normally means it was created under a " +
                         "different Windows profile, or it has been altered. Your file has NOT been changed.");
            throw new InvalidDataException(ReadOnlyReason!);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            MarkReadOnly("Macros could not be loaded: " + ex.Message + " Your file has NOT been changed.");
            throw new InvalidDataException(ReadOnlyReason!, ex);
        }
    }

    public void MarkReadOnly(string reason)
    {
        IsReadOnly = true;
        ReadOnlyReason = reason;
    }

    public bool HasExternalChanges()
    {
        // A vanished or unreadable file reports no change.
        try { return File.Exists(FilePath) && File.GetLastWriteTimeUtc(FilePath) != _loadedWriteTimeUtc; }
        catch { return false; }
    }

    /// <summary>
    /// Written to a temp file and then moved into place, keeping the old one as a .bak — a crash
    /// mid-write must never lose a macro.
    /// </summary>
    public void Save()
    {
        if (IsReadOnly) throw new InvalidOperationException(ReadOnlyReason ?? "Macro store is read-only.");

        var json = JsonSerializer.SerializeToUtf8Bytes(Library, JsonDefaults.Options);
        byte mode = _policy.EncryptStore ? (byte)1 : (byte)0;
        var payload = mode == 1
            ? ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser)
            : json;

        var tmp = FilePath + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(Magic);
            fs.WriteByte(mode);
            fs.Write(payload);
            // Flushed to disk before the swap, so the temp file is complete when it replaces the
            // real one.
            fs.Flush(flushToDisk: true);
        }
        if (File.Exists(FilePath))
        {
            // Replace keeps the old file as .bak; if it throws IOException, the backup is copied
            // and the temp file is moved over instead.
            try { File.Replace(tmp, FilePath, FilePath + ".bak", ignoreMetadataErrors: true); }
            catch (IOException) { File.Copy(FilePath, FilePath + ".bak", overwrite: true); File.Move(tmp, FilePath, overwrite: true); }
        }
        else File.Move(tmp, FilePath);
        // Taken after writing, so this store's own save is not later reported as an external
        // change.
        _loadedWriteTimeUtc = File.GetLastWriteTimeUtc(FilePath);
    }
}
