namespace Syvanex.Autologon.Server.Licensing;

/// <summary>
/// The effective licence state at one instant: the pure output of
/// <see cref="LicenseMath.Resolve"/>, shared by the admin UI
/// (<see cref="LicenseStatus"/>) and the enforcement pipeline.
/// </summary>
public sealed record LicenseComputation
{
    /// <summary>Effective tier — <see cref="LicenseTier.Grace"/> means the Pro roll-up applies but the expiry has passed.</summary>
    public required LicenseTier Tier { get; init; }

    /// <summary>Authorised Pro agents (<b>N</b>): the licensed ceiling, or the free allowance on Free.</summary>
    public required int SeatLimit { get; init; }

    /// <summary>Highest agent count the server enforces (<b>E</b>): overage allowance, or 5 on Free.</summary>
    public required int EnforcementLimit { get; init; }

    /// <summary>The adopted subscription expiry; null when no expiry applies.</summary>
    public DateTimeOffset? SubscriptionExpiryUtc { get; init; }

    /// <summary>End of the grace window; null when no grace window applies.</summary>
    public DateTimeOffset? GraceEndsUtc { get; init; }

    /// <summary>Operator-facing reason — why the tier is what it is.</summary>
    public string? Reason { get; init; }

    /// <summary>
    /// True when a <c>.bin</c> is installed but this server has not yet
    /// completed a call-home to activate.
    /// </summary>
    public bool ActivationRequired { get; init; }
}
