namespace Syvanex.Autologon.Server.Licensing;

/// <summary>
/// Snapshot of server licence state, read by the admin UI and the rest of the app.
/// </summary>
public sealed record LicenseStatus
{
    /// <summary>Current licence tier.</summary>
    public required LicenseTier Tier { get; init; }

    /// <summary>Licence id from the licence file; null when none is present.</summary>
    public string? LicenseId { get; init; }

    /// <summary>Customer's company name from the licence file; null when none is present.</summary>
    public string? Customer { get; init; }

    /// <summary>
    /// Authorised Pro agents (<b>N</b>) — the licensed ceiling the agent list shows as
    /// "<c>X of N</c>". On the Free tier, the free allowance.
    /// </summary>
    public required int SeatLimit { get; init; }

    /// <summary>
    /// Highest agent count the server enforces (<b>E</b>) — <see cref="SeatLimit"/>
    /// plus the automatic overage allowance; the hard server maximum. On the Free
    /// tier, 5.
    /// </summary>
    public required int EnforcementLimit { get; init; }

    /// <summary>
    /// License expiry (UTC); null when no license is installed.
    /// </summary>
    public DateTimeOffset? SubscriptionExpiryUtc { get; init; }

    /// <summary>
    /// End of the 30-day grace window after <see cref="SubscriptionExpiryUtc"/>.
    /// </summary>
    public DateTimeOffset? GraceEndsUtc { get; init; }

    /// <summary>Number of active agents currently administered.</summary>
    public required int ActiveAgentCount { get; init; }

    /// <summary>
    /// Ids of the agents this server is licensed to administer.
    /// </summary>
    public required IReadOnlySet<Guid> LicensedAgentIds { get; init; }

    /// <summary>
    /// Agents the server enforces but that are <b>not</b> in <see cref="LicensedAgentIds"/> —
    /// the overage spill beyond <see cref="SeatLimit"/>.
    /// </summary>
    public required IReadOnlySet<Guid> OverageAgentIds { get; init; }

    /// <summary>
    /// Every agent id the server knows about, licensed or not.
    /// </summary>
    public required IReadOnlySet<Guid> KnownAgentIds { get; init; }

    /// <summary>
    /// True when there are overage agents or <see cref="ActiveAgentCount"/> exceeds <see cref="SeatLimit"/>.
    /// </summary>
    public bool IsOverage => OverageAgentIds.Count > 0 || ActiveAgentCount > SeatLimit;

    /// <summary>
    /// True when seats are enforced, i.e. an agent count limit applies; every tier has one, so each
    /// agent has a seat status (seated, overage or none).
    /// </summary>
    public bool Enforced => EnforcementLimit > 0;

    /// <summary>
    /// Populated only when the configured <c>license.bin</c> exists but failed to decode.
    /// Null when the file is absent.
    /// </summary>
    public string? LicenseFileError { get; init; }

    /// <summary>Effective instant the snapshot was computed at.</summary>
    public required DateTimeOffset EffectiveNowUtc { get; init; }

    /// <summary>The SiteId stamped into <c>license.bin</c>, threaded through so the UI copy-button doesn't need to re-decode.</summary>
    public required Guid SiteId { get; init; }

    /// <summary>
    /// Last call-home outcome rendered for the operator.
    /// </summary>
    public string? CallHomeStatus { get; init; }

    /// <summary>UTC instant of the last successful call-home; null until the server has ever activated.</summary>
    public DateTimeOffset? LastCallHomeUtc { get; init; }

    /// <summary>
    /// True when an installed licence offers a call-home but this server has never activated.
    /// </summary>
    public bool CallHomePending { get; init; }

    /// <summary>
    /// True when at least one installed licence offers a call-home but this server has never activated — surfaces the
    /// activation banner.
    /// </summary>
    public bool ActivationRequired { get; init; }

    /// <summary>UTC instant of the most recent call-home <i>attempt</i> (success or failure); null until one has run.</summary>
    public DateTimeOffset? LastCallHomeAttemptUtc { get; init; }

    /// <summary>Why the last call-home attempt failed.</summary>
    public string? LastCallHomeError { get; init; }

    /// <summary>
    /// Whether the server's clock appears to have been set back — a heuristic backdating signal.
    /// </summary>
    public bool ClockTamperSuspected { get; init; }

    /// <summary>
    /// Operator-facing reason — explains why the tier is what it is.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// True when the agent is in the licensed roster.
    /// </summary>
    public bool IsAgentLicensed(Guid agentId) => LicensedAgentIds.Contains(agentId);
}
