using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pages;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// The General settings as an immutable snapshot. The time zone and date/time representation are
/// written to the process-wide display helpers whenever a snapshot is loaded.
/// </summary>
public sealed record GeneralSettingsSnapshot(
    string TimeZoneId,
    string DateFormat,
    string TimeFormat,
    string LogLevel,
    int ServerLogRetentionDays,
    int CommandAuditRetentionDays,
    DateTimeOffset? UpdatedAt = null,
    string? UpdatedBy = null)
{
    public static readonly GeneralSettingsSnapshot Default = new(
        "UTC",
        "yyyy-MM-dd",
        "HH:mm",
        "Information",
        90,
        365);

    /// <summary>True when the configured level is verbose enough to emit Debug logs.</summary>
    public bool IsVerboseLogging => string.Equals(LogLevel, "Debug", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The configured time zone; falls back to UTC if the id is unrecognised so a bad value can't
    /// break every formatted timestamp.
    /// </summary>
    public TimeZoneInfo TimeZone
    {
        get
        {
            // FindSystemTimeZoneById throws on an unknown id, so any bad value, even one read
            // straight from the row, still formats as UTC. A new TimeZoneInfo is looked up on
            // every read.
            try { return TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId); }
            catch { return TimeZoneInfo.Utc; }
        }
    }
}

/// <summary>
/// Owns the singleton "General" settings row and the in-memory snapshot of it — the display
/// time zone + date/time format, the server log level, and the event/command-audit log retention.
/// The current snapshot is read via <see cref="Snapshot"/>.
/// </summary>
public sealed class GeneralSettingsService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<GeneralSettingsService> log;
    private volatile GeneralSettingsSnapshot _snapshot = GeneralSettingsSnapshot.Default;

    /// <summary>The currently-configured General settings (always non-null).</summary>
    public GeneralSettingsSnapshot Snapshot => _snapshot;

    public GeneralSettingsService(IServiceScopeFactory scopeFactory, ILogger<GeneralSettingsService> log)
    {
        this.scopeFactory = scopeFactory;
        this.log = log;
    }

    /// <summary>Loads the singleton row from the database and rebuilds the snapshot. Seeds a row from the machine's locale if missing.</summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        // A scope is created per call because this service can outlive any one database context.
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();

        // AsNoTracking is enough because this path only reads the row to build the snapshot.
        var row = await db.GeneralSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        if (row is null)
        {
            // First load on a fresh install (no seeded row): write one carrying the machine's OWN
            // locale — time zone + the representation its culture formats with.
            try
            {
                // Only the time zone and the two formats come from the machine; the log level and
                // both retention periods come from the built-in defaults.
                var (tz, dateFormat, timeFormat) = MachineLocaleDefaults.Detect();
                var defaults = GeneralSettingsSnapshot.Default;
                var seeded = new GeneralSettings
                {
                    Id = GeneralSettings.SingletonId,
                    TimeZoneId = tz,
                    DateFormat = dateFormat,
                    TimeFormat = timeFormat,
                    LogLevel = defaults.LogLevel,
                    ServerLogRetentionDays = defaults.ServerLogRetentionDays,
                    CommandAuditRetentionDays = defaults.CommandAuditRetentionDays,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    UpdatedBy = "install (detected from this machine)",
                };
                db.GeneralSettings.Add(seeded);
                await db.SaveChangesAsync(ct);
                row = seeded;
                log.LogInformation("General settings seeded from this machine: tz={Tz} dateFormat={Date} timeFormat={Time}", tz, dateFormat, timeFormat);
            }
            catch (Exception ex)
            {
                // Serve the built-in defaults; not fatal.
                log.LogWarning(ex, "Could not seed General settings from this machine; using the built-in defaults.");
                // Clearing the tracker drops the failed Add, so nothing half-seeded stays
                // attached; row is still null here, which sends the next step to the built-in
                // defaults.
                db.ChangeTracker.Clear();
            }
        }

        // Publishing by reference swap on a volatile field means readers of Snapshot see either
        // the old record or the new one, never a mix. A failed seed leaves row null and serves
        // Default (UTC, yyyy-MM-dd, HH:mm, Information, 90 and 365 days).
        _snapshot = row is null
            ? GeneralSettingsSnapshot.Default
            : new GeneralSettingsSnapshot(
                row.TimeZoneId, row.DateFormat, row.TimeFormat, row.LogLevel,
                row.ServerLogRetentionDays, row.CommandAuditRetentionDays, row.UpdatedAt, row.UpdatedBy);

        Apply(_snapshot);
        log.LogInformation("General settings loaded: tz={Tz} dateFormat={Date} timeFormat={Time} logLevel={LogLevel}",
            _snapshot.TimeZoneId, _snapshot.DateFormat, _snapshot.TimeFormat, _snapshot.LogLevel);
    }

    /// <summary>Assigns the given values to the singleton and reloads.</summary>
    public async Task SaveAsync(string timeZoneId, string dateFormat, string timeFormat, string logLevel,
        int serverLogRetentionDays, int commandAuditRetentionDays, string updatedBy, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();

        // This query is tracked, unlike the one in ReloadAsync, so the assignments below become an
        // update on save. It takes the first row without filtering on the id.
        var row = await db.GeneralSettings.FirstOrDefaultAsync(ct);
        if (row is null)
        {
            // With no row yet, saving inserts one under the fixed singleton id instead of failing.
            row = new GeneralSettings { Id = GeneralSettings.SingletonId };
            db.GeneralSettings.Add(row);
        }

        row.TimeZoneId = timeZoneId;
        row.DateFormat = dateFormat;
        row.TimeFormat = timeFormat;
        row.LogLevel = logLevel;
        row.ServerLogRetentionDays = serverLogRetentionDays;
        row.CommandAuditRetentionDays = commandAuditRetentionDays;
        row.UpdatedAt = DateTimeOffset.UtcNow;
        row.UpdatedBy = updatedBy;
        await db.SaveChangesAsync(ct);
        // The reload rebuilds the snapshot and the display helpers from what was actually stored,
        // so both match the database rather than the arguments.
        await ReloadAsync(ct);
    }

    /// <summary>Pushes the snapshot's formatting values into the shared display helpers.</summary>
    private static void Apply(GeneralSettingsSnapshot s)
    {
        // These are process-wide, so every later formatted timestamp uses the latest snapshot. A
        // bad time zone id arrives here already mapped to UTC.
        DisplayHelpers.TimeZone = s.TimeZone;
        DisplayHelpers.DateFormat = s.DateFormat;
        DisplayHelpers.TimeFormat = s.TimeFormat;
    }
}
