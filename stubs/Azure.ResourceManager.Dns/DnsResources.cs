// Stand-in for the Azure SDK's DNS resource clients (Azure.ResourceManager.Dns: DnsZoneResource,
// DnsTxtRecordCollection, DnsTxtRecordResource and the ArmClient.GetDnsZoneResource extension): ARM DNS
// REST calls (api-version 2018-05-01) sent through the ArmClient's Azure.Core pipeline.
using Azure.Core;
using Azure.Core.Pipeline;

namespace Azure.ResourceManager.Dns;

public static class DnsExtensions
{
    /// <summary>
    /// The id is not checked; the SDK's GetDnsZoneResource throws ArgumentException when the id is
    /// not of type Microsoft.Network/dnsZones.
    /// </summary>
    public static DnsZoneResource GetDnsZoneResource(this ArmClient client, ResourceIdentifier id) => new(client, id);
}

/// <summary>Microsoft.Network/dnsZones/{zoneName}.</summary>
public sealed class DnsZoneResource : ArmResource
{
    public static readonly ResourceType ResourceType = "Microsoft.Network/dnsZones";

    internal DnsZoneResource(ArmClient client, ResourceIdentifier id) : base(client, id) { }

    public static ResourceIdentifier CreateResourceIdentifier(string subscriptionId, string resourceGroupName, string zoneName)
        => new($"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Network/dnsZones/{zoneName}");

    /// <summary>GET the zone; a missing zone or a refused call throws <see cref="RequestFailedException"/>.</summary>
    public async Task<Response<DnsZoneResource>> GetAsync(CancellationToken cancellationToken = default)
    {
        var response = await DnsRest.SendAsync(Pipeline, Endpoint, Id, RequestMethod.Get, null, null, null, ApiVersion(), cancellationToken);
        // This same resource is handed back and the body is not parsed; the SDK's GetAsync returns
        // a new DnsZoneResource whose Data holds the zone read from the response.
        return Response.FromValue(this, response);
    }

    public DnsTxtRecordCollection GetDnsTxtRecords() => new(Client, Id);

    private string ApiVersion() => TryGetApiVersion(ResourceType, out var v) ? v : DnsRest.DefaultApiVersion;
}

/// <summary>The zone's TXT record sets: Microsoft.Network/dnsZones/{zoneName}/TXT/{relativeName}.</summary>
public sealed class DnsTxtRecordCollection : ArmCollection
{
    internal DnsTxtRecordCollection(ArmClient client, ResourceIdentifier zoneId) : base(client, zoneId) { }

    public async Task<Response<DnsTxtRecordResource>> GetAsync(string txtRecordName, CancellationToken cancellationToken = default)
    {
        var id = RecordId(txtRecordName);
        var response = await DnsRest.SendAsync(Pipeline, Endpoint, id, RequestMethod.Get, null, null, null, ApiVersion(), cancellationToken);
        // Data gets only the TTL and TXT values, with no ETag, name or FQDN, unlike the SDK's
        // DnsTxtRecordData. A later If-Match therefore cannot take the record's ETag from here.
        return Response.FromValue(new DnsTxtRecordResource(Client, id, DnsTxtRecordData.FromJson(response.Content)), response);
    }

    /// <summary>PUT the whole record set (Azure DNS answers synchronously, so the operation is complete on return).</summary>
    public async Task<ArmOperation<DnsTxtRecordResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string txtRecordName, DnsTxtRecordData data,
        ETag? ifMatch = null, string? ifNoneMatch = null, CancellationToken cancellationToken = default)
    {
        var id = RecordId(txtRecordName);
        var response = await DnsRest.SendAsync(Pipeline, Endpoint, id, RequestMethod.Put, data.ToJson(), ifMatch, ifNoneMatch, ApiVersion(), cancellationToken);
        return new DnsOperation<DnsTxtRecordResource>(new DnsTxtRecordResource(Client, id, DnsTxtRecordData.FromJson(response.Content)), response);
    }

    private ResourceIdentifier RecordId(string name) => new(Id + "/TXT/" + name);

    private string ApiVersion() => TryGetApiVersion(DnsTxtRecordResource.ResourceType, out var v) ? v : DnsRest.DefaultApiVersion;
}

/// <summary>One TXT record set.</summary>
public sealed class DnsTxtRecordResource : ArmResource
{
    public static readonly ResourceType ResourceType = "Microsoft.Network/dnsZones/TXT";

    internal DnsTxtRecordResource(ArmClient client, ResourceIdentifier id, DnsTxtRecordData data) : base(client, id) => Data = data;

    public DnsTxtRecordData Data { get; }

    /// <summary>DELETE the record set.</summary>
    public async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, ETag? ifMatch = null, CancellationToken cancellationToken = default)
    {
        var apiVersion = TryGetApiVersion(ResourceType, out var v) ? v : DnsRest.DefaultApiVersion;
        var response = await DnsRest.SendAsync(Pipeline, Endpoint, Id, RequestMethod.Delete, null, ifMatch, null, apiVersion, cancellationToken);
        return new DnsOperation(response);
    }
}

internal static class DnsRest
{
    internal const string DefaultApiVersion = "2018-05-01";

    /// <summary>Sends one ARM request for <paramref name="id"/>; any status but 200/201 (204 for DELETE) throws
    /// <see cref="RequestFailedException"/> with ARM's error code and message.</summary>
    internal static async Task<Response> SendAsync(HttpPipeline pipeline, Uri endpoint, ResourceIdentifier id, RequestMethod method,
        string? json, ETag? ifMatch, string? ifNoneMatch, string apiVersion, CancellationToken ct)
    {
        // Not disposed: the buffered response is handed back to the caller.
        var message = pipeline.CreateMessage();
        var request = message.Request;
        request.Method = method;
        var uri = new RequestUriBuilder();
        uri.Reset(endpoint);
        uri.AppendPath(id.ToString(), false);
        uri.AppendQuery("api-version", apiVersion, true);
        request.Uri = uri;
        request.Headers.Add("Accept", "application/json");
        if (ifMatch is { } etag) request.Headers.Add("If-Match", etag.ToString());
        if (ifNoneMatch is not null) request.Headers.Add("If-None-Match", ifNoneMatch);
        if (json is not null)
        {
            request.Headers.Add("Content-Type", "application/json");
            request.Content = RequestContent.Create(BinaryData.FromString(json));
        }
        await pipeline.SendAsync(message, ct);
        var response = message.Response;
        var ok = response.Status is 200 or 201 || (method == RequestMethod.Delete && response.Status == 204);
        return ok ? response : throw new RequestFailedException(response);
    }
}

/// <summary>An operation that was already complete when the call returned.</summary>
internal sealed class DnsOperation<T>(T value, Response response) : ArmOperation<T>
{
    public override string Id => "";
    public override T Value => value;
    public override bool HasValue => true;
    public override bool HasCompleted => true;
    public override Response GetRawResponse() => response;
    public override Response UpdateStatus(CancellationToken cancellationToken = default) => response;
    public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new(response);
    public override ValueTask<Response<T>> WaitForCompletionAsync(CancellationToken cancellationToken = default) => new(Response.FromValue(value, response));
    public override ValueTask<Response<T>> WaitForCompletionAsync(TimeSpan pollingInterval, CancellationToken cancellationToken) => new(Response.FromValue(value, response));
}

internal sealed class DnsOperation(Response response) : ArmOperation
{
    public override string Id => "";
    public override bool HasCompleted => true;
    public override Response GetRawResponse() => response;
    public override Response UpdateStatus(CancellationToken cancellationToken = default) => response;
    public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new(response);
    public override ValueTask<Response> WaitForCompletionResponseAsync(CancellationToken cancellationToken = default) => new(response);
    public override ValueTask<Response> WaitForCompletionResponseAsync(TimeSpan pollingInterval, CancellationToken cancellationToken = default) => new(response);
}
