using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Dns;
using Azure.ResourceManager.Dns.Models;

namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// Azure DNS provider via the Azure.ResourceManager.Dns SDK. Authenticates as a service
/// principal with <see cref="ClientSecretCredential"/>. It adds TXT records to the zone and,
/// before issuance, checks the zone is reachable so sign-in or permission problems surface as
/// clear errors instead of a bare HTTP status.
/// </summary>
public sealed class AzureDnsProvider : IDnsChallengeProvider
{
    private readonly string tenantId, clientId, clientSecret, subscriptionId, resourceGroup, zoneName;
    private readonly ILogger log;

    public AzureDnsProvider(string tenantId, string clientId, string clientSecret, string subscriptionId,
        string resourceGroup, string zoneName, ILogger log)
    {
        this.tenantId = tenantId; this.clientId = clientId; this.clientSecret = clientSecret;
        this.subscriptionId = subscriptionId; this.resourceGroup = resourceGroup; this.zoneName = zoneName;
        this.log = log;
    }

    public string DisplayName => "Azure DNS";

    private DnsTxtRecordCollection Records()
    {
        // Each call builds a fresh credential and ArmClient. No token cache survives between
        // upserts.
        var arm = new ArmClient(new ClientSecretCredential(tenantId, clientId, clientSecret));
        var zoneId = DnsZoneResource.CreateResourceIdentifier(subscriptionId, resourceGroup, zoneName);
        return arm.GetDnsZoneResource(zoneId).GetDnsTxtRecords();
    }

    /// <summary>
    /// Pre-issuance verification. Confirms the service principal can authenticate and that the
    /// target zone exists and is readable.
    /// </summary>
    public async Task VerifyZoneAsync(string domain, CancellationToken ct)
    {
        // This runs before any network call, so a domain outside the zone fails fast without
        // contacting Azure.
        _ = Relative(domain); // confirms the zone-under-name invariant up front

        var zoneId = DnsZoneResource.CreateResourceIdentifier(subscriptionId, resourceGroup, zoneName);
        var arm = new ArmClient(new ClientSecretCredential(tenantId, clientId, clientSecret));

        // Service-principal login + zone reachability (read). GetAsync exercises the ARM
        // credential exchange as a side effect, surfacing AuthenticationFailedException for
        // an unusable tenant/client/secret.
        try { await arm.GetDnsZoneResource(zoneId).GetAsync(ct); }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // A 404 has to be caught before the general RequestFailedException handler, because
            // filters are tried in order.
            throw new InvalidOperationException(
                $"No Azure DNS zone named '{zoneName}' found in resource group '{resourceGroup}' (subscription {subscriptionId}). Check the zone name, resource group, and subscription.");
        }
        catch (RequestFailedException ex)
        {
            throw new InvalidOperationException(DescribeAzureFailure(ex, "read zone"), ex);
        }
        catch (Azure.Identity.AuthenticationFailedException ex)
        {
            throw new InvalidOperationException(
                $"Azure sign-in failed for tenant '{tenantId}' / client '{clientId}': {ex.Message} — check the tenant id, client (app) id, and client secret.", ex);
        }
    }

    private static string DescribeAzureFailure(RequestFailedException ex, string what)
    {
        // Only 401 and 403 get a hint. Other statuses report just the code and the SDK message.
        string? hint = ex.Status switch
        {
            401 => "the service principal's credentials look invalid.",
            403 => "the service principal authenticated fine but likely lacks the DNS Zone Contributor role (or equivalent) on this zone/resource group.",
            _ => null
        };
        return $"Azure DNS {what} failed (HTTP {ex.Status}): {ex.Message}" + (hint is null ? "" : " — " + hint);
    }

    /// <summary>Record name relative to the zone apex: "_acme-challenge.sub.example.com" under zone "example.com" → "_acme-challenge.sub".</summary>
    private string Relative(string recordFqdn)
    {
        // Trailing dots are dropped on both sides, so the rooted forms "example.com." and
        // "example.com" compare equal.
        var name = recordFqdn.TrimEnd('.');
        var zone = zoneName.TrimEnd('.');
        // A name equal to the zone maps to the apex record "@".
        if (string.Equals(name, zone, StringComparison.OrdinalIgnoreCase)) return "@";
        // The leading dot stops a suffix-only match. For example, "badexample.com" is not treated
        // as inside "example.com".
        if (!name.EndsWith("." + zone, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{recordFqdn} is not within the Azure DNS zone {zoneName}.");
        // This strips ".zone" from the end. For "_acme-challenge.sub.example.com" under
        // "example.com" (11 chars), 12 chars are removed, leaving "_acme-challenge.sub".
        return name[..^(zone.Length + 1)];
    }

    public async Task UpsertTxtAsync(string recordFqdn, string value, CancellationToken ct)
    {
        var records = Records();
        var rel = Relative(recordFqdn);

        DnsTxtRecordData data;
        try
        {
            // The existing set is read first so that values already present survive. Several
            // domains can share one challenge name, for example a name and its wildcard.
            var existing = await records.GetAsync(rel, ct);
            data = existing.Value.Data;
        }
        catch (RequestFailedException nf) when (nf.Status == 404)
        {
            // A missing record set starts empty with a 60-second TTL.
            data = new DnsTxtRecordData { TtlInSeconds = 60 };
        }

        // Compare only the Values ourselves; the model has no value equality.
        if (!data.DnsTxtRecords.Any(r => r.Values.Contains(value)))
        {
            data.DnsTxtRecords.Add(new DnsTxtRecordInfo { Values = { value } });
        }
        // Record sets read back without a TTL get 60 seconds.
        data.TtlInSeconds ??= 60;

        try
        {
            // WaitUntil.Completed makes the method return only after Azure has accepted the write.
            // The null ifMatch/ifNoneMatch means the last writer wins.
            await records.CreateOrUpdateAsync(WaitUntil.Completed, rel, data, default, null, ct);
        }
        catch (RequestFailedException ex)
        {
            throw new InvalidOperationException(DescribeAzureFailure(ex, "create/update TXT " + recordFqdn), ex);
        }
        log.LogInformation("Azure DNS: upserted TXT {Name}", recordFqdn);
    }

    public async Task DeleteTxtAsync(string recordFqdn, string value, CancellationToken ct)
    {
        var records = Records();
        var rel = Relative(recordFqdn);

        DnsTxtRecordResource existing;
        try { existing = (await records.GetAsync(rel, ct)).Value; }
        // Nothing to remove, so a repeated delete returns quietly.
        catch (RequestFailedException nf) when (nf.Status == 404) { return; }

        // Only this value goes; other values sharing the name (a name and its wildcard) stay.
        var data = existing.Data;
        foreach (var r in data.DnsTxtRecords.Where(r => r.Values.Contains(value)).ToList())
            data.DnsTxtRecords.Remove(r);

        try
        {
            if (data.DnsTxtRecords.Count == 0)
                await existing.DeleteAsync(WaitUntil.Completed, null, ct);
            else
                await records.CreateOrUpdateAsync(WaitUntil.Completed, rel, data, default, null, ct);
        }
        catch (RequestFailedException ex)
        {
            throw new InvalidOperationException(DescribeAzureFailure(ex, "delete TXT " + recordFqdn), ex);
        }
        log.LogInformation("Azure DNS: deleted TXT {Name}", recordFqdn);
    }
}
