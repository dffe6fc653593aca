namespace Syvanex.Autologon.Licensing.Client;

/// <summary>Activation states of a license.</summary>
public enum ActivationStatus
{
    /// <summary>
    /// Declared order fixes the numeric values, so reordering changes any stored or compared
    /// integers.
    /// </summary>
    Active,
    Suspended,
    Revoked,
    Expired,
    Unknown
}

/// <summary>Optional call-home spec from a license JWT payload.</summary>
public sealed record CallHomeSpec
{
    public bool Required { get; init; }

    public string? Url { get; init; }

    /// <summary>
    /// 30 matches the fallback applied when a payload omits toleranceDays or gives a non-integer.
    /// </summary>
    public int ToleranceDays { get; init; } = 30;
}

/// <summary>
/// Parsed claims of a verified license JWT payload.
/// </summary>
public sealed record LicenseClaims
{
    public required string LicenseId { get; init; }

    public required string Customer { get; init; }

    public string? Email { get; init; }

    /// <summary>
    /// Used when the payload carries no string tier claim.
    /// </summary>
    public string Tier { get; init; } = "Pro";

    public required string ProductId { get; init; }

    public required int MaxAgents { get; init; }

    public required DateTimeOffset IssuedAtUtc { get; init; }

    public required DateTimeOffset SubscriptionExpiryUtc { get; init; }

    /// <summary>null = any site.</summary>
    public string? SiteId { get; init; }

    public CallHomeSpec? CallHome { get; init; }

    /// <summary>
    /// The trimmed token as verified, kept so it can be stored or sent on again.
    /// </summary>
    public required string RawToken { get; init; }
}
