/*
 * Keeps the server's license state by joining a license token read from a local file with an
 * activation record in a single database row, and turns the two into a cached status that decides
 * which enrolled agents are licensed. Status reads go through a 30-second cache guarded by a
 * semaphore, and every method that changes the activation or call-home state clears that cache
 * afterwards. The call-home flow reads a context, then reports its result through one of the Mark,
 * Apply or Note methods. A persisted time watermark stops license math from running on a clock
 * that was moved backwards.
 */
using System.Collections.Frozen;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Syvanex.Autologon.Licensing.Client;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Licensing;

/// <summary>
/// Server-side license state and verification. The verified license file and the activation /
/// call-home state are kept apart and joined only when the status is computed.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// A computed status is reused for this long; Invalidate forces a fresh computation sooner.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The time watermark is written to the database only after it has moved past the stored value
    /// by more than this, which limits writes to roughly one every five minutes.
    /// </summary>
    private static readonly TimeSpan MaxSeenPersistInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A blocked reason that starts with this text means a license that was once activated has
    /// expired, so ComputeStatusAsync resolves the status offline from the file instead of blocking
    /// it.
    /// </summary>
    public const string ExpiredReasonPrefix = "expired:";

    private readonly ILogger<LicenseService> _log;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeProvider _clock;
    private readonly string _licensePath;
    private readonly string _productId;
    private readonly IReadOnlyList<JwtVerifier.PinnedKey> _keys;
    /// <summary>
    /// Guards only the pair _lastAttemptUtc and _lastError, so a status never reads the time of one
    /// attempt together with the error of another.
    /// </summary>
    private readonly object _attemptLock = new();
    /// <summary>
    /// Lets only one status computation run at a time; it is separate from _attemptLock because it
    /// is held across awaits.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    private DateTimeOffset? _lastAttemptUtc;
    private string? _lastError;

    private LicenseStatus? _cached;
    private DateTimeOffset _cachedAtUtc;

    /// <summary>
    /// Volatile because call-home code writes it and other threads read it through
    /// LastCallHomeContext without a lock.
    /// </summary>
    private volatile CallHomeContext? _lastCallHomeContext;

    public string ProductId => _productId;
    public IReadOnlyList<JwtVerifier.PinnedKey> VerificationKeys => _keys;
    public TimeSpan AgentFailSafeWindow { get; }

    public LicenseService(
        ILogger<LicenseService> log,
        IConfiguration config,
        IServiceScopeFactory scopeFactory,
        TimeProvider? clock = null,
        IReadOnlyList<JwtVerifier.PinnedKey>? verificationKeys = null)
    {
        _log = log;
        _scopeFactory = scopeFactory;
        _clock = clock ?? TimeProvider.System;
        _keys = verificationKeys;

        // With no configured directory, the license file sits in a license-data folder under the
        // application base directory.
        var dataDir = config["License:DataDir"]
                      ?? Path.Combine(AppContext.BaseDirectory, "license-data");
        _licensePath = Path.Combine(dataDir, "license.dat");
        _productId = config["Licensing:ProductId"] ?? "syvanex-autologon";
        // Zero, a negative number or a missing setting all fall back to the LicenseMath default;
        // for example, 30 gives a 30-minute window.
        var failSafeMinutes = config.GetValue("License:AgentFailSafeMinutes", 0);
        AgentFailSafeWindow = failSafeMinutes > 0
            ? TimeSpan.FromMinutes(failSafeMinutes)
            : LicenseMath.AgentFailSafeWindow;
    }

    /// <summary>
    /// Double-checked cache: the first test runs without the lock so cache hits cost nothing, and
    /// the second test under the lock stops callers that queued behind a running computation from
    /// computing again.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var cached = _cached;
        // The cache is fresh only while less than CacheTtl has passed; a value exactly 30 seconds
        // old is recomputed.
        if (cached is not null && _clock.GetUtcNow() - _cachedAtUtc < CacheTtl) return cached;
        await _lock.WaitAsync(ct);
        try
        {
            if (_cached is not null && _clock.GetUtcNow() - _cachedAtUtc < CacheTtl) return _cached;
            var status = await ComputeStatusAsync(ct);
            _cached = status;
            _cachedAtUtc = _clock.GetUtcNow();
            return status;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// The agent gate: the licensed set is the first EnforcementLimit allow-listed, enrolled agents
    /// ordered by (EnrolledAt, Id).
    /// </summary>
    public async Task<bool> IsAgentLicensedAsync(Guid agentId, CancellationToken ct = default)
    {
        var status = await GetStatusAsync(ct);
        if (status.IsAgentLicensed(agentId)) return true;
        // An agent that is already known but not licensed gets a quick no, so only an agent
        // missing from the snapshot can force a recompute.
        if (status.KnownAgentIds.Contains(agentId)) return false;
        // Unknown agent → possibly enrolled after the cached snapshot was taken; re-compute once.
        Invalidate();
        status = await GetStatusAsync(ct);
        return status.IsAgentLicensed(agentId);
    }

    /// <summary>
    /// Admin install: only a fully-verifying token is persisted. A successful install drops any previous
    /// activation / authorization and blocked state and requests an immediate call-home.
    /// </summary>
    public async Task<LicenseStatus> InstallLicenseAsync(string token, string uploadedBy, CancellationToken ct = default)
    {
        // A token that fails validation is neither written nor recorded, and the caller gets the
        // validator's error message as an ArgumentException.
        if (!LicenseToken.TryValidate(token, _productId, _clock.GetUtcNow(), out var claims, out var error, _keys))
            throw new ArgumentException(error);
        // The file bytes and the stored hash both come from the verified claims' raw token, not
        // from the string the caller passed in.
        token = claims.RawToken;

        // The directory is created on first install; CreateDirectory does nothing if it already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_licensePath)!);
        await File.WriteAllBytesAsync(_licensePath, Protect(Encoding.UTF8.GetBytes(token)), ct);

        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            // Turns off every active license row before adding the new one, so at most one row is
            // active after the save.
            var existing = await db.Licenses.Where(l => l.IsActive).ToListAsync(ct);
            foreach (var l in existing) l.IsActive = false;
            db.Licenses.Add(new License
            {
                Id = Guid.NewGuid(),
                LicenseId = claims.LicenseId,
                Customer = claims.Customer,
                MaxAgents = claims.MaxAgents,
                IssuedAtUtc = claims.IssuedAtUtc,
                SubscriptionExpiryUtc = claims.SubscriptionExpiryUtc,
                UploadedAtUtc = _clock.GetUtcNow(),
                UploadedBy = uploadedBy,
                IsActive = true,
                TokenSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant()
            });

            var state = await EnsureStateAsync(db, ct);
            // Fresh install → drop any stale activation / authorization from a previous one.
            state.ActivationId = null;
            state.AuthorizationToken = null;
            state.LastCallHomeUtc = null;
            state.CallHomeBlockedReason = null;
            // Setting pending makes the next call-home run activate the new license at once.
            state.CallHomePending = true;
            await db.SaveChangesAsync(ct);
        }

        _log.LogInformation("License installed by {User}: {LicenseId} for {Customer}, {Seats} seats, expires {Expiry:u}",
            uploadedBy, claims.LicenseId, claims.Customer, claims.MaxAgents, claims.SubscriptionExpiryUtc);

        // Drops the cache so the returned status already reflects the new license instead of a
        // snapshot up to 30 seconds old.
        Invalidate();
        return await GetStatusAsync(ct);
    }

    /// <summary>
    /// Only clears the reference; the next GetStatusAsync computes a new status, and a reader
    /// already holding the old one keeps it.
    /// </summary>
    public void Invalidate() => _cached = null;

    /// <summary>
    /// Context for one call-home attempt: the verified license file plus the stored activation state.
    /// </summary>
    public async Task<CallHomeContext> GetCallHomeContextAsync(CancellationToken ct = default)
    {
        // A missing or invalid file gives a null License here, and the file error is dropped; the
        // context still carries the site and instance ids.
        var (license, _) = LoadAndVerifyLicenseFile();
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var state = await EnsureStateAsync(db, ct);
        await db.SaveChangesAsync(ct);

        DateTimeOffset? nextCheckAfterUtc = null;
        var hasAuthorization = false;
        var token = state.AuthorizationToken;
        // A stored authorization that no longer verifies counts as absent, leaving
        // HasAuthorization false and NextCheckAfterUtc null.
        if (token is not null
            && AuthorizationToken.TryReadCached(token, _productId, out var auth, out _, _keys))
        {
            hasAuthorization = true;
            nextCheckAfterUtc = auth.NextCheckAfterUtc;
        }

        var ctx = new CallHomeContext
        {
            SiteId = state.SiteId,
            InstanceId = ComputeInstanceId(state.SiteId),
            License = license,
            ActivationId = state.ActivationId,
            Pending = state.CallHomePending,
            HasAuthorization = hasAuthorization,
            NextCheckAfterUtc = nextCheckAfterUtc
        };
        // Remembered so ApplyAuthorizationAsync can patch it and other components can read the
        // latest context without touching the database.
        _lastCallHomeContext = ctx;
        return ctx;
    }

    /// <summary>The most recently computed context (from <see cref="GetCallHomeContextAsync"/>); null before the first.</summary>
    public CallHomeContext? LastCallHomeContext => _lastCallHomeContext;

    /// <summary>
    /// Persist a verified signed authorization: store the activation id and token, clear the pending and
    /// blocked state and advance the server-time watermarks.
    /// </summary>
    public async Task ApplyAuthorizationAsync(
        AuthorizationClaims auth,
        CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var state = await EnsureStateAsync(db, ct);
        state.ActivationId = auth.ActivationId;

        // Copies the remembered context with the new activation, so readers see the activated
        // state before the next context is built.
        if (_lastCallHomeContext is { } ctx)
        {
            _lastCallHomeContext = ctx with { ActivationId = auth.ActivationId, Pending = false, HasAuthorization = true };
        }

        state.AuthorizationToken = auth.RawToken;
        state.LastCallHomeUtc = _clock.GetUtcNow();
        state.CallHomePending = false;
        state.CallHomeBlockedReason = null;
        // The authorization's issue time is server time, so it also pushes the local watermark
        // forward. For example, if a server iat of 12:00 arrives while MaxSeen is 11:00,
        // ResolveEffectiveNow will treat any local clock earlier than 12:00 as 12:00.
        state.MaxServerIatUtcTicks = Math.Max(state.MaxServerIatUtcTicks, auth.IssuedAtUtc.UtcTicks);
        state.MaxSeenUtcTicks = Math.Max(state.MaxSeenUtcTicks, auth.IssuedAtUtc.UtcTicks);

        await db.SaveChangesAsync(ct);
        Invalidate();
    }

    /// <summary>Request a call-home on the next run.</summary>
    public async Task MarkPendingActivationAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        (await EnsureStateAsync(db, ct)).CallHomePending = true;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Record the time and error of the last call-home attempt.</summary>
    public void NoteCallHomeAttempt(string? error)
    {
        // Kept in memory only, so a restart loses the last attempt and its error.
        lock (_attemptLock)
        {
            _lastAttemptUtc = _clock.GetUtcNow();
            _lastError = error;
        }
        // Invalidated so the next status shows this attempt and its error.
        Invalidate();
    }

    /// <summary>Blocked / not-applicable exchange result: drop the trusted authorization and cache the reason.</summary>
    public async Task MarkBlockedAsync(string? reason, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var state = await EnsureStateAsync(db, ct);
        // Clears the authorization and its time; with no snapshot, ComputeStatusAsync then applies
        // the blocked reason.
        state.ActivationId = null;
        state.AuthorizationToken = null;
        state.LastCallHomeUtc = null;
        state.CallHomePending = false;
        state.CallHomeBlockedReason = reason;
        await db.SaveChangesAsync(ct);
        Invalidate();
    }

    /// <summary>
    /// Expired license reported by the licensing service. An install that was activated keeps the
    /// <see cref="ExpiredReasonPrefix"/> reason so the status resolves offline from the file; otherwise
    /// the reason is a plain block.
    /// </summary>
    public async Task MarkExpiredAsync(string message, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var state = await EnsureStateAsync(db, ct);
        // The install counts as activated if a stored authorization still verifies, or if an
        // earlier expiry already recorded the expired-prefix reason, so a repeated expiry report
        // keeps the offline path.
        var wasActivated = (state.AuthorizationToken is { } token
                            && AuthorizationToken.TryReadCached(token, _productId, out _, out _, _keys))
                           || (state.CallHomeBlockedReason?.StartsWith(ExpiredReasonPrefix, StringComparison.Ordinal) ?? false);
        state.ActivationId = null;
        state.AuthorizationToken = null;
        state.LastCallHomeUtc = null;
        state.CallHomePending = false;
        // Example: message "x" gives "expired: x", which starts with ExpiredReasonPrefix and
        // resolves offline; "license expired: x" does not start with it and goes to the Free block
        // instead.
        state.CallHomeBlockedReason = wasActivated
            ? "expired: " + message
            : "license expired: " + message;
        await db.SaveChangesAsync(ct);
        Invalidate();
    }

    /// <summary>Deactivated by the licensing service: drop the activation id and request a new call-home.</summary>
    public async Task MarkDeactivatedAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var state = await EnsureStateAsync(db, ct);
        // Keeps the authorization token and the last call-home time, unlike MarkBlockedAsync, so
        // the cached snapshot stays in force until the new call-home runs.
        state.ActivationId = null;
        state.CallHomePending = true;
        await db.SaveChangesAsync(ct);
        Invalidate();
    }

    /// <summary>Clear the stored activation and authorization.</summary>
    public async Task ClearActivationAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var state = await EnsureStateAsync(db, ct);
        state.ActivationId = null;
        state.AuthorizationToken = null;
        state.LastCallHomeUtc = null;
        // The blocked reason is left as it is here, unlike in the other reset methods.
        state.CallHomePending = false;
        await db.SaveChangesAsync(ct);
        Invalidate();
    }

    private async Task<LicenseStatus> ComputeStatusAsync(CancellationToken ct)
    {
        var (license, fileError) = LoadAndVerifyLicenseFile();
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var state = await EnsureStateAsync(db, ct);
        // Must run before the watermark is persisted, because the effective time it returns is the
        // value that gets stored.
        var (effectiveNow, clockTamperSuspected) = ResolveEffectiveNow(state);

        CallHomeSnapshot? snapshot = null;
        string? callHomeStatus = null;
        // A snapshot needs both a stored authorization and a call-home time; if either is missing,
        // the install is treated as not activated.
        if (state.AuthorizationToken is { } token && state.LastCallHomeUtc is { } lastCallHomeUtc)
        {
            if (AuthorizationToken.TryReadCached(token, _productId, out var auth, out var err, _keys))
            {
                callHomeStatus = auth.StatusRaw;
                snapshot = new CallHomeSnapshot
                {
                    Status = auth.Status,
                    MaxAgents = auth.MaxAgents,
                    LastCallHomeUtc = lastCallHomeUtc,
                    LicenseExpiresAtUtc = auth.LicenseExpiresAtUtc,
                    Tier = auth.Tier
                };
            }
            else
            {
                _log.LogWarning("Cached authorization token failed re-verification ({Error}) — treating the install as not activated", err);
            }
        }

        // Saves the watermark with the effective time, which is never behind the stored one, so
        // the stored value can only go up.
        await PersistWatermarkIfAdvancedAsync(db, state, effectiveNow, ct);

        var computation = LicenseMath.Resolve(license, snapshot, effectiveNow);
        // A blocked reason only matters when no valid snapshot exists; a verified authorization
        // overrides it.
        if (snapshot is null && state.CallHomeBlockedReason is { } blockedReason)
        {
            // An expired reason with no readable license file falls through to the Free block
            // below.
            if (license is not null && blockedReason.StartsWith(ExpiredReasonPrefix, StringComparison.Ordinal))
            {
                callHomeStatus ??= "expired";
                computation = LicenseMath.ResolveOffline(license, effectiveNow, blockedReason);
            }
            else
            {
                callHomeStatus ??= "blocked";
                // A blocked install is forced down to the Free tier with fixed limits, and it
                // reports that activation is needed only when a license file is present.
                computation = new LicenseComputation
                {
                    Tier = LicenseTier.Free,
                    SeatLimit = 5,
                    EnforcementLimit = 5,
                    SubscriptionExpiryUtc = license?.SubscriptionExpiryUtc,
                    Reason = blockedReason,
                    ActivationRequired = license is not null
                };
            }
        }

        DateTimeOffset? lastAttemptUtc;
        string? lastError;
        lock (_attemptLock)
        {
            lastAttemptUtc = _lastAttemptUtc;
            lastError = _lastError;
        }

        // Enrollment time, not checkin churn, is the key: a chatty agent can't keep an older agent out
        // of the licensed set.
        var ranked = await db.Agents.Where(a => a.IsAllowListed && a.EnrollmentState == AgentEnrollmentState.Enrolled)
            .Select(a => new { a.Id, a.EnrolledAt }).ToListAsync(ct);
        // EnrolledAt and then Id give a total order, so ties in enrollment time always resolve the
        // same way between computations.
        var ordered = ranked
            .OrderBy(a => a.EnrolledAt).ThenBy(a => a.Id)
            .ToList();
        // The first EnforcementLimit agents in order are licensed. For example, with SeatLimit 10,
        // EnforcementLimit 12 and 15 agents, positions 0 to 11 are licensed and positions 12 to 14
        // are not.
        var licensedIds = new HashSet<Guid>(ordered.Take(computation.EnforcementLimit).Select(a => a.Id));
        // Overage is the band from SeatLimit up to EnforcementLimit; in the example above that is
        // positions 10 and 11. If EnforcementLimit is no larger than SeatLimit, Take gets zero or
        // less and the set comes out empty.
        var overageIds = new HashSet<Guid>(ordered
            .Skip(computation.SeatLimit)
            .Take(computation.EnforcementLimit - computation.SeatLimit)
            .Select(a => a.Id));

        var status = new LicenseStatus
        {
            Tier = computation.Tier,
            LicenseId = license?.LicenseId,
            Customer = license?.Customer,
            SeatLimit = computation.SeatLimit,
            EnforcementLimit = computation.EnforcementLimit,
            SubscriptionExpiryUtc = computation.SubscriptionExpiryUtc,
            GraceEndsUtc = computation.GraceEndsUtc,
            ActiveAgentCount = ordered.Count,
            LicensedAgentIds = licensedIds,
            OverageAgentIds = overageIds,
            KnownAgentIds = new HashSet<Guid>(ordered.Select(a => a.Id)),
            LicenseFileError = fileError,
            EffectiveNowUtc = effectiveNow,
            SiteId = state.SiteId,
            CallHomeStatus = callHomeStatus,
            LastCallHomeUtc = state.LastCallHomeUtc,
            CallHomePending = state.CallHomePending,
            ActivationRequired = computation.ActivationRequired,
            LastCallHomeAttemptUtc = lastAttemptUtc,
            LastCallHomeError = lastError,
            ClockTamperSuspected = clockTamperSuspected,
            Reason = computation.Reason
        };

        if (fileError is not null)
        {
            _log.LogWarning("License file invalid ({Error}) — running as Free", fileError);
        }

        return status;
    }

    private (LicenseClaims? License, string? Error) LoadAndVerifyLicenseFile()
    {
        // A missing file is not an error; it means there is no license and the install runs as
        // Free.
        if (!File.Exists(_licensePath)) return (null, null);
        try
        {
            // On Windows the bytes are decrypted with machine-scoped DPAPI first, so a file copied
            // from another machine fails here and comes back as a read error.
            var token = Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(_licensePath)));
            // Unlike TryValidate at install, this read is given no time value.
            return LicenseToken.TryRead(token, _productId, out var claims, out var error, _keys)
                ? (claims, null)
                : (null, error);
        }
        catch (Exception ex)
        {
            // Any failure, whether I/O, decryption or decoding, becomes an error string instead of
            // an exception, so a damaged file never stops a status computation.
            return (null, "Cannot read license file: " + ex.Message);
        }
    }

    private async Task<LicenseState> EnsureStateAsync(AutologonDbContext db, CancellationToken ct)
    {
        // The license state is a single row with Id 1, created on first use.
        var state = await db.LicenseStates.FirstOrDefaultAsync(s => s.Id == 1, ct);
        if (state is null)
        {
            var now = _clock.GetUtcNow();
            state = new LicenseState
            {
                Id = 1,
                InstallDateUtc = now,
                MaxSeenUtcTicks = now.UtcTicks,
                SiteId = Guid.NewGuid()
            };
            db.LicenseStates.Add(state);
            // Saved at once so the Site ID is persisted before any caller uses it, even if the
            // caller never saves.
            await db.SaveChangesAsync(ct);
            _log.LogInformation("Generated install Site ID {SiteId}", state.SiteId);
        }
        else if (state.SiteId == Guid.Empty)
        {
            // Older rows stored with an empty Site ID get one filled in the first time they are
            // read.
            state.SiteId = Guid.NewGuid();
            await db.SaveChangesAsync(ct);
            _log.LogInformation("Backfilled install Site ID {SiteId}", state.SiteId);
        }
        return state;
    }

    /// <summary>Clock guard: never let license math run behind the highest time already seen.</summary>
    private (DateTimeOffset EffectiveNow, bool ClockTamperSuspected) ResolveEffectiveNow(LicenseState state)
    {
        var now = _clock.GetUtcNow();
        var maxSeen = new DateTimeOffset(state.MaxSeenUtcTicks, TimeSpan.Zero);
        // Example: if the stored maximum is 10:00 and the clock reads 09:30, license math runs at
        // 10:00 and clock tampering is flagged; a clock at 10:05 is used as it is.
        if (now < maxSeen)
        {
            _log.LogWarning("System clock ({Now:u}) is behind the max seen UTC ({MaxSeen:u}) — using the latter for license math",
                now, maxSeen);
            return (maxSeen, true);
        }
        return (now, false);
    }

    /// <summary>Persist an advanced <see cref="LicenseState.MaxSeenUtcTicks"/> watermark (≤ every 5 min).</summary>
    private async Task PersistWatermarkIfAdvancedAsync(
        AutologonDbContext db, LicenseState state, DateTimeOffset effectiveNow, CancellationToken ct)
    {
        var stored = new DateTimeOffset(state.MaxSeenUtcTicks, TimeSpan.Zero);
        // Example: with 10:00 stored, an effective time of 10:04 writes nothing, while 10:06
        // stores 10:06.
        if (effectiveNow - stored > MaxSeenPersistInterval)
        {
            state.MaxSeenUtcTicks = effectiveNow.UtcTicks;
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>Stable per-install identity: SHA-256 of site-id:machine-guid.</summary>
    private static string ComputeInstanceId(Guid siteId)
    {
        // Joins the site id in hyphenated D format with the machine identifier, so the same
        // database on another machine gives a different instance id.
        var raw = $"{siteId:D}:{ReadMachineGuid()}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    private static string ReadMachineGuid()
    {
        // Falls back to the machine name on non-Windows platforms, when the registry value is
        // missing or not a string, and when reading it throws.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return Environment.MachineName;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { return Environment.MachineName; }
    }

    /// <summary>
    /// On Windows the file is encrypted with DPAPI in machine scope, so any account on the same
    /// machine can decrypt it; on other platforms the bytes are written unchanged.
    /// </summary>
    private static byte[] Protect(byte[] data) =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine)
            : data;

    /// <summary>
    /// Must mirror Protect on the same platform; a file written on one OS family cannot be read on
    /// the other.
    /// </summary>
    private static byte[] Unprotect(byte[] data) =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine)
            : data;
}
