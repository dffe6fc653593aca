namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// API token for bulk agent provisioning. Single-row table.
/// </summary>
public class AdminApiToken
{
    /// <summary>
    /// The only token row lives at this id, so rotating the token overwrites this row.
    /// </summary>
    public const int SingletonId = 1;

    public int Id { get; set; }

    /// <summary>Protected bytes of the token.</summary>
    public byte[] TokenProtected { get; set; } = [];

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset? RotatedAt { get; set; }

    public string? RotatedBy { get; set; }
}
