namespace WelveVo.Licensing;

/// <summary>
/// Where a licence stands on this computer. Only Valid, ExpiringSoon and GracePeriod let macros
/// run; every other state shows as not licensed.
/// </summary>
public enum LicenseState
{
    Missing,
    Invalid,
    Expired,
    WrongDomain,
    NotActivated,
    ServerLimit,
    SeatsFull,
    Revoked,
    GracePeriod,
    ExpiringSoon,
    Valid,
}

/// <summary>The outcome of a licence check, with the sentence shown to the user.</summary>
public sealed class LicenseStatus
{
    public LicenseStatus(LicenseState state, string message, LicenseData? data = null, string? path = null)
    {
        State = state;
        Message = message;
        Data = data;
        Path = path;
    }

    public LicenseState State { get; }
    public string Message { get; }
    /// <summary>The verified licence, when one was read; kept even when it does not allow playback.</summary>
    public LicenseData? Data { get; }
    /// <summary>The licence file that was looked at.</summary>
    public string? Path { get; }

    public bool AllowsPlayback => State is LicenseState.Valid or LicenseState.ExpiringSoon or LicenseState.GracePeriod;
    /// <summary>Still valid, but the user should act soon.</summary>
    public bool IsWarning => State is LicenseState.ExpiringSoon or LicenseState.GracePeriod;
}

/// <summary>The vendor-signed content of a licence file.</summary>
public sealed class LicenseData
{
    public string LicenseId { get; set; } = "";
    public string Customer { get; set; } = "";
    public string CustomerId { get; set; } = "";
    /// <summary>"Trial" for a trial licence.</summary>
    public string Edition { get; set; } = "";
    public int Seats { get; set; }
    /// <summary>Windows domains the licence is for; empty means any.</summary>
    public List<string> Domains { get; set; } = new();
    public DateTime IssuedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
    /// <summary>True when each server must be confirmed by the online check rather than an activation file.</summary>
    public bool RequireOnline { get; set; }
    public string CheckUrl { get; set; } = "";
    /// <summary>The organisation's administrator key that shared templates are signed with.</summary>
    public string? AdminPublicKey { get; set; }
}
