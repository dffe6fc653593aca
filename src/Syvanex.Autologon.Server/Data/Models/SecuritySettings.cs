namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Server-wide security settings, stored as a singleton row (Id = SingletonId).</summary>
public class SecuritySettings
{
    /// <summary>
    /// Fixed key for the single settings row; changing it leaves the stored row unreachable.
    /// </summary>
    public static readonly Guid SingletonId = new("00000000-0000-0000-0000-00000000dead");

    public Guid Id { get; set; } = SingletonId;

    /// <summary>Require MFA for admin sign-in. Off by default.</summary>
    public bool MfaRequired { get; set; }

    /// <summary>
    /// On by default; MfaRequired itself is off by default.
    /// </summary>
    public bool MfaLocalOnly { get; set; } = true;

    public bool LockoutEnabled { get; set; } = true;
    /// <summary>
    /// With the defaults, 5 failed attempts lock an account for 15 minutes, while the limiter
    /// allows 10 attempts per 5-minute window.
    /// </summary>
    public int MaxFailedAttempts { get; set; } = 5;
    public int LockoutDurationMinutes { get; set; } = 15;

    public bool LoginRateLimitEnabled { get; set; } = true;
    public int LoginRateLimitMaxAttempts { get; set; } = 10;
    public int LoginRateLimitWindowMinutes { get; set; } = 5;

    /// <summary>
    /// Empty by default, so no proxy IPs are listed; the list format is not set by this type.
    /// </summary>
    public string TrustedProxyIps { get; set; } = "";

    /// <summary>Require an upper+lower-case mix on new admin passwords. Default off.</summary>
    public bool PasswordRequireUpperAndLower { get; set; }

    /// <summary>Require a digit on new admin passwords. Default off.</summary>
    public bool PasswordRequireDigit { get; set; }

    /// <summary>Require a non-alphanumeric symbol on new admin passwords. Default off.</summary>
    public bool PasswordRequireSymbol { get; set; }

    /// <summary>Minimum length for a new admin password. Default 10.</summary>
    public int PasswordMinLength { get; set; } = 10;

    /// <summary>
    /// Off by default.
    /// </summary>
    public bool AllowWorkgroupEnrollment { get; set; }

    /// <summary>
    /// The type gives no default, so this stays at DateTimeOffset.MinValue if never set.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
