namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>A DNS host that publishes the dns-01 challenge TXT records (Cloudflare, Route 53, Azure DNS).</summary>
public interface IDnsChallengeProvider
{
    string DisplayName { get; }

    /// <summary>Checks the credential works and the zone holding <paramref name="domain"/> is reachable.</summary>
    Task VerifyZoneAsync(string domain, CancellationToken ct);

    /// <summary>Adds the TXT value under the name; values already there stay.</summary>
    Task UpsertTxtAsync(string recordFqdn, string value, CancellationToken ct);

    /// <summary>Removes that TXT value; nothing to remove is not an error.</summary>
    Task DeleteTxtAsync(string recordFqdn, string value, CancellationToken ct);
}
