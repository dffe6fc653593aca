/*
 * Runs a background loop that waits two minutes after start, then sweeps every twelve hours,
 * applying per-provider lifecycle rules to externally provisioned admin users. Each sweep opens
 * its own DI scope and database context and reads the providers that have lifecycle handling
 * enabled. It disables stale non-local users and saves, then deletes long-disabled non-local users
 * and saves again. A running count of active admins is shared by all providers, so the disable
 * pass stops before the last one.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

// Periodically works out which externally provisioned (non-local) users are stale and disables
// them; a second pass deletes users that have been disabled for long enough.
//
// Everything is per provider, so every sweep below filters to the providers that have the
// relevant lifetime turned on before it runs any query.
public sealed class UserLifecycleService : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeProvider _clock;
    private readonly ILogger<UserLifecycleService> _log;

    public UserLifecycleService(IServiceScopeFactory scopeFactory, TimeProvider clock,
        ILogger<UserLifecycleService> log)
    {
        _scopeFactory = scopeFactory;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// A failed sweep is logged and the loop keeps its twelve-hour cadence. Only cancellation of
    /// ct, during a delay or inside a sweep, ends the loop. A cancellation exception not caused by
    /// ct falls through to the general handler and is logged.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Give the host a moment to settle before the first sweep.
        try { await Task.Delay(StartupDelay, _clock, ct); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try { await RunOnceAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogError(ex, "User lifecycle sweep failed");
            }

            try { await Task.Delay(Interval, _clock, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Can also be called directly, and returns how many users this call disabled and deleted. The
    /// context comes from a fresh scope that is disposed when the method returns.
    /// </summary>
    public async Task<(int Disabled, int Deleted)> RunOnceAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();

        var providers = await db.SsoProviderConfigs.Where(p => p.UserLifecycleEnabled)
            .Select(p => new
            {
                p.Id,
                p.DisableAfterInactiveDays,
                p.DeleteAfterDisabledDays,
            }).ToListAsync(ct);
        // With no lifecycle-enabled provider, nothing else is queried and (0, 0) is returned.
        if (providers.Count == 0) return (0, 0);

        var now = _clock.GetUtcNow();
        var disabled = 0;
        var deleted = 0;

        // All enabled administrators, counted so that disabling stale accounts can never take
        // the last active admin with it.
        var enabledAdminsForProvider = await db.AdminUsers.CountAsync(u => u.IsActive
            && u.Role == AdminRole.Admin, ct);

        // --- Disable inactive non-local accounts ---
        foreach (var provider in providers.Where(p => p.DisableAfterInactiveDays > 0))
        {
            var inactiveCutoff = now.AddDays(-provider.DisableAfterInactiveDays);

            var stale = await db.AdminUsers
                .Where(u => u.IsActive && !u.IsLocal && u.ProviderId == provider.Id)
                .ToListAsync(ct);

            foreach (var user in stale)
            {
                // Users who never signed in are measured from their creation time. With 30 days, a
                // last use exactly 30 days ago equals the cutoff and is disabled; only a later one
                // is skipped.
                var lastUse = user.LastLoginAt ?? user.CreatedAt;
                if (lastUse > inactiveCutoff) continue;

                // The count covers every active admin, whether local or from any provider. It is
                // decremented on each disable, so it carries across provider iterations within one
                // sweep.
                if (user.Role == AdminRole.Admin && enabledAdminsForProvider <= 1)
                {
                    _log.LogWarning(
                        "Lifecycle: NOT disabling {Upn} - it is the last active admin. Inactive since {Last:u}",
                        user.Upn, lastUse);
                    continue;
                }

                user.IsActive = false;
                user.DisabledAtUtc = now;
                // Produces "No sign-in for 1 day" for one day, or "No sign-in for 30 days" for
                // thirty.
                user.DisabledReason =
                    $"No sign-in for {provider.DisableAfterInactiveDays} day{(provider.DisableAfterInactiveDays == 1 ? "" : "s")}";
                if (user.Role == AdminRole.Admin) enabledAdminsForProvider--;
                disabled++;
                _log.LogWarning("Lifecycle: disabled {Upn} (last sign-in {Last:u})", user.Upn, lastUse);
            }
        }
        // Saved before the delete pass. Users disabled just now carry DisabledAtUtc = now, which
        // is later than any cutoff with a positive day count, so they are never deleted in the
        // same sweep.
        if (disabled > 0) await db.SaveChangesAsync(ct);

        // --- Delete accounts that have stayed disabled long enough ---
        foreach (var provider in providers.Where(p => p.DeleteAfterDisabledDays > 0))
        {
            var deleteCutoff = now.AddDays(-provider.DeleteAfterDisabledDays);

            var expired = await db.AdminUsers
                .Where(u => !u.IsActive && !u.IsLocal
                         && u.DisabledAtUtc != null && u.DisabledAtUtc <= deleteCutoff
                         && u.ProviderId == provider.Id)
                .ToListAsync(ct);

            foreach (var user in expired)
            {
                db.AdminUsers.Remove(user);
                deleted++;
                _log.LogWarning(
                    "Lifecycle: deleted {Upn}, disabled since {Since:u}. It can be provisioned again by signing in through the identity provider",
                    user.Upn, user.DisabledAtUtc);
            }
        }
        // All removals are committed in one save. If it throws, the deletions stay unsaved while
        // the disables saved earlier remain.
        if (deleted > 0) await db.SaveChangesAsync(ct);

        if (disabled > 0 || deleted > 0)
        {
            _log.LogInformation("User lifecycle sweep: {Disabled} disabled, {Deleted} deleted",
                disabled, deleted);
        }
        return (disabled, deleted);
    }
}
