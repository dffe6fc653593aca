/*
 * Creates and removes DNS-01 challenge TXT records through the Cloudflare v4 REST API. Each public
 * operation first resolves a zone id with ResolveZoneIdAsync, then FindRecordIdAsync looks up a
 * TXT record that matches both name and content. This makes create and delete repeatable: an
 * existing match skips the POST, and a missing one skips the DELETE. Every request is built by
 * Req, which attaches the bearer token and any JSON body. Responses pass through ReadAsync or
 * EnsureOkAsync, which turn non-success statuses into InvalidOperationException with a message
 * from DescribeError.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// Manages DNS-01 challenge TXT records through the Cloudflare API for a hostname's zone. Authenticates with a
/// scoped API token (Zone.DNS + Zone.Zone on the relevant zone); the zone is found by walking the hostname's
/// suffixes against the zones the token can see, then the record is created/found/removed.
/// </summary>
public sealed class CloudflareDnsProvider : IDnsChallengeProvider
{
    private const string Api = "https://api.cloudflare.com/client/v4";
    private readonly HttpClient http;
    private readonly string apiToken;
    /// <summary>
    /// When non-blank, zone discovery by listing is skipped and this id is only checked against the
    /// hostname.
    /// </summary>
    private readonly string? configuredZoneId;
    private readonly ILogger log;

    public CloudflareDnsProvider(HttpClient http, string apiToken, string? zoneId, ILogger log)
    {
        this.http = http;
        this.apiToken = apiToken;
        this.configuredZoneId = zoneId;
        this.log = log;
    }

    public string DisplayName => "Cloudflare";

    public async Task UpsertTxtAsync(string recordFqdn, string value, CancellationToken ct)
    {
        string zone = await ResolveZoneIdAsync(recordFqdn, ct);
        string? existing = await FindRecordIdAsync(zone, recordFqdn, value, ct);
        // A record with this exact name and value already exists, so repeated calls post nothing
        // and create no duplicates; a record with the same name but another value does not stop
        // the create.
        if (existing != null) return;

        var body = new { type = "TXT", name = recordFqdn, content = value, ttl = 60 };
        using HttpResponseMessage resp = await http.SendAsync(Req(HttpMethod.Post, $"{Api}/zones/{zone}/dns_records", body), ct);
        await EnsureOkAsync(resp, "create TXT", ct);
        log.LogInformation("Cloudflare: created TXT {Name}", recordFqdn);
    }

    public async Task DeleteTxtAsync(string recordFqdn, string value, CancellationToken ct)
    {
        string zone = await ResolveZoneIdAsync(recordFqdn, ct);
        string? existing = await FindRecordIdAsync(zone, recordFqdn, value, ct);
        // Having nothing to delete counts as success, so a second cleanup of the same challenge
        // does not throw.
        if (existing == null) return;

        using HttpResponseMessage resp = await http.SendAsync(Req(HttpMethod.Delete, $"{Api}/zones/{zone}/dns_records/{existing}"), ct);
        await EnsureOkAsync(resp, "delete TXT", ct);
        log.LogInformation("Cloudflare: deleted TXT {Name}", recordFqdn);
    }

    /// <summary>
    /// Runs only the zone resolution and discards the id; its exceptions are the verification
    /// failure.
    /// </summary>
    public async Task VerifyZoneAsync(string domain, CancellationToken ct) => await ResolveZoneIdAsync(domain, ct);

    /// <summary>Resolve the hostname's zone id: verify a configured Zone ID covers it (its apex is a suffix of the
    /// name), otherwise list the token's zones and pick the longest-suffix match.</summary>
    private async Task<string> ResolveZoneIdAsync(string recordFqdn, CancellationToken ct)
    {
        // The trailing dot is removed because Cloudflare zone names are compared without one, so
        // "x.example.com." matches zone "example.com".
        string host = recordFqdn.TrimEnd('.');

        if (!string.IsNullOrWhiteSpace(configuredZoneId))
        {
            using HttpResponseMessage one = await http.SendAsync(Req(HttpMethod.Get, $"{Api}/zones/{configuredZoneId}"), ct);
            if (!one.IsSuccessStatusCode)
                throw new InvalidOperationException($"Configured Cloudflare Zone ID '{configuredZoneId}' could not be read (HTTP {(int)one.StatusCode}) — check the Zone ID and the token's access to it.");
            using JsonDocument doc = JsonDocument.Parse(await one.Content.ReadAsStringAsync(ct));
            string name = doc.RootElement.GetProperty("result").GetProperty("name").GetString() ?? "";
            // The host must equal the zone name or end with "." plus it, so zone "example.com"
            // covers "a.example.com" but not "badexample.com".
            if (host != name && !host.EndsWith("." + name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Configured Cloudflare Zone ID '{configuredZoneId}' is for '{name}', which does not cover {recordFqdn}. Check the Zone ID or the Domain field.");
            return configuredZoneId;
        }

        using HttpResponseMessage resp = await http.SendAsync(Req(HttpMethod.Get, $"{Api}/zones?per_page=50&status=active"), ct);
        JsonElement json = await ReadAsync(resp, "list zones", ct);
        string? best = null; int bestLen = -1;
        foreach (JsonElement z in json.GetProperty("result").EnumerateArray())
        {
            string name = z.GetProperty("name").GetString() ?? "";
            if (host != name && !host.EndsWith("." + name, StringComparison.OrdinalIgnoreCase)) continue;
            // The longest matching zone wins, for example host "a.b.example.com" with zones
            // "example.com" (11) and "b.example.com" (13) picks the latter; on equal lengths the
            // first one seen is kept because the test is strictly greater.
            if (name.Length > bestLen) { best = z.GetProperty("id").GetString(); bestLen = name.Length; }
        }
        // An empty or non-matching zone list leaves best null and ends here.
        return best ?? throw new InvalidOperationException("No Cloudflare zone found for " + recordFqdn + ". Set the Zone ID or check the token's zone access.");
    }

    /// <summary>Look up the id of a TXT record with this name AND content.</summary>
    private async Task<string?> FindRecordIdAsync(string zone, string name, string content, CancellationToken ct)
    {
        // The name is escaped so dots, underscores and other characters pass safely inside the
        // query string.
        string url = $"{Api}/zones/{zone}/dns_records?type=TXT&name={Uri.EscapeDataString(name)}";
        using HttpResponseMessage resp = await http.SendAsync(Req(HttpMethod.Get, url), ct);
        JsonElement json = await ReadAsync(resp, "find TXT", ct);
        foreach (JsonElement r in json.GetProperty("result").EnumerateArray())
        {
            // The content comparison is ordinal and case-sensitive, and the id of the first
            // matching record is returned.
            if (string.Equals(r.GetProperty("content").GetString(), content, StringComparison.Ordinal))
                return r.GetProperty("id").GetString();
        }
        return null;
    }

    private HttpRequestMessage Req(HttpMethod method, string url, object? body = null)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
        // Only the POST passes a body; GET and DELETE requests carry no content.
        if (body != null) req.Content = JsonContent.Create(body);
        return req;
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        string raw = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(DescribeError(resp, raw, what));
        using JsonDocument doc = JsonDocument.Parse(raw);
        // The element is cloned because the JsonDocument is disposed when this method returns, and
        // an element that is not cloned would point into freed memory.
        return doc.RootElement.Clone();
    }

    private static async Task EnsureOkAsync(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        // The body is read only on failure, because it is needed only for the error text.
        string raw = await resp.Content.ReadAsStringAsync(ct);
        throw new InvalidOperationException(DescribeError(resp, raw, what));
    }

    /// <summary>Build an actionable message from a failed Cloudflare response: the HTTP status, the API's own error
    /// text (from its JSON envelope when present, else the raw body), plus a hint for the common 401/403 causes.</summary>
    private static string DescribeError(HttpResponseMessage resp, string raw, string what)
    {
        string? detail = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("errors", out JsonElement errs) && errs.ValueKind == JsonValueKind.Array)
            {
                // Entries that lack a message, or have a blank one, are dropped before joining
                // with "; ".
                var msgs = errs.EnumerateArray().Select(e => e.TryGetProperty("message", out var m) ? m.GetString() : null)
                               .Where(m => !string.IsNullOrWhiteSpace(m));
                detail = string.Join("; ", msgs);
            }
        }
        catch (JsonException) { /* not JSON — fall back to the raw body below */ }

        // This fallback covers a body that is not JSON, has no errors array, or whose messages are
        // all blank, and "(empty response)" stands in for a blank body.
        if (string.IsNullOrWhiteSpace(detail))
            detail = string.IsNullOrWhiteSpace(raw) ? "(empty response)" : raw;

        // Hints are added only for 401 and 403; every other status gets just the status and
        // detail.
        string hint = resp.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => " — the API token looks invalid or revoked.",
            System.Net.HttpStatusCode.Forbidden => " — the token is valid but likely lacks Zone:DNS:Edit (or Zone:Read) permission for this zone.",
            _ => ""
        };
        return $"Cloudflare {what} failed (HTTP {(int)resp.StatusCode}): {detail}{hint}";
    }
}
