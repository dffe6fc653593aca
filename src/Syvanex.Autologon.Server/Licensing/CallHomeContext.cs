using Syvanex.Autologon.Licensing.Client;

namespace Syvanex.Autologon.Server.Licensing;

/// <summary>
/// The local site's signed license plus the state needed to call the issuing server.
/// </summary>
public sealed record CallHomeContext
{
    /// <summary>The site this license is for.</summary>
    public required Guid SiteId { get; init; }

    /// <summary>The site's instance identity.</summary>
    public required string InstanceId { get; init; }

    /// <summary>The signed license claims; null when none are held.</summary>
    public LicenseClaims? License { get; init; }

    /// <summary>Activation id of a pending activation; null when there is none.</summary>
    public string? ActivationId { get; init; }

    /// <summary>True while an activation is pending.</summary>
    public bool Pending { get; init; }

    /// <summary>True while the site holds authorization.</summary>
    public bool HasAuthorization { get; init; }

    /// <summary>
    /// UTC time after which the next check is due; null if none has been recorded.
    /// </summary>
    public DateTimeOffset? NextCheckAfterUtc { get; init; }
}
