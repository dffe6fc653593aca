using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

public sealed class RotationScheduler : BackgroundService
{
    /// <summary>
    /// Tick is the polling period for due checks, so a cron occurrence fires up to a minute late;
    /// Stagger spaces rotations so a batch of due kiosks isn't reset in one burst.
    /// </summary>
    private static readonly TimeSpan Tick    = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan Stagger = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Timezone for interpreting cron expressions: the server's local timezone.
    /// </summary>
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.Local;

    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<RotationScheduler> log;

    public RotationScheduler(IServiceScopeFactory scopeFactory, ILogger<RotationScheduler> log)
    {
        this.scopeFactory = scopeFactory;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken); } catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { await RunOnceAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogError(ex, "Rotation scheduler tick failed");
            }

            try { await Task.Delay(Tick, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// One tick: find allow-listed agents whose rotation schedule is due (cron schedule + the
    /// credential's previous rotation time), that have no pending reset command and have checked
    /// in recently, then rotate them with a small stagger between rotations.
    /// </summary>
    private async Task RunOnceAsync(CancellationToken ct)
    {
        DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
        var dueAgentIds = new List<Guid>();

        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();

            // Read-only snapshot: the entities are only inspected here, and this scope is disposed
            // before any rotation starts.
            List<Agent> agents = await db.Agents
                .Include(a => a.Group)
                .Include(a => a.Config)
                    .ThenInclude(c => c!.Credential)
                .Where(a => a.IsAllowListed)
                .AsNoTracking()
                .ToListAsync(ct);

            foreach (Agent agent in agents)
            {
                // Per-agent config overrides the group setting field by field; with neither set,
                // rotation is off.
                bool rotationEnabled = agent.Config?.RotationEnabled ?? agent.Group?.RotationEnabled ?? false;
                string? schedule = agent.Config?.RotationSchedule ?? agent.Group?.RotationSchedule;
                // Only the agent's own config supplies a credential; an agent inheriting
                // everything from its group has nothing to rotate.
                Credential? credential = agent.Config?.Credential;
                if (!rotationEnabled || string.IsNullOrWhiteSpace(schedule) || credential is null) continue;

                Cronos.CronExpression cron;
                try
                {
                    cron = Cronos.CronExpression.Parse(schedule.Trim(), Cronos.CronFormat.Standard);
                }
                catch (Cronos.CronFormatException)
                {
                    log.LogWarning("Agent {AgentId}: invalid rotation cron '{Expr}' — skipping",
                        agent.Id, schedule);
                    continue;
                }

                // A credential never rotated falls back to its last update time, so the first
                // scheduled rotation is the first cron occurrence after that update.
                DateTime lastRotation = (credential.LastRotatedAt ?? credential.UpdatedAt).UtcDateTime;
                // Cronos takes the UTC instant and evaluates the expression in Zone, so "0 3 * *
                // *" means 3am server-local time and the result comes back in UTC.
                DateTime? nextDue = cron.GetNextOccurrence(lastRotation, Zone);
                // A null occurrence means the expression never fires again after lastRotation, so
                // the agent is never due.
                if (nextDue is null || nextDue.Value > nowUtc.UtcDateTime) continue; // not due yet

                // Queuing a second reset while one is queued or delivered would stack commands for
                // the same kiosk.
                if (await HasPendingResetAsync(db, agent.Id, ct))
                {
                    log.LogInformation("Agent {AgentId} ({Host}): rotation due but a password reset is still pending - deferred",
                        agent.Id, agent.Hostname);
                }
                // Don't rotate a device we can't reach; wait for the kiosk's next check-in instead.
                else if (!IsOnline(agent, nowUtc))
                {
                    log.LogInformation("Agent {AgentId} ({Host}): rotation due but the kiosk hasn't checked in since {LastSeen} - deferred until it's back",
                        agent.Id, agent.Hostname, agent.LastSeenAt);
                }
                else
                {
                    dueAgentIds.Add(agent.Id);
                }
            }
        }

        if (dueAgentIds.Count == 0)
        {
            return;
        }

        log.LogInformation("Rotation scheduler: {Count} agent(s) due for rotation", dueAgentIds.Count);

        bool first = true;
        foreach (Guid agentId in dueAgentIds)
        {
            // Cancellation stops before the next agent; agents left in the list are not stamped
            // and stay due for the next run.
            if (ct.IsCancellationRequested) break;

            if (!first)
            {
                try { await Task.Delay(Stagger, ct); }
                catch (OperationCanceledException) { break; }
            }
            first = false;

            // Fresh scope per agent so each rotation has a clean DbContext lifetime.
            await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
            var svc = scope.ServiceProvider.GetRequiredService<CredentialResetService>();
            var scopedDb = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();

            try
            {
                CredentialResetService.ResetOutcome outcome = await svc.ResetAsync(agentId, "scheduler", ct);
                if (outcome.Success)
                    log.LogInformation("Scheduled rotation done for agent {AgentId}", agentId);
                else
                    log.LogError("Scheduled rotation failed for agent {AgentId}: {Error}", agentId, outcome.Error);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogError(ex, "Scheduled rotation threw for agent {AgentId}", agentId);
            }

            // Stamp the rotation time regardless of outcome, so a failed attempt doesn't leave the
            // credential permanently "due" and re-triggered every Tick.
            AgentConfig? config = await scopedDb.AgentConfigs
                .Include(c => c.Credential)
                .FirstOrDefaultAsync(c => c.AgentId == agentId, ct);
            Credential? stamped = config?.Credential;
            // An agent whose config or credential vanished between the scan and now is left
            // unstamped.
            if (stamped is not null)
            {
                stamped.LastRotatedAt = DateTimeOffset.UtcNow;
                await scopedDb.SaveChangesAsync(ct);
            }
        }
    }

    /// <summary>Whether the agent already has a queued or in-flight reset command.</summary>
    internal static Task<bool> HasPendingResetAsync(AutologonDbContext db, Guid agentId, CancellationToken ct)
        => db.Commands.AnyAsync(c => c.AgentId == agentId
            && c.Type == "reset-password"
            && (c.State == CommandState.Queued || c.State == CommandState.Delivered), ct);

    /// <summary>
    /// An agent check-in is "overdue" once it's been silent for this many missed poll intervals.
    /// </summary>
    private const int OfflineMissedIntervals = 3;

    /// <summary>
    /// Whether the kiosk has checked in recently enough that a reset command queued now would
    /// actually reach it: within the larger of five minutes and three poll intervals.
    /// </summary>
    public static bool IsOnline(Agent a, DateTimeOffset nowUtc)
    {
        // An agent that has never checked in counts as offline, so its due rotation is deferred
        // indefinitely.
        if (a.LastSeenAt is not DateTimeOffset lastSeen) return false;   // never checked in
        int interval = a.Config?.PollIntervalSeconds ?? a.Group?.PollIntervalSeconds ?? 60;
        // The interval is floored at 5 s and the threshold at 300 s, e.g. a 60 s poll gives
        // max(300, 180) = 300 s, and a 200 s poll gives 600 s.
        TimeSpan threshold = TimeSpan.FromSeconds(Math.Max(300, OfflineMissedIntervals * Math.Max(5, interval)));
        return nowUtc - lastSeen <= threshold;
    }
}
