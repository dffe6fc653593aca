using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Returns "Delivered-but-never-acked" commands to Queued once their
/// delivery timeout (10 minutes) has elapsed. This covers an agent that
/// picked a command up from its check-in but crashed, was killed, or
/// otherwise never reported a result before the timeout; the next check-in
/// then picks the command up again.
///
/// Known limitation: redelivery is at-least-once. A command that completed
/// its work but never acked will be redelivered and run again past the
/// timeout.
/// </summary>
public class CommandTimeoutSweeper : BackgroundService
{
    private static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan DeliveryTimeout = TimeSpan.FromMinutes(10);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<CommandTimeoutSweeper> _log;

    public CommandTimeoutSweeper(IServiceScopeFactory scopeFactory, ILogger<CommandTimeoutSweeper> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await SweepAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogError(ex, "Command timeout sweep failed");
            }

            // The delay sits outside the try, so cancellation during the wait ends the loop by
            // throwing out of ExecuteAsync.
            await Task.Delay(SweepInterval, stoppingToken);
        }
    }

    /// <summary>
    /// A fresh scope per sweep, because the DbContext is scoped and this service is a singleton
    /// background worker.
    /// </summary>
    private async Task SweepAsync(CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();

        var cutoff = DateTimeOffset.UtcNow - DeliveryTimeout;
        // The time filter runs in memory after loading every Delivered row, so the cost grows with
        // all delivered commands, not only stale ones.
        var stale = (await db.Commands
                .Where(c => c.State == CommandState.Delivered)
                .ToListAsync(ct))
            .Where(c => c.DeliveredAt.HasValue && c.DeliveredAt.Value < cutoff)
            .ToList();

        // Returns early so an idle sweep makes no SaveChanges round trip.
        if (stale.Count == 0)
        {
            return;
        }

        foreach (var cmd in stale)
        {
            cmd.State = CommandState.Queued;
            // DeliveredAt is cleared so the next delivery sets a fresh timestamp and the timeout
            // restarts from it.
            cmd.DeliveredAt = null;
            _log.LogWarning(
                "Command {CommandId} (type={Type}, agent={AgentId}) delivery timed out; returning to Queued",
                cmd.Id, cmd.Type, cmd.AgentId);
        }

        // All requeues in one sweep are saved together; if saving fails, none of them take effect
        // and the next sweep retries.
        await db.SaveChangesAsync(ct);
    }
}
