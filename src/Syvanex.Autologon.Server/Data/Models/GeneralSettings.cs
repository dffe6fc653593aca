namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Server-wide regional and logging settings, stored as a singleton row (Id = SingletonId).</summary>
public class GeneralSettings
{
    /// <summary>
    /// Fixed key for the single settings row; every read and write of this row uses this Id, so
    /// changing it leaves the stored row unreachable.
    /// </summary>
    public static readonly Guid SingletonId = new("00000000-0000-0000-0000-0000000060e5");

    /// <summary>
    /// Defaults to SingletonId, so a new instance always targets the singleton row.
    /// </summary>
    public Guid Id { get; set; } = SingletonId;

    /// <summary>Admin display zone, any TimeZoneInfo id ("UTC" is the default).</summary>
    public string TimeZoneId { get; set; } = "UTC";

    /// <summary>.NET date picture-string used for all GUI dates (default ISO 8601 yyyy-MM-dd).</summary>
    public string DateFormat { get; set; } = "yyyy-MM-dd";

    /// <summary>.NET time picture-string used for all GUI times (default 24-hour HH:mm).</summary>
    public string TimeFormat { get; set; } = "HH:mm";

    /// <summary>Server-log level: Trace/Debug/Information/Warning/Error.</summary>
    public string LogLevel { get; set; } = "Information";

    /// <summary>Days to retain server logs.</summary>
    public int ServerLogRetentionDays { get; set; } = 90;

    /// <summary>Days to retain command audit (default 365 days).</summary>
    public int CommandAuditRetentionDays { get; set; } = 365;

    /// <summary>
    /// Set by the caller on save; the type gives it no default, so it stays at
    /// DateTimeOffset.MinValue if never set.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
