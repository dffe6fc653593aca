using Amazon;
using Amazon.Route53;
using Amazon.Route53.Model;
using Amazon.Runtime;

namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// Manages DNS-01 challenge TXT records through the AWS SDK for Route 53. Authenticates with a (preferably IAM) access
/// key pair; region is needed for the SigV4 signing (Route 53 is effectively global but the endpoint is regional). The
/// hosted zone is found by walking the hostname's suffixes against <c>ListHostedZonesAsync</c>, then the TXT RRset is
/// upserted / pruned. The client is long-lived and disposed by the caller (it owns an HttpClient).
/// </summary>
public sealed class Route53DnsProvider : IDnsChallengeProvider, IDisposable
{
    private readonly AmazonRoute53Client _client;
    private readonly string? _hostedZoneId;
    private readonly ILogger _log;

    public Route53DnsProvider(string accessKeyId, string secretKey, string? region, string? hostedZoneId, ILogger log)
    {
        // When no region is set, us-east-1 is used for request signing.
        var endpoint = RegionEndpoint.GetBySystemName(string.IsNullOrWhiteSpace(region) ? "us-east-1" : region);
        _client = new AmazonRoute53Client(accessKeyId, secretKey, endpoint);
        _hostedZoneId = hostedZoneId;
        _log = log;
    }

    public string DisplayName => "AWS Route 53";

    public async Task UpsertTxtAsync(string recordFqdn, string value, CancellationToken ct)
    {
        string zoneId = await ResolveZoneIdAsync(recordFqdn, ct);
        List<string> values = await CurrentValuesAsync(zoneId, recordFqdn, ct);
        // When the current set already holds this quoted value, it is added a second time.
        values.Add(Quote(value)); // UPSERT replaces the whole RRset, so include any sibling challenge records
        await ChangeAsync(zoneId, recordFqdn, values, ChangeAction.UPSERT, ct);
        _log.LogInformation("Route53: upserted TXT {Name}", recordFqdn);
    }

    public async Task DeleteTxtAsync(string recordFqdn, string value, CancellationToken ct)
    {
        string zoneId = await ResolveZoneIdAsync(recordFqdn, ct);
        List<string> values = await CurrentValuesAsync(zoneId, recordFqdn, ct);
        // Only the first copy of the value is removed. When the value is not present, the set is
        // written back unchanged.
        values.Remove(Quote(value));
        // For example, a set of {"a"} minus "a" leaves none, so a DELETE of {"a"} is sent; a set
        // of {"a","b"} minus "a" is rewritten as {"b"}.
        if (values.Count == 0)
        {
            // The RRset held only our value — delete the record (a DELETE must use the set's exact values & TTL,
            // and a record with none left can't be expressed, so reuse ours).
            await ChangeAsync(zoneId, recordFqdn, new List<string> { Quote(value) }, ChangeAction.DELETE, ct);
        }
        else
        {
            // Other records in the set are kept by rewriting it without this value, instead of
            // deleting the whole set.
            await ChangeAsync(zoneId, recordFqdn, values, ChangeAction.UPSERT, ct);
        }
        _log.LogInformation("Route53: removed TXT {Name}", recordFqdn);
    }

    public async Task VerifyZoneAsync(string domain, CancellationToken ct) => await ResolveZoneIdAsync(domain, ct);

    /// <summary>Resolve the hosted zone id: verify a configured id covers the name, otherwise list the zones and pick the
    /// longest-suffix match by comparing each zone's name (Route 53 zone names end in a dot, so the host gets one too).</summary>
    private async Task<string> ResolveZoneIdAsync(string recordFqdn, CancellationToken ct)
    {
        // Route 53 zone names end in a dot, so "_acme.example.com" becomes "_acme.example.com." to
        // compare consistently.
        string host = recordFqdn.TrimEnd('.') + ".";

        if (!string.IsNullOrWhiteSpace(_hostedZoneId))
        {
            GetHostedZoneResponse resp;
            try { resp = await _client.GetHostedZoneAsync(new GetHostedZoneRequest { Id = _hostedZoneId }, ct); }
            catch (NoSuchHostedZoneException) { throw new InvalidOperationException($"Configured Route 53 hosted-zone id '{_hostedZoneId}' does not exist — check the hosted-zone id."); }
            catch (AmazonServiceException ex) { throw new InvalidOperationException(DescribeAwsFailure(ex, "read hosted zone " + _hostedZoneId), ex); }
            string name = resp.HostedZone.Name;
            // Plain EndsWith with no leading-dot check means "badexample.com." would count as
            // covered by zone "example.com.".
            if (!host.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Configured Route 53 hosted-zone id '{_hostedZoneId}' is for '{name}', which does not cover {recordFqdn}. Check the hosted-zone id or the Domain field.");
            return _hostedZoneId;
        }

        ListHostedZonesResponse zonesResponse;
        // Only the first page of ListHostedZones is read, so zones not on it are matched only
        // through a configured id.
        try { zonesResponse = await _client.ListHostedZonesAsync(new ListHostedZonesRequest(), ct); }
        catch (AmazonServiceException ex) { throw new InvalidOperationException(DescribeAwsFailure(ex, "list hosted zones"), ex); }
        string? best = null; int bestLen = -1;
        foreach (HostedZone z in zonesResponse.HostedZones)
        {
            string name = z.Name;
            if (!host.EndsWith(name, StringComparison.OrdinalIgnoreCase)) continue;
            // The longest matching zone name wins, so the most specific hosted zone is used.
            if (name.Length > bestLen) { best = z.Id; bestLen = name.Length; }
        }
        return best ?? throw new InvalidOperationException("No Route 53 hosted zone found for " + recordFqdn + ". Set the hosted-zone id.");
    }

    /// <summary>The values (quoted, as Route 53 returns them) of the TXT RRset for <paramref name="name"/>, or empty.</summary>
    private async Task<List<string>> CurrentValuesAsync(string zoneId, string name, CancellationToken ct)
    {
        // ListResourceRecordSets enumerates sorted by name then type, starting at the given name/type (inclusive) — so
        // the first result is the TXT set for this name, if any. Names are matched case-insensitively with any
        // trailing dot removed on both sides.
        ListResourceRecordSetsResponse resp;
        try
        {
            resp = await _client.ListResourceRecordSetsAsync(new ListResourceRecordSetsRequest
            {
                HostedZoneId = zoneId, StartRecordName = name, StartRecordType = RRType.TXT, MaxItems = "1"
            }, ct);
        }
        catch (AmazonServiceException ex) { throw new InvalidOperationException(DescribeAwsFailure(ex, $"list TXT record set {name} in zone {zoneId}"), ex); }
        // The first result may be a later name or type when no TXT set exists for this name, so it
        // is checked before use.
        ResourceRecordSet? set = resp.ResourceRecordSets.FirstOrDefault(r =>
            r.Type == RRType.TXT && string.Equals(r.Name.TrimEnd('.'), name.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
        return set == null ? new List<string>() : set.ResourceRecords.Select(rr => rr.Value).ToList();
    }

    /// <summary>Submit one UPSERT/DELETE change carrying the full desired value set.</summary>
    private async Task ChangeAsync(string zoneId, string name, List<string> quotedValues, ChangeAction action, CancellationToken ct)
    {
        try
        {
            await _client.ChangeResourceRecordSetsAsync(new ChangeResourceRecordSetsRequest
            {
                HostedZoneId = zoneId,
                ChangeBatch = new ChangeBatch
                {
                    Changes = new List<Change>
                    {
                        new Change
                        {
                            Action = action,
                            ResourceRecordSet = new ResourceRecordSet
                            {
                                Name = name,
                                Type = RRType.TXT,
                                TTL = 60,
                                ResourceRecords = quotedValues.Select(v => new ResourceRecord { Value = v }).ToList()
                            }
                        }
                    }
                }
            }, ct);
        }
        catch (AmazonServiceException ex)
        {
            throw new InvalidOperationException(DescribeAwsFailure(ex, $"{action} TXT {name} in zone {zoneId}"), ex);
        }
    }

    /// <summary>Turn an AWS SDK failure into an actionable message, with a hint for the common cause of each error code.</summary>
    private static string DescribeAwsFailure(AmazonServiceException ex, string what)
    {
        string? hint = ex.ErrorCode switch
        {
            "AccessDenied" => "the IAM identity is valid but lacks route53:ChangeResourceRecordSets permission for this hosted zone.",
            "InvalidClientTokenId" => "the AWS access key id does not exist (or was deleted/rotated).",
            "SignatureDoesNotMatch" => "the AWS secret access key is wrong for this access key id.",
            "InvalidChangeBatch" => "the change was rejected for this hosted zone — often means the zone id doesn't actually own this record name (a parent/unrelated zone).",
            _ => null
        };
        return $"Route 53 {what} failed ({ex.ErrorCode}): {ex.Message}{(hint == null ? "" : " — " + hint)}";
    }

    /// <summary>Quote a TXT value for a Route 53 record value: the entire value must be in double quotes.</summary>
    private static string Quote(string value) => value.StartsWith('"') ? value : "\"" + value + "\"";

    /// <summary>
    /// Disposing the client releases its HTTP resources, so the provider must not be used
    /// afterwards.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
