using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Server.Licensing;

/// <summary>
/// Background loop that keeps the customer's call-home fresh and held current against
/// agreement updates.
/// <para>
/// After a short settle delay past startup the loop calls home, then waits
/// <see cref="CheckInterval"/> between attempts unless the licence dates ask for a longer
/// wait (capped at <see cref="MaxInterval"/>). A server still waiting for activation retries
/// with a fast, capped backoff instead. A failure is logged and the loop carries on, so
/// transient hub downtime doesn't strand an always-on server. No UI; pure infrastructure.</para>
/// </summary>
public sealed class CallHomeBackgroundService(CallHomeService callHome, LicenseService license, TimeProvider clock,
    ILogger<CallHomeBackgroundService> log) : BackgroundService
{
    /// <summary>
    /// Routine re-check cadence once the customer is activated and entitled.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(7);

    /// <summary>
    /// Upper bound on the loop's wait, applied even when the licence dates point
    /// further ahead, so the server re-checks at least this often.
    /// </summary>
    public static readonly TimeSpan MaxInterval = TimeSpan.FromDays(30);

    /// <summary>How quickly an *activation-pending* licence retries (no token yet).
    /// Seeded at 2 min, doubling per consecutive failure up to
    /// <see cref="ActivationRetryCap"/>.</summary>
    public static readonly TimeSpan ActivationRetryStart = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Ceiling for the activation backoff, which the seven doublings from two minutes (2, 4, 8, 16,
    /// 32, 64 minutes) reach at the sixth failure.
    /// </summary>
    public static readonly TimeSpan ActivationRetryCap = TimeSpan.FromHours(1);

    /// <summary>
    /// Settle delay before the first call-home when the server is not waiting on activation.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);

    /// <summary>An activation-pending server has nothing that needs the full settle
    /// delay, so it takes its first hub shot almost immediately.</summary>
    private static readonly TimeSpan StartupDelayNotActivated = TimeSpan.FromSeconds(2);

    /// <summary>Whether this context has a licence but *no* usable authorization:
    /// activation is still pending, or the token carries no authorization
    /// (<see cref="CallHomeContext.HasAuthorization"/> false).</summary>
    public static bool NeedsActivation(CallHomeContext ctx) => ctx.License is not null && (ctx.Pending || !ctx.HasAuthorization);

    /// <summary>Next retry wait for an activation-pending server given how many
    /// consecutive attempts have failed. Pure + exposed for testing.</summary>
    public static TimeSpan ActivationRetryWait(int consecutiveFailures)
    {
        // Zero or negative failure counts are treated as one, so the first wait is always the
        // two-minute start value.
        var n = Math.Max(1, consecutiveFailures);
        // 2, 4, 8, 16… capped.
        var w = TimeSpan.FromMinutes(ActivationRetryStart.TotalMinutes * Math.Pow(2, Math.Min(n - 1, 10)));
        return w > ActivationRetryCap ? ActivationRetryCap : w;
    }

    /// <summary>How long to wait before the next call-home attempt. Activation-
    /// blocked states get the fast capped backoff above; otherwise
    /// <see cref="CheckInterval"/> bumped by the next-check date the customer holds.</summary>
    public static TimeSpan ComputeNextWait(CallHomeContext ctx, int consecutiveFailures, DateTimeOffset nowUtc)
        => NeedsActivation(ctx) ? ActivationRetryWait(consecutiveFailures) : ComputeWait(ctx.NextCheckAfterUtc, nowUtc);

    /// <summary>Translate a (possibly absent, possibly past/future) next-check date
    /// into the next call-home wait. Pure + exposed for testing.
    /// Absent or nearer than the routine cadence → routine cadence. Far-future date →
    /// capped at <see cref="MaxInterval"/>.</summary>
    public static TimeSpan ComputeWait(DateTimeOffset? nextCheckAfterUtc, DateTimeOffset nowUtc)
    {
        // The routine cadence is the floor: a next-check date that is absent, in the past or
        // sooner than seven days still waits seven days.
        var wait = CheckInterval;
        if (nextCheckAfterUtc is { } t)
        {
            var until = t - nowUtc;
            if (until > wait) wait = until;
        }
        // For example, a date 90 days out yields 30 days, and one 12 days out yields 12 days.
        return wait > MaxInterval ? MaxInterval : wait;
    }

    /// <summary>
    /// Deactivation runs before the base stop so the hub is told even while the loop is being
    /// cancelled; a failure is only logged and never blocks shutdown.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Best-effort: tell the hub this installation is going away.
        try { await callHome.DeactivateAsync(cancellationToken); }
        catch (Exception ex) { log.LogWarning(ex, "Deactivate-on-shutdown failed"); }
        await base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Gives the rest of startup a beat to settle before the first hub I/O.
        // An activation-pending server uses the shorter delay — it's just waiting
        // on the hub.
        var settleDelay = StartupDelay;
        // Any failure reading the context here just keeps the longer delay; only cancellation ends
        // the service.
        try
        {
            if (NeedsActivation(await license.GetCallHomeContextAsync(ct))) settleDelay = StartupDelayNotActivated;
        }
        catch (OperationCanceledException) { return; }
        catch { /* settle time doesn't matter — the loop below has its own error handling */ }

        try { await Task.Delay(settleDelay, ct); }
        catch (OperationCanceledException) { return; }

        // Drives the activation backoff. Resets only on an attempt that leaves the
        // server out of an activation-blocked state — a throwing attempt is a failure too.
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            TimeSpan wait;
            try
            {
                await callHome.SyncAsync(ct);

                // Re-evaluate the state after the sync to pick the next-check delay.
                var ctx = await license.GetCallHomeContextAsync(ct);
                // Consecutive failures count attempts that still leave activation blocked; any
                // attempt that clears it resets the count to zero.
                failures = NeedsActivation(ctx) ? failures + 1 : 0;
                wait = ComputeNextWait(ctx, failures, clock.GetUtcNow());
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Unexpected failure: log it with the stack, then retry on the backoff.
                log.LogError(ex, "Call-home loop iteration failed — retrying");
                // A thrown attempt always uses the activation backoff, even for an activated
                // server, so a hub outage is retried within an hour rather than after the routine
                // cadence.
                failures++;
                wait = ActivationRetryWait(failures);
            }
            // Cancellation during the wait ends the loop cleanly instead of surfacing as an error.
            try { await Task.Delay(wait, ct); }
            catch (OperationCanceledException) { break; }
        }
    }
}
