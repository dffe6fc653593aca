/*
 * An immutable record holds the effective SSO configuration, with a disabled default in Empty and
 * two properties derived from its own fields.
 */
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Immutable snapshot of the effective SSO configuration.
/// </summary>
public sealed record SsoSettingsSnapshot(
    bool Enabled,
    Guid? ProviderId,
    SsoProvider Provider,
    string DisplayName,
    string Authority,
    string? MetadataAddress,
    string ClientId,
    string ClientSecret,
    IReadOnlyList<string> Scopes,
    string CallbackPath,
    string SignedOutCallbackPath,
    string? AcrValues,
    bool RequireMfa,
    string UpnClaim,
    string EmailClaim,
    string DisplayNameClaim,
    string GroupsClaim,
    bool HasClientSecret,
    DateTimeOffset? UpdatedAt,
    string? UpdatedBy)
{
    /// <summary>The empty, disabled snapshot.</summary>
    public static readonly SsoSettingsSnapshot Empty = new(
        Enabled: false,
        ProviderId: null,
        Provider: SsoProvider.Okta,
        DisplayName: "SSO",
        Authority: "",
        MetadataAddress: null,
        ClientId: "",
        ClientSecret: "",
        Scopes: ["openid", "profile", "email"],
        CallbackPath: "/signin-oidc",
        SignedOutCallbackPath: "/signout-callback-oidc",
        AcrValues: null,
        RequireMfa: false,
        UpnClaim: "preferred_username",
        EmailClaim: "email",
        DisplayNameClaim: "name",
        GroupsClaim: "groups",
        HasClientSecret: false,
        UpdatedAt: null,
        UpdatedBy: null);

    /// <summary>
    /// SSO counts as available only when Enabled is set and both Authority and ClientId are
    /// non-blank, so MetadataAddress alone never qualifies, even though AuthorityOrigin accepts it.
    /// </summary>
    public bool IsSsoAvailable => Enabled
        && !string.IsNullOrWhiteSpace(Authority)
        && !string.IsNullOrWhiteSpace(ClientId);

    public string? AuthorityOrigin
    {
        get
        {
            // Authority wins, and MetadataAddress is used only when Authority is null, empty or
            // whitespace.
            var raw = !string.IsNullOrWhiteSpace(Authority) ? Authority : MetadataAddress;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Relative or malformed values give null instead of throwing.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return null;
            return $"{uri.Scheme}://{uri.Authority}";
        }
    }
}
