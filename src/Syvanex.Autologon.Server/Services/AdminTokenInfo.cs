namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// What is shown about the admin token: whether it exists, a masked form of it, and when
/// and by whom it was created or rotated.
/// </summary>
public sealed record AdminTokenInfo(
    bool Exists,
    string? Masked,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? RotatedAt,
    string? RotatedBy);
