// Stand-in for the AWS SDK for .NET's Route 53 client (Amazon.Route53.AmazonRoute53Client): the
// Route 53 REST API (2013-04-01, XML bodies) signed with AWS Signature Version 4. Reads AWS_ENDPOINT_URL
// (another endpoint, e.g. a local Route 53 emulator, instead of the AWS one).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Amazon.Route53.Model;
using Amazon.Runtime;

namespace Amazon.Route53;

public sealed class AmazonRoute53Client : IDisposable
{
    private static readonly XNamespace Ns = "https://route53.amazonaws.com/doc/2013-04-01/";
    private const string ApiVersion = "2013-04-01";
    private const string Service = "route53";

    private readonly string accessKeyId;
    private readonly string secretKey;
    private readonly string signingRegion;
    private readonly Uri endpoint;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public AmazonRoute53Client(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
    {
        accessKeyId = awsAccessKeyId;
        secretKey = awsSecretAccessKey;
        // Route 53 is a global service: one endpoint and one signing region per partition.
        (string host, signingRegion) = region.SystemName switch
        {
            var r when r.StartsWith("cn-", StringComparison.Ordinal) => ("route53.amazonaws.com.cn", "cn-northwest-1"),
            var r when r.StartsWith("us-gov-", StringComparison.Ordinal) => ("route53.us-gov.amazonaws.com", "us-gov-west-1"),
            _ => ("route53.amazonaws.com", "us-east-1"),
        };
        var overrideUrl = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
        endpoint = string.IsNullOrWhiteSpace(overrideUrl) ? new Uri("https://" + host + "/") : new Uri(overrideUrl.TrimEnd('/') + "/");
    }

    public async Task<GetHostedZoneResponse> GetHostedZoneAsync(GetHostedZoneRequest request, CancellationToken cancellationToken = default)
    {
        var doc = await SendAsync(HttpMethod.Get, $"hostedzone/{ZoneId(request.Id)}", null, null, cancellationToken);
        return new GetHostedZoneResponse { HostedZone = ReadZone(doc.Root!.Element(Ns + "HostedZone")!) };
    }

    /// <summary>
    /// The request is ignored and no marker is sent, so only the first page Route 53 returns comes
    /// back, and the response has no IsTruncated or NextMarker; the SDK's ListHostedZonesResponse
    /// carries both for paging.
    /// </summary>
    public async Task<ListHostedZonesResponse> ListHostedZonesAsync(ListHostedZonesRequest request, CancellationToken cancellationToken = default)
    {
        var doc = await SendAsync(HttpMethod.Get, "hostedzone", null, null, cancellationToken);
        return new ListHostedZonesResponse
        {
            HostedZones = doc.Root!.Element(Ns + "HostedZones")?.Elements(Ns + "HostedZone").Select(ReadZone).ToList() ?? new(),
        };
    }

    public async Task<ListResourceRecordSetsResponse> ListResourceRecordSetsAsync(ListResourceRecordSetsRequest request, CancellationToken cancellationToken = default)
    {
        var query = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (request.StartRecordName is not null) query["name"] = request.StartRecordName;
        if (request.StartRecordType is not null) query["type"] = request.StartRecordType.Value;
        if (request.MaxItems is not null) query["maxitems"] = request.MaxItems;
        var doc = await SendAsync(HttpMethod.Get, $"hostedzone/{ZoneId(request.HostedZoneId)}/rrset", query, null, cancellationToken);
        // Only name, type, TTL and records are read; IsTruncated, NextRecordName and
        // NextRecordType are dropped, so a caller cannot page past the first batch as it can with
        // the SDK's response.
        return new ListResourceRecordSetsResponse
        {
            ResourceRecordSets = doc.Root!.Element(Ns + "ResourceRecordSets")?.Elements(Ns + "ResourceRecordSet").Select(s => new ResourceRecordSet
            {
                Name = (string?)s.Element(Ns + "Name") ?? "",
                Type = new RRType((string?)s.Element(Ns + "Type") ?? ""),
                TTL = (long?)s.Element(Ns + "TTL"),
                ResourceRecords = s.Element(Ns + "ResourceRecords")?.Elements(Ns + "ResourceRecord")
                    .Select(r => new ResourceRecord { Value = (string?)r.Element(Ns + "Value") ?? "" }).ToList() ?? new(),
            }).ToList() ?? new(),
        };
    }

    public async Task<ChangeResourceRecordSetsResponse> ChangeResourceRecordSetsAsync(ChangeResourceRecordSetsRequest request, CancellationToken cancellationToken = default)
    {
        var body = new XDocument(new XElement(Ns + "ChangeResourceRecordSetsRequest",
            new XElement(Ns + "ChangeBatch",
                new XElement(Ns + "Changes", request.ChangeBatch.Changes.Select(c => new XElement(Ns + "Change",
                    new XElement(Ns + "Action", c.Action.Value),
                    new XElement(Ns + "ResourceRecordSet",
                        new XElement(Ns + "Name", c.ResourceRecordSet.Name),
                        new XElement(Ns + "Type", c.ResourceRecordSet.Type.Value),
                        c.ResourceRecordSet.TTL is { } ttl ? new XElement(Ns + "TTL", ttl) : null,
                        new XElement(Ns + "ResourceRecords", c.ResourceRecordSet.ResourceRecords.Select(r =>
                            new XElement(Ns + "ResourceRecord", new XElement(Ns + "Value", r.Value)))))))))));
        await SendAsync(HttpMethod.Post, $"hostedzone/{ZoneId(request.HostedZoneId)}/rrset/", null, body, cancellationToken);
        // An empty response is returned, unlike the SDK, whose ChangeResourceRecordSetsResponse
        // holds the ChangeInfo (change id and PENDING or INSYNC status) parsed from the body.
        return new ChangeResourceRecordSetsResponse();
    }

    public void Dispose() => http.Dispose();

    /// <summary>Zone ids are accepted bare or as Route 53 returns them ("/hostedzone/&lt;id&gt;").</summary>
    private static string ZoneId(string id) => Uri.EscapeDataString(id.Replace("/hostedzone/", "", StringComparison.Ordinal).Trim('/'));

    private static HostedZone ReadZone(XElement z) => new()
    {
        Id = (string?)z.Element(Ns + "Id") ?? "",
        Name = (string?)z.Element(Ns + "Name") ?? "",
    };

    private async Task<XDocument> SendAsync(HttpMethod method, string path, SortedDictionary<string, string>? query, XDocument? body, CancellationToken ct)
    {
        var queryString = query is null ? "" : string.Join("&", query.Select(kv => Encode(kv.Key) + "=" + Encode(kv.Value)));
        var uri = new Uri(endpoint, ApiVersion + "/" + path + (queryString.Length == 0 ? "" : "?" + queryString));
        var payload = body is null ? [] : Encoding.UTF8.GetBytes(body.Declaration + body.ToString(SaveOptions.DisableFormatting));

        using var req = new HttpRequestMessage(method, uri);
        if (body is not null)
        {
            req.Content = new ByteArrayContent(payload);
            req.Content.Headers.ContentType = new("text/xml");
        }
        Sign(req, uri, queryString, payload, DateTime.UtcNow);

        HttpResponseMessage resp;
        // The request is sent once, with no retry; the SDK retries throttling and 5xx responses by
        // default before throwing.
        try { resp = await http.SendAsync(req, ct); }
        catch (HttpRequestException ex) { throw new AmazonServiceException($"Could not reach {endpoint.Host}: {ex.Message}", ex); }
        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode) return XDocument.Parse(text);
            throw Failure(resp.StatusCode, text);
        }
    }

    /// <summary>AWS Signature Version 4: canonical request, string to sign, derived key, Authorization header.</summary>
    private void Sign(HttpRequestMessage req, Uri uri, string canonicalQuery, byte[] payload, DateTime now)
    {
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var date = amzDate[..8];
        var payloadHash = Hex(SHA256.HashData(payload));
        var host = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
        req.Headers.Host = host;
        req.Headers.Add("x-amz-date", amzDate);
        req.Headers.Add("x-amz-content-sha256", payloadHash);

        const string signedHeaders = "host;x-amz-content-sha256;x-amz-date";
        var canonicalRequest = string.Join("\n",
            req.Method.Method,
            uri.AbsolutePath,
            canonicalQuery,
            $"host:{host}\nx-amz-content-sha256:{payloadHash}\nx-amz-date:{amzDate}\n",
            signedHeaders,
            payloadHash);
        var scope = $"{date}/{signingRegion}/{Service}/aws4_request";
        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";

        var key = Encoding.UTF8.GetBytes("AWS4" + secretKey);
        foreach (var part in new[] { date, signingRegion, Service, "aws4_request" }) key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        var signature = Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(stringToSign)));
        req.Headers.TryAddWithoutValidation("Authorization", $"AWS4-HMAC-SHA256 Credential={accessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
    }

    /// <summary>Route 53's ErrorResponse (or NoSuchHostedZone's bare Error) as an AmazonServiceException.</summary>
    private static AmazonServiceException Failure(HttpStatusCode status, string text)
    {
        string code = status.ToString(), message = text, requestId = "";
        var type = (int)status >= 500 ? ErrorType.Receiver : ErrorType.Sender;
        try
        {
            var root = XDocument.Parse(text).Root!;
            var error = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Error") ?? root;
            code = error.Elements().FirstOrDefault(e => e.Name.LocalName == "Code")?.Value ?? code;
            message = error.Elements().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value ?? message;
            requestId = root.Elements().FirstOrDefault(e => e.Name.LocalName == "RequestId")?.Value ?? "";
        }
        catch (System.Xml.XmlException) { }
        // Only NoSuchHostedZone gets its own type here. For other modelled codes, such as
        // InvalidChangeBatch, the SDK throws the matching AmazonServiceException subclass, while
        // this stub throws the base class.
        return code == "NoSuchHostedZone"
            ? new NoSuchHostedZoneException(message, type, code, requestId, status)
            : new AmazonServiceException(message, type, code, requestId, status);
    }

    /// <summary>RFC 3986 unreserved characters stay, everything else is %XX (SigV4's UriEncode).</summary>
    private static string Encode(string s) => Uri.EscapeDataString(s);

    private static string Hex(byte[] data) => Convert.ToHexStringLower(data);
}
