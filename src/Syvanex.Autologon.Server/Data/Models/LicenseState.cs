namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// Single-row table carrying the durable licensing state: install date,
/// clock bookkeeping, the SiteId and the activation data.
/// </summary>
public class LicenseState
{
    /// <summary>Singleton primary key.</summary>
    public int Id { get; set; }

    /// <summary>
    /// UTC, like the other timestamps in this table.
    /// </summary>
    public DateTimeOffset InstallDateUtc { get; set; }

    /// <summary>
    /// Held as raw ticks rather than a DateTimeOffset; one tick is 100 ns, so 10,000,000 ticks make
    /// one second.
    /// </summary>
    public long MaxSeenUtcTicks { get; set; }

    /// <summary>
    /// Zero Guid on a new instance until a value is assigned.
    /// </summary>
    public Guid SiteId { get; set; }

    /// <summary>Null while unactivated.</summary>
    public string? ActivationId { get; set; }

    /// <summary>Null while unactivated.</summary>
    public string? AuthorizationToken { get; set; }

    /// <summary>Null until the first successful call-home.</summary>
    public DateTimeOffset? LastCallHomeUtc { get; set; }

    /// <summary>Stored as UTC ticks.</summary>
    public long MaxServerIatUtcTicks { get; set; }

    /// <summary>
    /// Defaults to false on a new instance.
    /// </summary>
    public bool CallHomePending { get; set; }

    /// <summary>
    /// Nullable, so no reason is held until one is set.
    /// </summary>
    public string? CallHomeBlockedReason { get; set; }
}
