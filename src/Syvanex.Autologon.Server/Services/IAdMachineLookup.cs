namespace Syvanex.Autologon.Server.Services;

/// <summary>Resolves an enrolling machine's SID against the configured AD domains.</summary>
public interface IAdMachineLookup
{
    Task<AdMachineLookupResult> FindBySidAsync(string sid, CancellationToken ct);
}

/// <summary>How a SID lookup ended.</summary>
public enum AdMachineLookupStatus
{
    Found,
    NotFound,
    Disabled,
    NotConfigured,
    ConnectorUnavailable,
}

/// <summary>One machine, as the directory describes it right now.</summary>
public sealed record AdMachineRecord(
    /// <summary>The SID in string form — the same <c>S-1-5-21-…-RID</c> form agents send.</summary>
    string Sid,
    string? DnsHostName,
    string SamAccountName,
    /// <summary>The DNS name of the domain the machine lives in, from its distinguished name.</summary>
    string DomainName,
    string DistinguishedName);

/// <summary>The outcome of resolving a machine SID against the configured domains.</summary>
public sealed record AdMachineLookupResult(
    AdMachineLookupStatus Status,
    AdMachineRecord? Machine = null,
    string? Detail = null)
{
    /// <summary>
    /// Found is the only outcome that carries a machine record.
    /// </summary>
    public static AdMachineLookupResult Found(AdMachineRecord machine) => new(AdMachineLookupStatus.Found, machine);

    public static AdMachineLookupResult NotFound() => new(AdMachineLookupStatus.NotFound);

    public static AdMachineLookupResult Disabled() => new(AdMachineLookupStatus.Disabled);

    /// <summary>
    /// Returned when no domain is configured at all, before the SID is even parsed.
    /// </summary>
    public static AdMachineLookupResult NotConfigured() =>
        new(AdMachineLookupStatus.NotConfigured);

    /// <summary>The directory could not be reached or refused the bind — an operator problem, not a defective SID.</summary>
    public static AdMachineLookupResult ConnectorUnavailable(string detail) =>
        new(AdMachineLookupStatus.ConnectorUnavailable, Detail: detail);
}
