// Stand-in for the AWS SDK for .NET's Route 53 request/response model (Amazon.Route53.Model): the
// elements of the Route 53 REST API (2013-04-01) that the hosted-zone and record-set calls carry.
using Amazon.Runtime;

namespace Amazon.Route53.Model;

public sealed class HostedZone
{
    /// <summary>As Route 53 returns it: "/hostedzone/&lt;id&gt;".</summary>
    public string Id { get; set; } = "";
    /// <summary>Fully qualified, with the trailing dot.</summary>
    public string Name { get; set; } = "";
}

public sealed class ResourceRecord
{
    public string Value { get; set; } = "";
}

/// <summary>
/// Only name, type, TTL and records are modelled; the SDK's record set also has alias, routing and
/// health-check fields, which this stub neither sends nor reads.
/// </summary>
public sealed class ResourceRecordSet
{
    public string Name { get; set; } = "";
    public RRType Type { get; set; } = RRType.TXT;
    public long? TTL { get; set; }
    public List<ResourceRecord> ResourceRecords { get; set; } = new();
}

public sealed class Change
{
    /// <summary>
    /// An unset Action means UPSERT here and an unset Type means TXT; in the SDK both stay null
    /// until set.
    /// </summary>
    public ChangeAction Action { get; set; } = ChangeAction.UPSERT;
    public ResourceRecordSet ResourceRecordSet { get; set; } = new();
}

public sealed class ChangeBatch
{
    public List<Change> Changes { get; set; } = new();
}

public sealed class GetHostedZoneRequest
{
    public string Id { get; set; } = "";
}

public sealed class GetHostedZoneResponse
{
    public HostedZone HostedZone { get; set; } = new();
}

public sealed class ListHostedZonesRequest
{
}

public sealed class ListHostedZonesResponse
{
    public List<HostedZone> HostedZones { get; set; } = new();
}

public sealed class ListResourceRecordSetsRequest
{
    public string HostedZoneId { get; set; } = "";
    public string? StartRecordName { get; set; }
    public RRType? StartRecordType { get; set; }
    public string? MaxItems { get; set; }
}

public sealed class ListResourceRecordSetsResponse
{
    public List<ResourceRecordSet> ResourceRecordSets { get; set; } = new();
}

public sealed class ChangeResourceRecordSetsRequest
{
    public string HostedZoneId { get; set; } = "";
    public ChangeBatch ChangeBatch { get; set; } = new();
}

public sealed class ChangeResourceRecordSetsResponse
{
}

/// <summary>Route 53's NoSuchHostedZone error.</summary>
public sealed class NoSuchHostedZoneException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
    : AmazonServiceException(message, errorType, errorCode, requestId, statusCode);
