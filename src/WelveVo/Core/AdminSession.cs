using System.Security.Cryptography;
using System.Text;

namespace WelveVo.Core;

/// <summary>
/// Administrator sign-in. The signing key is derived from the admin code, so it is right only
/// when its public half is the one the licence carries, and only who holds the code can sign
/// templates. The code is kept for the user with DPAPI so the session survives a restart.
/// </summary>
public static class AdminSession
{
    private const string FileName = "admin.key";
    private const int MaxFailures = 5;
    private static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);

    private static readonly object Gate = new();
    private static int _failures;
    private static DateTime _lockedUntilUtc;

    /// <summary>How long sign-in stays locked after too many wrong codes; zero when it is open.</summary>
    public static TimeSpan LockRemaining
    {
        get
        {
            lock (Gate)
            {
                var left = _lockedUntilUtc - DateTime.UtcNow;
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }
    }

    /// <summary>
    /// The signing key when <paramref name="code"/> belongs to <paramref name="adminPublicKey"/>,
    /// else null (also while locked). A right code is remembered in <paramref name="userFolder"/>.
    /// </summary>
    public static AdminKey? SignIn(string code, string userFolder, string? adminPublicKey)
    {
        if (string.IsNullOrEmpty(adminPublicKey) || LockRemaining > TimeSpan.Zero) return null;
        // As typed: case and stray spaces do not matter, the dashes do.
        var secret = Encoding.UTF8.GetBytes(new string(code.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray()));
        var key = Open(secret, adminPublicKey!);
        lock (Gate)
        {
            if (key is null)
            {
                if (++_failures >= MaxFailures) { _failures = 0; _lockedUntilUtc = DateTime.UtcNow + LockTime; }
                return null;
            }
            _failures = 0;
        }
        // Failing to remember the session only costs a sign-in at the next start.
        try { File.WriteAllBytes(Path.Combine(userFolder, FileName), ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        { AuditLog.Write("ADMIN_SAVE_FAILED", ex.Message); }
        return key;
    }

    /// <summary>The remembered key, or null when there is none or it no longer matches the licence.</summary>
    public static AdminKey? Restore(string userFolder, string? adminPublicKey)
    {
        if (string.IsNullOrEmpty(adminPublicKey)) return null;
        try
        {
            var blob = File.ReadAllBytes(Path.Combine(userFolder, FileName));
            return Open(ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser), adminPublicKey!);
        }
        catch { return null; }
    }

    /// <summary>Forgets the remembered key.</summary>
    public static void SignOut(string userFolder)
    {
        try { File.Delete(Path.Combine(userFolder, FileName)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { AuditLog.Write("ADMIN_SIGNOUT_FAILED", ex.Message); }
    }

    private static AdminKey? Open(byte[] secret, string adminPublicKey)
    {
        var key = AdminKey.FromSecret(secret);
        if (key.PublicKeyBase64 == adminPublicKey) return key;
        key.Dispose();
        return null;
    }
}
