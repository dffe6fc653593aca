/*
 * Single-row entity holding one SSO configuration under the fixed SingletonId: provider,
 * authority, client id, protected client secret, scopes, callback paths and an MFA flag.
 */
namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Single-row SSO settings.</summary>
public class SsoSettings
{
    /// <summary>
    /// Fixed key that each new instance takes by default through Id's initializer.
    /// </summary>
    public static readonly Guid SingletonId = new("00000000-0000-0000-0000-00000000550a");
    public Guid Id { get; set; } = SingletonId;
    public bool Enabled { get; set; }
    public SsoProvider Provider { get; set; }
    public string DisplayName { get; set; } = "Single sign-on";
    public string Authority { get; set; } = "";
    public string ClientId { get; set; } = "";
    /// <summary>
    /// The client secret is held as protected bytes and defaults to an empty array, not null.
    /// </summary>
    public byte[] ClientSecretProtected { get; set; } = Array.Empty<byte>();
    public string Scopes { get; set; } = "openid profile email";
    public string CallbackPath { get; set; } = "/signin-oidc";
    public string SignedOutCallbackPath { get; set; } = "/signout-callback-oidc";
    public string? MetadataAddress { get; set; }
    public string? AcrValues { get; set; }
    public bool RequireMfa { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
