namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>An enrollment token that lets agents enroll into a target group.</summary>
public class EnrollmentToken
{
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable, so a token row can exist with only its hash and no protected copy of the raw
    /// value.
    /// </summary>
    public byte[]? TokenProtected { get; set; }

    /// <summary>Hash of the raw token.</summary>
    public string TokenHash { get; set; } = "";
    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset Expiry { get; set; }

    public int EnrollmentCountCap { get; set; }

    /// <summary>
    /// Starts at zero on a new instance; it is not derived from EnrollmentCountCap by this type.
    /// </summary>
    public int RemainingCount { get; set; }

    public bool IsRevoked { get; set; }

    public bool RequireAdminApproval { get; set; }

    public Guid TargetGroupId { get; set; }

    /// <summary>
    /// Non-nullable but uninitialised, so it is null until the navigation is loaded or assigned.
    /// </summary>
    public Group TargetGroup { get; set; }
}
