/*
 * Entity for one OIDC sign-in provider: authority, client id and protected secret, callback paths,
 * MFA flags, claim names for reading user data, and user-lifecycle day counts. Scopes and callback
 * paths default to common OIDC values.
 */
namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>One SSO provider. IsActive marks the enabled one; the client secret is stored protected.</summary>
public class SsoProviderConfig
{
    public Guid Id { get; set; }

    public string DisplayName { get; set; } = "SSO";

    public bool IsActive { get; set; }
    public SsoProvider Provider { get; set; }
    public string Authority { get; set; } = "";
    public string ClientId { get; set; } = "";

    public byte[] ClientSecretProtected { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Space-separated scope list that defaults to the three standard OIDC scopes.
    /// </summary>
    public string Scopes { get; set; } = "openid profile email";
    public string CallbackPath { get; set; } = "/signin-oidc";
    public string SignedOutCallbackPath { get; set; } = "/signout-callback-oidc";

    /// <summary>Overrides the OIDC discovery document URL when set.</summary>
    public string? MetadataAddress { get; set; }

    public string? AcrValues { get; set; }

    public bool RequireMfa { get; set; }

    public bool UserLifecycleEnabled { get; set; }

    /// <summary>
    /// Day counts that go with UserLifecycleEnabled, defaulting to 90 and 30 days.
    /// </summary>
    public int DisableAfterInactiveDays { get; set; } = 90;
    public int DeleteAfterDisabledDays { get; set; } = 30;

    public string? UpnClaim { get; set; }

    public string? EmailClaim { get; set; }

    public string? DisplayNameClaim { get; set; }

    /// <summary>
    /// Nullable, so a provider can have no default role set.
    /// </summary>
    public AdminRole? DefaultRole { get; set; }

    public string? GroupsClaim { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
