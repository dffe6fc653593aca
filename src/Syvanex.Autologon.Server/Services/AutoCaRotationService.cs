/*
 * Runs the automatic CA rotation loop. After a startup delay it makes one pass per interval,
 * re-reading the options on each pass and creating a fresh DI scope for its rotation service and
 * database context. Each pass reads the rotation status, asks the policy for a step and carries it
 * out. When agents hold a step back, it writes a Server Log warning, and earlier warnings with the
 * same prefix limit this to one a day.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Scheduled CA rotation: after <c>Pki:AutoRotationStartupDelaySeconds</c> and then every
/// <c>Pki:AutoRotationIntervalSeconds</c>, reads the rotation status with agents not seen for
/// <c>Pki:AgentStaleDays</c> (and clone-flagged ones) left out, and takes the step
/// <see cref="CaAutoRotationPolicy.Decide"/> names. A step held back by agents is written to the
/// Server Log (CA rotation) at most once a day.
/// </summary>
public sealed class AutoCaRotationService : BackgroundService
{
    /// <summary>
    /// Passed to the rotation service as the actor on every step this service takes.
    /// </summary>
    private const string Actor = "automatic rotation";
    /// <summary>
    /// Used both to build the warning message and to find recent warnings. Entries written with an
    /// earlier prefix text would no longer hold back the daily warning.
    /// </summary>
    private const string WaitingPrefix = "CA rotation waiting to ";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<AutoCaRotationService> _log;

    public AutoCaRotationService(IServiceScopeFactory scopeFactory, IConfiguration config,
        ILogger<AutoCaRotationService> log)
    {
        _scopeFactory = scopeFactory;
        _config = config;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // The startup delay is read only once. Cancelling during this delay ends the service
            // through the outer catch.
            await Task.Delay(TimeSpan.FromSeconds(CaAutoRotationOptions.From(_config).StartupDelaySeconds), ct);
            while (!ct.IsCancellationRequested)
            {
                // Options are re-read on every pass, so configuration changes apply from the next
                // pass. The wait after a pass uses that pass's interval.
                var opts = CaAutoRotationOptions.From(_config);
                try
                {
                    await RunOnceAsync(opts, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed pass is logged and the loop carries on with the next interval.
                    // OperationCanceledException is left out here so that shutdown ends the loop.
                    _log.LogError(ex, "Automatic CA rotation check failed");
                }
                await Task.Delay(TimeSpan.FromSeconds(opts.IntervalSeconds), ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task RunOnceAsync(CaAutoRotationOptions opts, CancellationToken ct)
    {
        // While disabled the loop keeps waking up, so enabling automatic rotation takes effect at
        // the next interval without a restart.
        if (!opts.Enabled) return;
        await using var scope = _scopeFactory.CreateAsyncScope();
        var rotation = scope.ServiceProvider.GetRequiredService<CaRotationService>();
        var now = DateTimeOffset.UtcNow;
        // With AgentStaleDays = 30, agents last seen more than 30 days ago are left out. The same
        // cutoff goes to Promote and Retire, so they judge the same set of agents the decision was
        // based on.
        var staleCutoff = now - TimeSpan.FromDays(opts.AgentStaleDays);
        var status = await rotation.GetStatusAsync(ct, staleCutoff);
        var decision = CaAutoRotationPolicy.Decide(status, now, opts);

        switch (decision.Step)
        {
            case CaAutoStep.Start:
                await rotation.StartAsync(Actor, ct);
                break;
            case CaAutoStep.Promote:
            case CaAutoStep.ForcePromote:
                await rotation.PromoteAsync(Actor, force: decision.Step == CaAutoStep.ForcePromote, ct, staleCutoff);
                break;
            case CaAutoStep.Retire:
            case CaAutoStep.ForceRetire:
                await rotation.RetireAsync(Actor, force: decision.Step == CaAutoStep.ForceRetire, ct, staleCutoff);
                break;
            // A None decision with no blocked step, and any step not listed here, does nothing on
            // this pass.
            case CaAutoStep.None when decision.BlockedStep is not null:
                await WarnBlockedAsync(scope.ServiceProvider.GetRequiredService<AutologonDbContext>(), decision, now, ct);
                break;
        }
    }

    /// <summary>One Server Log warning per day while agents hold a step back.</summary>
    private async Task WarnBlockedAsync(AutologonDbContext db, CaAutoDecision decision, DateTimeOffset now, CancellationToken ct)
    {
        // The window is strict: a warning written at 10:00 suppresses further warnings until just
        // after 10:00 the next day. The prefix match covers every blocked step, so a different
        // blocked step within that day adds no new entry.
        var since = now.AddDays(-1);
        if (await db.ServerLogEntries.AnyAsync(e => e.Category == ServerLogCategory.CaRotation
                && e.TimestampUtc > since && e.Message.StartsWith(WaitingPrefix), ct))
            return;
        var message = $"{WaitingPrefix}{decision.BlockedStep}: {decision.BlockingAgents} agent(s) are holding it back.";
        _log.LogWarning("PKI: {Message} {Reason}", message, decision.BlockReason);
        db.ServerLogEntries.Add(new ServerLogEntry
        {
            TimestampUtc = now,
            Category = ServerLogCategory.CaRotation,
            Message = message,
            Detail = decision.BlockReason,
        });
        await db.SaveChangesAsync(ct);
    }
}
