namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Server-wide settings: host pin, HSTS and listener ports.</summary>
public class ServerSettings
{
    /// <summary>
    /// A const int key, unlike the Guid singleton keys of the other settings types.
    /// </summary>
    public const int SingletonId = 1;
    /// <summary>
    /// Not initialised to SingletonId, so a new instance has Id 0 unless it is set.
    /// </summary>
    public int Id { get; set; }
    public bool PinToHostname { get; set; }
    public string Fqdn { get; set; } = "";

    /// <summary>Emit "Strict-Transport-Security" on the HTTPS listener. Defaults off.</summary>
    public bool HstsEnabled { get; set; }

    /// <summary>Max-Age directive emitted alongside HstsEnabled.</summary>
    public int HstsMaxAgeDays { get; set; } = 365;
    /// <summary>
    /// Defaults to the standard ports 80 and 443.
    /// </summary>
    public int HttpPort { get; set; } = 80;
    public int HttpsPort { get; set; } = 443;

    public DateTimeOffset? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
