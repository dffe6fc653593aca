/*
 * Edits the server-wide general settings: time zone, date and time formats, log level and the two
 * retention periods. GET copies the current GeneralSettingsService snapshot into the bound
 * properties. POST checks every posted value against the fixed lists or the minimums, and only if
 * all pass does it call SaveAsync and redirect. Unlike the other settings pages, a failed check
 * renders the page again with the posted values instead of redirecting.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Settings;

[Authorize(Policy = "ConsoleAdmin")]
public class GeneralModel : PageModel
{
    /// <summary>
    /// The only accepted log levels; a posted value must match one of them exactly, including case.
    /// </summary>
    public static readonly string[] LogLevels = ["Information", "Debug"];

    // The date/time render format is server-wide, so it's a fixed set of common
    // patterns rather than free text (prevents a broken format string app-wide).
    // Each is the .NET custom-format string plus a sample date (2026-07-10,
    // 14:30:05) so the dropdown shows what every pattern produces, e.g.
    // "10-07-2026  (day-month-year)".
    public static readonly (string Pattern, string Sample)[] DateFormats =
    {
        ("yyyy-MM-dd", "2026-07-10  (ISO · year-month-day)"),
        ("yyyy/MM/dd", "2026/07/10  (year/month/day)"),
        ("yyyy.MM.dd", "2026.07.10  (year.month.day)"),
        ("dd/MM/yyyy", "10/07/2026  (day/month/year)"),
        ("dd-MM-yyyy", "10-07-2026  (day-month-year)"),
        ("dd.MM.yyyy", "10.07.2026  (day.month.year)"),
        ("MM/dd/yyyy", "07/10/2026  (month/day/year)"),
        ("M/d/yyyy", "7/10/2026  (month/day/year, no padding)"),
        ("d/M/yyyy", "10/7/2026  (day/month/year, no padding)"),
        ("dd MMM yyyy", "10 Jul 2026"),
        ("d MMM yyyy", "10 Jul 2026  (no padding)"),
        ("MMM d, yyyy", "Jul 10, 2026"),
        ("d MMMM yyyy", "10 July 2026"),
        ("MMMM d, yyyy", "July 10, 2026"),
        ("ddd, dd MMM yyyy", "Fri, 10 Jul 2026"),
        ("dddd, d MMMM yyyy", "Friday, 10 July 2026"),
    };

    /// <summary>
    /// A posted time format is accepted only if it equals one of these patterns, in the same way as
    /// DateFormats.
    /// </summary>
    public static readonly (string Pattern, string Sample)[] TimeFormats =
    {
        ("HH:mm", "14:30  (24-hour)"),
        ("HH:mm:ss", "14:30:05  (24-hour with seconds)"),
        ("H:mm", "14:30  (24-hour, no padding)"),
        ("h:mm tt", "2:30 PM  (12-hour)"),
        ("h:mm:ss tt", "2:30:05 PM  (12-hour with seconds)"),
        ("hh:mm tt", "02:30 PM  (12-hour, padded)")
    };

    private readonly GeneralSettingsService _general;
    private readonly ILogger<GeneralModel> _log;

    public GeneralModel(GeneralSettingsService general, ILogger<GeneralModel> log)
    {
        _general = general;
        _log = log;
        // Starting values only; OnGet replaces them from the snapshot, and on POST model binding
        // replaces them.
        TimeZoneId = "UTC";
        DateFormat = "yyyy-MM-dd";
        TimeFormat = "HH:mm";
        LogLevel = "Information";
        ServerLogRetentionDays = 90;
        CommandAuditRetentionDays = 365;
        Zones = Array.Empty<TimeZoneInfo>();
    }

    [BindProperty]
    public string TimeZoneId { get; set; }
    [BindProperty]
    public string DateFormat { get; set; }
    [BindProperty]
    public string TimeFormat { get; set; }
    [BindProperty]
    public string LogLevel { get; set; }
    [BindProperty]
    public int ServerLogRetentionDays { get; set; }
    [BindProperty]
    public int CommandAuditRetentionDays { get; set; }

    [TempData]
    public string? StatusMessage { get; set; }
    [TempData]
    public bool StatusIsError { get; set; }

    public IReadOnlyList<TimeZoneInfo> Zones { get; private set; }

    public void OnGet()
    {
        LoadZones();
        var snap = _general.Snapshot;
        TimeZoneId = snap.TimeZoneId;
        DateFormat = snap.DateFormat;
        TimeFormat = snap.TimeFormat;
        LogLevel = snap.LogLevel;
        ServerLogRetentionDays = snap.ServerLogRetentionDays;
        CommandAuditRetentionDays = snap.CommandAuditRetentionDays;
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // Loaded before validation because Fail returns Page(), which renders the zone dropdown
        // and would otherwise get the empty array set in the constructor.
        LoadZones();

        try
        {
            // The result is discarded: the call serves only to throw for an unknown id, and the
            // bare catch turns any exception into the failure message.
            TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
        }
        catch
        {
            return Fail("Unknown time zone.");
        }

        // Plain string equality, so "dd-MM-yyyy" is accepted and "DD-MM-YYYY" is rejected.
        if (!Array.Exists(DateFormats, f => f.Pattern == DateFormat)) return Fail("Unknown date format.");
        if (!Array.Exists(TimeFormats, f => f.Pattern == TimeFormat)) return Fail("Unknown time format.");
        if (!Array.Exists(LogLevels, l => l == LogLevel)) return Fail("Unknown log level.");
        // Zero or negative retention is rejected, so 1 day is the shortest allowed.
        if (ServerLogRetentionDays < 1) return Fail("Server log retention must be at least 1 day.");
        if (CommandAuditRetentionDays < 1) return Fail("Command audit retention must be at least 1 day.");

        await _general.SaveAsync(TimeZoneId, DateFormat, TimeFormat, LogLevel,
            ServerLogRetentionDays, CommandAuditRetentionDays, User.Identity?.Name, ct);
        _log.LogInformation("Console: general settings updated by {User} (tz={Tz}, date={Date}, time={Time}, logLevel={LogLevel}, serverLogRetentionDays={ServerLogDays}, commandAuditRetentionDays={CommandDays})",
            User.Identity?.Name, TimeZoneId, DateFormat, TimeFormat, LogLevel, ServerLogRetentionDays, CommandAuditRetentionDays);

        StatusMessage = "General settings saved. Timestamps across the console now use the new zone and format.";
        StatusIsError = false;
        return RedirectToPage();
    }

    private IActionResult Fail(string message)
    {
        StatusMessage = message;
        StatusIsError = true;
        // Page() renders right away with the posted values still bound, and the status set here is
        // shown on that render.
        return Page();
    }

    private void LoadZones()
    {
        // Sorted by standard offset and then by Id, so a zone at UTC-05:00 is listed before one at
        // UTC+01:00, and zones with the same offset appear alphabetically.
        Zones = TimeZoneInfo.GetSystemTimeZones()
            .OrderBy(z => z.BaseUtcOffset)
            .ThenBy(z => z.Id)
            .ToList();
    }
}
