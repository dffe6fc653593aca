/*
 * Drives CloudflareDnsProvider against an in-process handler that imitates Cloudflare's v4 zone
 * and DNS-record endpoints. The tests check which zone a TXT name lands in, that repeated upserts
 * and deletes send no redundant requests, and how zone verification words its failures. The
 * handler refuses requests to any other host or with any token but "good-token". Otherwise it
 * routes by the path segments after /client/v4/zones and keeps created records in a list the test
 * reads afterwards. Every answer uses the success/errors/messages/result envelope.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Server.Services.Acme;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>CloudflareDnsProvider's record handling over the "acme-dns" HttpClient, against a handler that
/// answers as Cloudflare's v4 API documents (zones, dns_records list/create/delete, the success/errors/result envelope).</summary>
public class AcmeCloudflareTests
{
    [Fact]
    public async Task UpsertAndDelete_UseTheLongestMatchingZone_KeepSiblingValues_AndRepeatSafely()
    {
        // One handler instance is kept so that its Records and Requests can be inspected after the
        // calls.
        var api = new CloudflareApi();
        // The zone id is null, so the provider has to pick the zone itself from the zone list.
        var cf = new CloudflareDnsProvider(new HttpClient(api), "good-token", null, NullLogger.Instance);
        const string name = "_acme-challenge.www.sub.acme.test";

        await cf.UpsertTxtAsync(name, "value-1", default);
        await cf.UpsertTxtAsync(name, "value-1", default);   // already there: no second record
        await cf.UpsertTxtAsync(name, "value-2", default);
        await cf.DeleteTxtAsync(name, "value-1", default);
        await cf.DeleteTxtAsync(name, "value-1", default);   // already gone: nothing sent

        // The name lies under both acme.test and sub.acme.test, and the record went to zone-sub,
        // the longer match. Only value-2 remains, with the TTL of 60 the provider sent.
        Assert.Equal([("zone-sub", name, "value-2", 60)], api.Records.Select(r => (r.Zone, r.Name, r.Content, r.Ttl)));
        // Two creates, one for value-1 and one for value-2, so the repeated upsert of value-1
        // found the existing record.
        Assert.Equal(2, api.Requests.Count(r => r.StartsWith("POST ")));
        // A single DELETE, from the first delete of value-1; the sibling value-2 under the same
        // name was left alone.
        Assert.Single(api.Requests, r => r.StartsWith("DELETE /client/v4/zones/zone-sub/dns_records/"));
    }

    /// <summary>
    /// The rows cover: a wrong token, answered with the handler's 403 envelope; a name in no known
    /// zone; a configured zone (sub.acme.test) that does not cover a name under acme.test; and an
    /// unknown configured zone id, answered with 404.
    /// </summary>
    [Theory]
    [InlineData("bad-token", null, "www.acme.test",
        "Cloudflare list zones failed (HTTP 403): Authentication error — the token is valid but likely lacks Zone:DNS:Edit (or Zone:Read) permission for this zone.")]
    [InlineData("good-token", null, "www.other.test", "No Cloudflare zone found for www.other.test.")]
    [InlineData("good-token", "zone-sub", "www.acme.test", "Configured Cloudflare Zone ID 'zone-sub' is for 'sub.acme.test', which does not cover www.acme.test.")]
    [InlineData("good-token", "zone-none", "www.acme.test", "Configured Cloudflare Zone ID 'zone-none' could not be read (HTTP 404)")]
    public async Task VerifyZone_ReportsTheApisRefusalOrAZoneThatDoesNotCoverTheName(string token, string? zoneId, string domain, string error)
    {
        var cf = new CloudflareDnsProvider(new HttpClient(new CloudflareApi()), token, zoneId, NullLogger.Instance);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => cf.VerifyZoneAsync(domain, default));
        // StartsWith, so the provider may add further text after the expected part.
        Assert.StartsWith(error, ex.Message);
    }

    /// <summary>Zones acme.test and sub.acme.test; TXT records kept in memory.</summary>
    private sealed class CloudflareApi : HttpMessageHandler
    {
        /// <summary>
        /// Static but only read, so all handler instances share the same two zones.
        /// </summary>
        private static readonly Dictionary<string, string> Zones = new() { ["zone-apex"] = "acme.test", ["zone-sub"] = "sub.acme.test" };
        public List<(string Id, string Zone, string Name, string Content, int Ttl)> Records { get; } = [];
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            Requests.Add($"{request.Method} {path}");
            // Host and token are checked before any routing, so a bad token is refused on every
            // endpoint with error code 10000.
            if (request.RequestUri.Host != "api.cloudflare.com" || request.Headers.Authorization?.ToString() != "Bearer good-token")
                return Answer(HttpStatusCode.Forbidden, null, new JsonArray(new JsonObject { ["code"] = 10000, ["message"] = "Authentication error" }));
            var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri.Query);
            // Segments after the zones prefix select the endpoint: none lists zones, [id] reads
            // one zone, [id, dns_records] lists or creates records, and [id, dns_records,
            // recordId] deletes one.
            var parts = path["/client/v4/zones".Length..].Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

            // Query parameters are ignored here; all zones are returned.
            if (parts.Length == 0)   // GET /zones?per_page=50&status=active
                return Answer(HttpStatusCode.OK, new JsonArray(Zones.Select(z => (JsonNode)new JsonObject { ["id"] = z.Key, ["name"] = z.Value }).ToArray()));
            // An unknown zone id gets 404 with error code 7003, whatever the rest of the path.
            if (!Zones.TryGetValue(parts[0], out var zoneName))
                return Answer(HttpStatusCode.NotFound, null, new JsonArray(new JsonObject { ["code"] = 7003, ["message"] = "Could not route to /zones/" + parts[0] }));
            if (parts.Length == 1)   // GET /zones/{id}
                return Answer(HttpStatusCode.OK, new JsonObject { ["id"] = parts[0], ["name"] = zoneName });
            // Records match only on their zone, an exact name, and type=TXT in the query; any
            // other query returns an empty list.
            if (request.Method == HttpMethod.Get)   // GET /zones/{id}/dns_records?type=TXT&name=...
                return Answer(HttpStatusCode.OK, new JsonArray(Records.Where(r => r.Zone == parts[0] && r.Name == query["name"] && query["type"] == "TXT")
                    .Select(r => (JsonNode)new JsonObject { ["id"] = r.Id, ["type"] = "TXT", ["name"] = r.Name, ["content"] = r.Content, ["ttl"] = r.Ttl }).ToArray()));
            // Stores name, content and ttl from the JSON body under a new random id; the reply
            // carries only the id and type.
            if (request.Method == HttpMethod.Post)   // POST /zones/{id}/dns_records
            {
                var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!;
                var id = Guid.NewGuid().ToString("N");
                Records.Add((id, parts[0], (string)body["name"]!, (string)body["content"]!, (int)body["ttl"]!));
                return Answer(HttpStatusCode.OK, new JsonObject { ["id"] = id, ["type"] = (string)body["type"]! });
            }
            // Any other method is treated as a delete by the third segment; an unknown record id
            // still gets a success answer.
            Records.RemoveAll(r => r.Id == parts[2]);   // DELETE /zones/{id}/dns_records/{record id}
            return Answer(HttpStatusCode.OK, new JsonObject { ["id"] = parts[2] });
        }

        /// <summary>
        /// success is true exactly when no errors are passed in, and errors is then an empty array.
        /// </summary>
        private static HttpResponseMessage Answer(HttpStatusCode status, JsonNode? result, JsonArray? errors = null) => new(status)
        {
            Content = new StringContent(new JsonObject
            {
                ["success"] = errors is null, ["errors"] = errors ?? [], ["messages"] = new JsonArray(), ["result"] = result,
            }.ToJsonString()),
        };
    }
}
