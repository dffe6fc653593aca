using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Pages;

/// <summary>
/// Shared timestamp/status formatting for the portal. Every helper returns an
/// explicit "—" placeholder for a missing/unset value.
///
/// TimeZone, DateFormat and TimeFormat default to UTC / yyyy-MM-dd / HH:mm;
/// this is the single place timestamps get converted for display.
/// </summary>
public static class DisplayHelpers
{
    /// <summary>Timezone every UTC timestamp is converted to for display.</summary>
    public static TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Utc;

    /// <summary>.NET custom format string for dates, e.g. "yyyy-MM-dd".</summary>
    public static string DateFormat { get; set; } = "yyyy-MM-dd";

    /// <summary>.NET custom format string for times, e.g. "HH:mm".</summary>
    public static string TimeFormat { get; set; } = "HH:mm";

    /// <summary>DateTimeFormat = DateFormat + " " + TimeFormat.</summary>
    public static string DateTimeFormat => DateFormat + " " + TimeFormat;

    // Derived from TimeFormat rather than hardcoded: only the ":mm" part is
    // extended with seconds (unless the format already shows them), so the rest of the
    // configured clock stays as is.
    private static string TimeFormatSeconds =>
        TimeFormat.Contains(":ss") ? TimeFormat : TimeFormat.Replace(":mm", ":mm:ss");

    /// <summary>
    /// Milliseconds build on the seconds form, so they only appear when TimeFormat contains ":mm";
    /// with any other time format this gives the bare time plus ".fff".
    /// </summary>
    private static string TimeFormatMilliseconds => TimeFormatSeconds + ".fff";

    /// <summary>
    /// Keeps the instant and only changes the offset; every timezone-aware helper below goes
    /// through this conversion.
    /// </summary>
    public static DateTimeOffset ToLocal(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, TimeZone);

    /// <summary>
    /// e.g. "2026-05-28" (the date part only). Returns "—" when t is null (not
    /// set / falsy).
    /// </summary>
    public static string Date(DateTimeOffset? t)
        => t is { } value ? ToLocal(value).ToString(DateFormat) : "—";

    /// <summary>
    /// e.g. "2026-05-28 14.32" (to the timezone's minute). Returns "—" when t is
    /// null (not set / falsy).
    /// </summary>
    public static string DateTime(DateTimeOffset? t)
        => t is { } value ? ToLocal(value).ToString(DateTimeFormat) : "—";

    /// <summary>
    /// e.g. "2026-05-28 14.32.05" (to the timezone's second). Returns "—" when t
    /// is null (not set / falsy). Prefer DateTime for compact fleet/enrollment
    /// lists; this is for history lists where many rows can sit in the same minute.
    /// </summary>
    public static string DateTimeSeconds(DateTimeOffset? t)
        => t is { } value ? ToLocal(value).ToString(DateFormat + " " + TimeFormatSeconds) : "—";

    /// <summary>
    /// Just the time of day, e.g. "14.32" (in the timezone). Returns "—" when t
    /// is null (not set / falsy).
    /// </summary>
    public static string Time(DateTimeOffset? t)
        => t is { } value ? ToLocal(value).ToString(TimeFormat) : "—";

    /// <summary>
    /// Just the time of day to the second, e.g. "14.32.05" (in the timezone).
    /// Returns "—" when t is null (not set / falsy).
    /// </summary>
    public static string TimeSeconds(DateTimeOffset? t)
        => t is { } value ? ToLocal(value).ToString(TimeFormatSeconds) : "—";

    /// <summary>
    /// Date plus time to the millisecond, e.g. "2026-05-28 14.32.05.421" (in the
    /// timezone). Returns "—" when t is null (not set / falsy).
    /// </summary>
    public static string DateTimeMilliseconds(DateTimeOffset? t)
        => t is { } value ? ToLocal(value).ToString(DateFormat + " " + TimeFormatMilliseconds) : "—";

    /// <summary>
    /// e.g. "2026-05-28" from a date-only value, formatted as is without any
    /// timezone conversion.
    /// </summary>
    public static string Date(DateTime t) => t.ToString(DateFormat);

    /// <summary>Id of the display timezone.</summary>
    public static string TimeZoneLabel => TimeZone.Id;

    /// <summary>
    /// Signal-line helper: e.g. "12s ago", "3m ago", "2h ago", or "3d ago" from
    /// now (measured in UTC). Returns "never" when t is null.
    /// </summary>
    public static string TimeAgo(DateTimeOffset? t)
    {
        // A null timestamp reads "never", not "—", because here it means the event has not
        // happened yet.
        if (t is not { } value) return "never";
        var nowUtc = DateTimeOffset.UtcNow;
        var seconds = (nowUtc - value.ToUniversalTime()).TotalSeconds;
        // A timestamp in the future (clock skew between agent and server) is clamped to zero so it
        // shows "0s ago", never a negative age.
        if (seconds < 0) seconds = 0;
        if (seconds < 60) return $"{(int)seconds}s ago";
        // Each unit truncates toward zero: 119 seconds is "1m ago" and 86399 seconds is "23h ago".
        if (seconds < 3600) return $"{(int)(seconds / 60)}m ago";
        if (seconds < 86400) return $"{(int)(seconds / 3600)}h ago";
        // No larger unit exists, so a year-old value reads "365d ago".
        return $"{(int)(seconds / 86400)}d ago";
    }

    /// <summary>
    /// Any state other than Enrolled or PendingApproval, including values added later, falls
    /// through to "badge-bad".
    /// </summary>
    public static string EnrollmentBadge(AgentEnrollmentState state) => state switch
    {
        AgentEnrollmentState.Enrolled => "badge-good",
        AgentEnrollmentState.PendingApproval => "badge-warn",
        _ => "badge-bad"
    };

    /// <summary>
    /// Delivered but not yet acknowledged is the in-between warning state; every other state is
    /// muted.
    /// </summary>
    public static string CommandBadge(CommandState state) => state switch
    {
        CommandState.Delivered => "badge-warn",
        CommandState.Acknowledged => "badge-good",
        _ => "badge-muted"
    };
}
