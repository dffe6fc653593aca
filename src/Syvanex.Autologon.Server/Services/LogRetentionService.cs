using Microsoft.EntityFrameworkCore;

using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Deletes aged rows from the two tables that grow without natural bound:
/// Server Log entries (retention windows configured in General) and
/// acknowledged Command rows (commands that already did their work and
/// recorded a result — not pending ones any client still needs).
///
/// Deletion is one set-based statement per table per sweep, no entities
/// loaded. A failure is logged and retried next sweep.
/// </summary>
public sealed class LogRetentionService : BackgroundService
{
    /// <summary>
    /// The first sweep waits a minute after start. Cancellation during that wait ends the service
    /// without error.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeProvider _clock;
    private readonly ILogger<LogRetentionService> _log;

    public LogRetentionService(IServiceScopeFactory scopeFactory,
        TimeProvider clock, ILogger<LogRetentionService> log)
    {
        _scopeFactory = scopeFactory;
        _clock = clock;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // Waiting through the injected TimeProvider lets a fake clock drive both delays.
            await Task.Delay(StartupDelay, _clock, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Log retention sweep failed");
            }

            try
            {
                await Task.Delay(Interval, _clock, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>One sweep: reads the configured windows and deletes aged rows.</summary>
    public async Task<(int serverLogDeleted, int commandDeleted)> RunOnceAsync(
        CancellationToken ct = default)
    {
        // A new scope for each sweep, because the hosted service outlives any scoped DbContext.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();

        // With no settings row, the default windows apply.
        var settings = await db.GeneralSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);

        // Clamp defensively to at least one day.
        var serverLogDays = Math.Max(1,
            settings?.ServerLogRetentionDays
            ?? GeneralSettingsSnapshot.Default.ServerLogRetentionDays);
        // A configured 0 or negative value becomes 1, so rows less than a day old are always kept.
        var commandDays = Math.Max(1,
            settings?.CommandAuditRetentionDays
            ?? GeneralSettingsSnapshot.Default.CommandAuditRetentionDays);

        var now = _clock.GetUtcNow();
        var serverLogCutoff = now.AddDays(-serverLogDays);
        var commandCutoff = now.AddDays(-commandDays);

        // ExecuteDeleteAsync issues one DELETE without the change tracker. Each table's delete
        // commits on its own, so a failure on commands keeps the log deletion.
        var serverLogDeleted = await db.ServerLogEntries
            .Where(l => l.TimestampUtc < serverLogCutoff)
            .ExecuteDeleteAsync(ct);

        // Only acknowledged commands are deleted: a pending command is one
        // a client still needs to pick up.
        var commandDeleted = await db.Commands
            .Where(c => c.State == CommandState.Acknowledged
                && c.AcknowledgedAt != null
                && c.AcknowledgedAt < commandCutoff)
            .ExecuteDeleteAsync(ct);

        // A sweep that removes nothing logs nothing.
        if (serverLogDeleted > 0 || commandDeleted > 0)
        {
            _log.LogInformation("Log retention sweep: removed {ServerLogCount} Server Log entr{Plural} (older than {ServerLogDays}d), {CommandCount} command(s) (older than {CommandDays}d)",
                serverLogDeleted, serverLogDeleted == 1 ? "y" : "ies", serverLogDays,
                commandDeleted, commandDays);
        }

        return (serverLogDeleted, commandDeleted);
    }
}
