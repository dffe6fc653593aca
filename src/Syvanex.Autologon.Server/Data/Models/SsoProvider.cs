namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Kind of OIDC identity provider.</summary>
public enum SsoProvider
{
    Okta,
    EntraId,
    Google,
    Adfs,
    Generic,
}
