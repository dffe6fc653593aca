namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// A console operator, either provisioned from an identity provider or a local
/// account (IsLocal = true, PasswordHash set).
/// </summary>
public class AdminUser
{
    /// <summary>
    /// Lockout state (FailedLoginCount, LockoutEndUtc) and TOTP replay state (TotpLastUsedStep) are
    /// stored per user, so they persist across server restarts.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>IdP-assigned stable subject identifier (e.g. OIDC "sub" claim).</summary>
    public string Subject { get; set; } = "";

    /// <summary>UPN / login name (e.g. jdoe@example.com). Unique.</summary>
    public string? Upn { get; set; }

    /// <summary>Email address. Not unique.</summary>
    public string Email { get; set; } = "";

    /// <summary>Display name.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Console role.</summary>
    public AdminRole Role { get; set; }

    /// <summary>True for local (non-IdP) users who authenticate via password login.</summary>
    public bool IsLocal { get; set; }

    /// <summary>Hash of the local password. Null for IdP-sourced users.</summary>
    public string? PasswordHash { get; set; }

    /// <summary>When true, the user must change the password after logging in.</summary>
    public bool MustChangePassword { get; set; }

    /// <summary>Protected bootstrap password for the initial admin account.</summary>
    public byte[]? BootstrapPasswordProtected { get; set; }

    /// <summary>UTC timestamp of the last local password change.</summary>
    public DateTimeOffset? PasswordUpdatedAt { get; set; }

    /// <summary>True when TOTP MFA is enabled for this local account.</summary>
    public bool MfaEnabled { get; set; }

    /// <summary>Protected TOTP secret key. Null when MFA has not been configured.</summary>
    public byte[]? TotpSecretProtected { get; set; }

    /// <summary>True once the operator has entered a valid first TOTP code during setup.</summary>
    public bool TotpConfirmed { get; set; }

    /// <summary>Time step of the last accepted TOTP code, used to block replay.</summary>
    public long? TotpLastUsedStep { get; set; }

    /// <summary>Number of consecutive failed local-password login attempts.</summary>
    public int FailedLoginCount { get; set; }

    /// <summary>UTC timestamp after which login is allowed again. Null when not locked.</summary>
    public DateTimeOffset? LockoutEndUtc { get; set; }

    /// <summary>Identifies which identity provider onboarded this user. Null for local accounts.</summary>
    public Guid? ProviderId { get; set; }

    /// <summary>When non-null, this account is disabled.</summary>
    public DateTimeOffset? DisabledAtUtc { get; set; }

    /// <summary>Reason the account was disabled.</summary>
    public string? DisabledReason { get; set; }

    /// <summary>
    /// Kept separately from DisabledAtUtc. The shown code does not tie the two together.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>WebAuthn/passkey credentials registered by this user. Cascade-deleted with the user.</summary>
    public ICollection<WebAuthnCredential> WebAuthnCredentials { get; set; } = new List<WebAuthnCredential>();

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset? LastLoginAt { get; set; }
}
