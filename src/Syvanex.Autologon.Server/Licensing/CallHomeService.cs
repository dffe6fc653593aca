using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using Syvanex.Autologon.Licensing.Client;

namespace Syvanex.Autologon.Server.Licensing;

/// <summary>
/// LicenseGate call-home: activates the installed licence into the cache and heartbeats
/// it. Drives <see cref="LicenseService"/>'s cache methods.
/// </summary>
public sealed class CallHomeService
{
    public const string HttpClientName = "licensegate";

    /// <summary>
    /// Minimum gap between two throttled log entries with the same failure key.
    /// </summary>
    public static readonly TimeSpan FailureLogInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// <see cref="DeactivateAsync"/>'s database wait ceiling. DeactivateAsync can run during
    /// host shutdown, when the database may be unreachable and a connect would otherwise wait
    /// for the full connect timeout. Five seconds costs nothing when the database is reachable
    /// and never stalls shutdown when it is not.
    /// </summary>
    public static readonly TimeSpan ShutdownDbTimeout = TimeSpan.FromSeconds(5);

    private readonly LicenseService license;
    private readonly IHttpClientFactory httpFactory;
    private readonly TimeProvider clock;
    private readonly ILogger<CallHomeService> log;
    /// <summary>
    /// Guards _lastFailureLog, because syncs can run concurrently.
    /// </summary>
    private readonly object _logGate = new();

    /// <summary>
    /// Last failure-log time per failure signature (when <c>throttle</c> is passed):
    /// at most one line per signature per <see cref="FailureLogInterval"/>.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastFailureLog = new();

    public CallHomeService(
        LicenseService license,
        IHttpClientFactory httpFactory,
        TimeProvider clock,
        ILogger<CallHomeService> log)
    {
        this.license = license;
        this.httpFactory = httpFactory;
        this.clock = clock;
        this.log = log;
    }

    /// <summary>
    /// Logs a call-home failure at <paramref name="level"/>. With <paramref name="throttle"/>,
    /// at most one entry per failure signature per <see cref="FailureLogInterval"/>.
    /// </summary>
    private void LogFailure(
        bool throttle, LogLevel level, string key, string message, params object[] args)
    {
        // The key is checked and the timestamp recorded under one lock, so concurrent syncs cannot
        // both log the same signature. Example: a failure logged at 10:00 is suppressed at 10:59
        // and logged again at 11:00.
        if (throttle)
        {
            var now = clock.GetUtcNow();
            lock (_logGate)
            {
                if (_lastFailureLog.TryGetValue(key, out var last) &&
                    now - last < FailureLogInterval)
                    return;
                _lastFailureLog[key] = now;
            }
        }
        log.Log(level, message, args);
    }

    /// <summary>Activate or heartbeat as appropriate. True when the cache now holds a valid authorization.</summary>
    public async Task<bool> SyncAsync(CancellationToken ct = default)
        => (await SyncDetailedAsync(ct)).Refreshed;

    /// <summary>
    /// Like <see cref="SyncAsync"/>, plus WHY it failed — an operator gets an actionable
    /// message instead of a bare failure.
    /// </summary>
    public async Task<SyncResult> SyncDetailedAsync(CancellationToken ct = default)
    {
        var ctx = await license.GetCallHomeContextAsync(ct);
        if (ctx.License == null)
            return new SyncResult(false, "No license installed.");

        var result = await ExchangeAsync(ctx, ct);
        // Passing null on success records the attempt without a failure reason.
        license.NoteCallHomeAttempt(result.Refreshed ? null : result.Failure);
        return result;
    }

    private async Task<SyncResult> ExchangeAsync(CallHomeContext ctx, CancellationToken ct)
    {
        var http = httpFactory.CreateClient(HttpClientName);
        var client = new CallHomeClient(http, license.ProductId);
        // "D" gives the hyphenated GUID form, the same form the Site ID comparison in
        // ActivateAsync expects.
        var siteId = ctx.SiteId.ToString("D");

        try
        {
            // Activation runs whenever there is no activation id, a pending activation, or no
            // cached authorization; a heartbeat needs all three in place, because it sends the
            // activation id and only refreshes an existing authorization.
            var refreshed = (ctx.ActivationId == null || ctx.Pending || !ctx.HasAuthorization)
                ? await ActivateAsync(client, ctx, siteId, ct)
                : await HeartbeatAsync(client, ctx, siteId, ct);

            return refreshed
                ? new SyncResult(true)
                : new SyncResult(false, "The licensing server's reply could not be verified (see the server log).");
        }
        catch (CallHomeException ex)
        {
            await HandleErrorAsync(ex, ctx.HasAuthorization, ct);
            return new SyncResult(false, ex.Message, ex.IsTransient);
        }
    }

    /// <summary>
    /// Outcome of a sync: <c>Refreshed</c> = the cache now holds a valid authorization; on
    /// failure, <c>Failure</c> carries an operator-facing reason, and <c>Transient</c>
    /// distinguishes "the HTTP hop failed" from "the exchange itself was rejected".
    /// </summary>
    public sealed record SyncResult(bool Refreshed, string? Failure = null, bool Transient = false);

    private async Task<bool> ActivateAsync(
        CallHomeClient client, CallHomeContext ctx, string siteId, CancellationToken ct)
    {
        var nonce = Nonce.New();
        var instance = new InstanceInfo(
            Environment.MachineName,
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
            RuntimeInformation.OSDescription);

        var result = await client.ActivateAsync(
            ctx.License!.RawToken, siteId, ctx.InstanceId, instance, nonce, ct);

        // The fresh nonce goes into the verification, so a replayed reply from an earlier exchange
        // fails here even when its signature is valid.
        if (!AuthorizationToken.TryVerify(result.Token, license.ProductId, nonce, clock.GetUtcNow(),
                out var claims, out var verifyError, license.VerificationKeys))
        {
            // Throttled only when there is no authorization yet, because then every sync retries
            // activation and would log the same error again; with an authorization the failure is
            // rare enough to log each time.
            LogFailure(!ctx.HasAuthorization, LogLevel.Error, "verify:" + verifyError,
                "Activation token failed verification ({Error}) — staying pending", verifyError);
            await license.MarkPendingActivationAsync(ct);
            return false;
        }
        // The signature check proves who issued the token, not which install it belongs to, so a
        // valid token bound to another Site ID is still rejected. Site IDs are "D"-format GUIDs,
        // so case is ignored.
        if (!string.Equals(claims!.SiteId, siteId, StringComparison.OrdinalIgnoreCase))
        {
            LogFailure(!ctx.HasAuthorization, LogLevel.Error, "sitebound",
                "Activation bound to a different Site ID ({Bound} vs {Ours}) — treating as mismatch",
                claims.SiteId, siteId);
            await license.MarkBlockedAsync("site_mismatch: activation returned a different Site ID", ct);
            return false;
        }

        await license.ApplyAuthorizationAsync(claims, ct);
        log.LogInformation("License activated with LicenseGate: activation {ActivationId}, status {Status}, {Seats} seats",
            claims.ActivationId, claims.StatusRaw, claims.MaxAgents);
        return true;
    }

    private async Task<bool> HeartbeatAsync(
        CallHomeClient client, CallHomeContext ctx, string siteId, CancellationToken ct)
    {
        var nonce = Nonce.New();
        var result = await client.HeartbeatAsync(
            ctx.License!.LicenseId, siteId, ctx.ActivationId!, ctx.InstanceId, nonce, ct);

        // On failure the cache is left as it is and only a warning is logged; unlike activation,
        // nothing is marked pending.
        if (!AuthorizationToken.TryVerify(result.Token, license.ProductId, nonce, clock.GetUtcNow(),
                out var claims, out var verifyError, license.VerificationKeys))
        {
            // A heartbeat token that fails verification is NOT a revocation — keep the cache.
            log.LogWarning("Heartbeat token failed verification ({Error}) — keeping existing cache", verifyError);
            return false;
        }

        await license.ApplyAuthorizationAsync(claims!, ct);
        log.LogDebug("Heartbeat OK: status {Status}, notAfter {NotAfter:u}", claims.StatusRaw, claims.NotAfterUtc);
        return true;
    }

    private async Task HandleErrorAsync(CallHomeException ex, bool hadAuthorization, CancellationToken ct)
    {
        // Transient errors leave an existing authorization and its grace period alone; only an
        // install with nothing cached is moved back to pending, so the next sync tries activation
        // again.
        if (ex.IsTransient)
        {
            // Keep the existing cache/grace.
            if (!hadAuthorization) await license.MarkPendingActivationAsync(ct);
            // The throttle key includes the message, so two different transient failures are each
            // logged once per interval, while a repeat of the same one is suppressed.
            LogFailure(!hadAuthorization, LogLevel.Warning, ex.Code + ":" + ex.Message,
                "Call-home transient failure ({Code}): {Message}", ex.Code, ex.Message);
            return;
        }

        // LicenseGate distinguishes "subscription lapsed, key still good" (error=expired)
        // from a dead key.
        if (ex.Code == "expired")
        {
            await license.MarkExpiredAsync(ex.Message, ct);
            LogFailure(!hadAuthorization, LogLevel.Warning, "expired",
                "LicenseGate reports the subscription expired ({Message}) — falling back to the licence end date (grace, then Free)",
                ex.Message);
            return;
        }

        // Revoked / site mismatch / seat limit / gone / not found: block this install.
        if (ex.IsRevoked || ex.IsSiteMismatch || ex.IsSeatLimit
            || ex.Status == System.Net.HttpStatusCode.Gone
            || ex.Status == System.Net.HttpStatusCode.NotFound)
        {
            await license.MarkBlockedAsync($"{ex.Code}: {ex.Message}", ct);
            LogFailure(!hadAuthorization, LogLevel.Error, ex.Code + ":" + ex.Message,
                "Call-home rejected this install ({Code}): {Message} — running as Free", ex.Code, ex.Message);
            return;
        }

        // Unknown code: treat conservatively — do not assume revocation on an unrecognised reply.
        LogFailure(!hadAuthorization, LogLevel.Error, ex.Code + ":" + ex.Message,
            "Call-home error ({Code}): {Message}", ex.Code, ex.Message);
        if (!hadAuthorization) await license.MarkPendingActivationAsync(ct);
    }

    /// <summary>
    /// Best-effort deactivate — frees the seat on LicenseGate so it can be reused elsewhere.
    /// <para>
    /// The database read is bounded by <see cref="ShutdownDbTimeout"/>; when the database cannot
    /// answer in time we deactivate with the activation snapshot last read
    /// (<see cref="LicenseService.LastCallHomeContext"/>).
    /// </para>
    /// </summary>
    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        CallHomeContext ctx;
        try
        {
            // Linked to the caller's token, so shutdown cancellation still wins; the five-second
            // ceiling only shortens the database read.
            using var dbWait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            dbWait.CancelAfter(ShutdownDbTimeout);
            ctx = await license.GetCallHomeContextAsync(dbWait.Token);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            var cached = license.LastCallHomeContext;
            if (cached == null)
            {
                log.LogWarning(
                    "Deactivation skipped: the database is unavailable ({Error}) and no activation has been read since start",
                    ex.Message);
                return;
            }

            log.LogInformation(
                "Database unavailable at shutdown ({Error}); deactivating with the activation last read",
                ex.Message);
            ctx = cached;
        }
        // There is nothing to release without both a licence and an activation id.
        if (ctx.License == null || ctx.ActivationId == null) return;

        var http = httpFactory.CreateClient(HttpClientName);
        var client = new CallHomeClient(http, license.ProductId);
        try
        {
            // The caller's token is used here, not dbWait, so the five-second database ceiling
            // does not cut the network call short.
            var r = await client.DeactivateAsync(
                ctx.License.LicenseId, ctx.ActivationId, ctx.SiteId.ToString("D"), Nonce.New(), ct);
            log.LogInformation("Deactivated with LicenseGate (status {Status})", r.Status);
            try
            {
                // The local record is updated only after LicenseGate confirms, so a failed call
                // leaves the activation recorded and it can be retried.
                await license.MarkDeactivatedAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The seat is released with LicenseGate regardless.
                log.LogWarning("Deactivated, but could not record it locally: {Error}", ex.Message);
            }
        }
        catch (CallHomeException ex)
        {
            // Only CallHomeException is caught here; other exceptions from the call reach the
            // caller.
            log.LogWarning("Deactivation failed ({Code}): {Message}", ex.Code, ex.Message);
        }
    }
}

/// <summary>
/// Operator-facing licensing status snapshot.
/// </summary>
public sealed record CallHomeSnapshot
{
    public required ActivationStatus Status { get; init; }
    public required int MaxAgents { get; init; }
    public required DateTimeOffset LastCallHomeUtc { get; init; }
    public DateTimeOffset? LicenseExpiresAtUtc { get; init; }
    public string Tier { get; init; } = "";
}
