namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>DNS provider that publishes the dns-01 TXT records.</summary>
public enum AcmeDnsProvider
{
    Cloudflare,
    Route53,
    AzureDns,
}
