namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// Configuration for how the console presents its TLS certificate.
/// Only one row (id = 1) is used.
/// </summary>
public class ConsoleCertSettings
{
    /// <summary>
    /// Only the row with this id is used.
    /// </summary>
    public const int SingletonId = 1;

    public int Id { get; set; }

    /// <summary>
    /// Defaults to "SelfSigned" when the row is first created.
    /// </summary>
    public string Mode { get; set; } = "SelfSigned";

    public DateTimeOffset? UpdatedAt { get; set; }

    public string? UpdatedBy { get; set; }
}
