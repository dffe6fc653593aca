namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// Customisable branding. Singleton row (<see cref="SingletonId"/>).
/// </summary>
public class BrandingSettings
{
    /// <summary>
    /// Only the row with this id is used.
    /// </summary>
    public const int SingletonId = 1;

    public int Id { get; set; }

    /// <summary>
    /// Hash of the uploaded logo. Null when no logo is set.
    /// </summary>
    public string? LogoHash { get; set; }

    public DateTimeOffset? UpdatedAt { get; set; }

    public string? UpdatedBy { get; set; }
}
