using System.Runtime.InteropServices;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared;
using Syvanex.Autologon.Shared.Protocol;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Agent.Session;

/// <summary>
/// Polls the Terminal Services / WTS API once a second to auto-unlock the console, observe
/// session-state transitions, evaluate the schedule and apply the configured post-logon action.
/// </summary>
public sealed class SessionMonitor
{
    /// <summary>
    /// Enumeration, the schedule, policy and registration checks run at most every 5 s, while
    /// auto-unlock runs on each 1 s tick.
    /// </summary>
    private const double TransitionScanIntervalSeconds = 5;

    private readonly LocalAgentStore _store;
    private readonly ILogger<SessionMonitor> _log;
    private readonly LogonPolicyManager _logonPolicy;
    private readonly ProviderRegistrationGuard _registrationGuard;
    private readonly Dictionary<int, NativeMethods.WTS_CONNECTSTATE_CLASS> _previousStates = new();
    private DateTime _lastScheduleLocal;
    private bool _scheduleInitialized;
    private bool _lastLicenseAllowed = true;
    private int _lastConsoleProtocol = int.MinValue;
    private int _lastConsoleFlags = int.MinValue;
    private DateTimeOffset _lastUnlockActionUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastTransitionScanUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastWatermarkPersistUtc = DateTimeOffset.MinValue;

    public SessionMonitor(LocalAgentStore store, ILogger<SessionMonitor> log, string? providerDllPath = null)
    {
        _store = store;
        _log = log;
        _logonPolicy = new LogonPolicyManager(log);
        _registrationGuard = new ProviderRegistrationGuard(
            log,
            providerDllPath ?? Path.Combine(AppContext.BaseDirectory, "SyvanexAutologonProvider.dll"));
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _log.LogInformation("Session monitor started");

        // 1 s base cadence; the full transition scan runs every TransitionScanIntervalSeconds.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var cfg = _store.Current;
                // Ratcheting runs before every other check, so a license gate evaluated in the
                // same tick sees the latest clock observation.
                RatchetClockWatermark(cfg);

                // Auto-unlock is a few cheap WTS reads, so it runs every tick; the full
                // transition/schedule/policy scan runs at the slower cadence.
                CheckAutoUnlock(cfg);

                // _lastTransitionScanUtc starts at MinValue, so the first loop iteration always
                // runs the full scan.
                if ((DateTimeOffset.UtcNow - _lastTransitionScanUtc).TotalSeconds >= TransitionScanIntervalSeconds)
                {
                    Tick(cfg);
                    CheckSchedule(cfg);
                    _logonPolicy.Apply(cfg);

                    // Re-register the credential provider if its registration went missing.
                    _registrationGuard.EnsureRegistered();
                    // The stamp is set only after every step succeeds. If one throws, the scan is
                    // retried on the next 1 s tick instead of 5 s later.
                    _lastTransitionScanUtc = DateTimeOffset.UtcNow;
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Session monitor tick error");
            }

            // Cancellation during the delay throws OperationCanceledException out of RunAsync, so
            // the "stopped" log line is only reached if the token is cancelled mid-tick.
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }

        _log.LogInformation("Session monitor stopped");
    }

    /// <summary>
    /// Records the current UTC clock as the high-water mark used against clock rollback, and
    /// persists it at most every <see cref="WatermarkPersistInterval"/>. Observing is cheap, so
    /// it happens each tick; the interval only bounds disk writes.
    /// </summary>
    private void RatchetClockWatermark(StoredConfig? cfg)
    {
        if (cfg is null) return;

        cfg.ObserveClock(DateTimeOffset.UtcNow);

        // _lastWatermarkPersistUtc starts at MinValue, so the first tick always writes. After
        // that, writes happen at most every 15 minutes.
        if (DateTimeOffset.UtcNow - _lastWatermarkPersistUtc < WatermarkPersistInterval) return;

        try
        {
            _store.Write(cfg);
            // The stamp is advanced only on success, so a failed write is retried on the next
            // tick.
            _lastWatermarkPersistUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to persist clock-rollback watermark");
        }
    }

    // ---- Locked-workstation auto-unlock ----

    /// <summary>
    /// Disconnects the console session as soon as it is seen locked. The credential provider
    /// then submits the kiosk credential at the logon screen, which unlocks the workstation
    /// with no password typed.
    /// </summary>
    /// <remarks>
    /// Only fires when auto-unlock is on, a credential is stored, the license allows auto-logon,
    /// the console session reports SessionFlags == 0 (locked), a user is signed in and the
    /// session is not served over a remote transport. Re-fires are rate-limited to one every 3 s.
    /// </remarks>
    private void CheckAutoUnlock(StoredConfig? cfg)
    {
        if (cfg is null || !cfg.AutoUnlock || cfg.Credential is null) return;

        // License gate (fail-closed); state changes are logged.
        var allowed = cfg.LicenseAllowsAutoLogon(DateTimeOffset.UtcNow);
        // _lastLicenseAllowed starts true, so an initially closed gate is logged once, while an
        // initially open one is not logged.
        if (allowed != _lastLicenseAllowed)
        {
            _log.LogWarning("Auto-unlock license gate is now {State} (seat={Seat}, deadline={Deadline:u})",
                allowed ? "OPEN" : "CLOSED", cfg.LicensedForAutoLogon, cfg.LicenseCheckDeadlineUtc);
            _lastLicenseAllowed = allowed;
        }
        if (!allowed) return;

        var consoleSid = SessionHelper.GetActiveConsoleSessionId();
        if (consoleSid is null or 0) return;

        // Lock state of the console session, read on every tick; 0 means locked.
        var flags = SessionHelper.GetSessionFlags(consoleSid.Value);
        // A failed query returns null; it is not logged and it does not reset the last value.
        if (flags is not null && flags != _lastConsoleFlags)
        {
            _log.LogDebug("Console session {Id} SessionFlags={Flags}", consoleSid, flags);
            _lastConsoleFlags = flags.Value;
        }
        // A null result (query failed) is not 0, so an unknown lock state never triggers a
        // disconnect.
        if (flags != NativeMethods.WTS_SESSIONSTATE_LOCK) return;

        // No user signed into the console: nothing to unlock.
        if (string.IsNullOrEmpty(SessionHelper.GetSessionUserName(consoleSid.Value))) return;

        // A console session served over a remote transport (RDP) is left alone.
        var protocol = SessionHelper.GetClientProtocolType(consoleSid.Value);
        // An unknown protocol (null) is treated as console and does not block the unlock.
        if (protocol is not null && protocol != NativeMethods.WTS_PROTOCOL_CONSOLE)
        {
            // Log only on transition so each hold doesn't re-write this every tick.
            if (_lastConsoleProtocol != protocol)
            {
                _log.LogInformation(
                    "Console session {Id} is served over a remote transport (protocol {Proto}); skipping auto-unlock",
                    consoleSid, protocol);
            }
            _lastConsoleProtocol = protocol.Value;
            return;
        }
        // The console state is recorded here so the next switch to a remote transport logs again.
        _lastConsoleProtocol = protocol ?? NativeMethods.WTS_PROTOCOL_CONSOLE;

        // Rate-limit re-fires so a stuck lock-state doesn't keep disconnecting the same session.
        // The stamp is set before the disconnect, so a failed attempt is retried after 3 s.
        if ((DateTimeOffset.UtcNow - _lastUnlockActionUtc).TotalSeconds < 3) return;

        _log.LogInformation("Console session {Id} locked; auto-unlocking via disconnect", consoleSid);
        // The stamp is set before the disconnect, so a failed attempt is retried after 3 s.
        _lastUnlockActionUtc = DateTimeOffset.UtcNow;

        // Mark the coming disconnect as an intended auto-unlock reconnect.
        WriteAutoUnlockMarker();

        // Disconnect (NOT logoff): the session returns to the logon screen, where the
        // credential provider re-submits the kiosk credential.
        if (!SessionHelper.DisconnectSession(consoleSid.Value))
        {
            _log.LogWarning("WTSDisconnectSession failed (win32={Err})", Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Writes %ProgramData%\Syvanex\AutologonManager\autounlock.pending so the next disconnect
    /// is recognised as an intended auto-unlock reconnect.
    /// </summary>
    private void WriteAutoUnlockMarker()
    {
        try
        {
            var markerPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Syvanex",
                "AutologonManager",
                "autounlock.pending");

            File.WriteAllText(markerPath, DateTimeOffset.UtcNow.ToString("o"));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to write auto-unlock reconnect marker");
        }
    }

    private void Tick(StoredConfig? cfg)
    {
        // ToDictionary would throw on a duplicate session id. The surrounding loop catches this
        // and skips the scan.
        var currentStates = SessionHelper.EnumerateSessions().ToDictionary(s => s.SessionId, s => s.State);

        foreach (var kv in currentStates)
        {
            var sid = kv.Key;
            var current = kv.Value;
            // An unseen session always counts as a transition, whatever its state. The first scan
            // after start therefore treats the existing sessions as new.
            var seen = _previousStates.TryGetValue(sid, out var prev);

            if (!seen || prev != current)
            {
                _log.LogDebug("Session {Id} transitioned {Prev} → {New}", sid, prev, current);

                // transition to Active means the user logged in (or reconnected)
                if (current == NativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive && sid != 0)
                {
                    OnSessionBecameActive(sid, cfg);
                }

                // transition to Disconnected (RDP closed without logoff, or idle-timeout)
                if (current == NativeMethods.WTS_CONNECTSTATE_CLASS.WTSDisconnected && sid != 0)
                {
                    OnSessionDisconnected(sid, cfg);
                }
            }
        }

        // Sessions that disappeared — drop them from the state map.
        foreach (var sid in _previousStates.Keys.Except(currentStates.Keys).ToList())
        {
            _log.LogDebug("Session {Id} ended", sid);
            _previousStates.Remove(sid);
        }

        // Snapshot the new state for next tick.
        foreach (var kv in currentStates)
        {
            _previousStates[kv.Key] = kv.Value;
        }
    }

    private void OnSessionBecameActive(int sessionId, StoredConfig? cfg)
    {
        if (cfg is null) return;

        if (cfg.LockAfterLogon)
        {
            _log.LogInformation("Locking session {Id} (lock-after-logon)", sessionId);

            // LockWorkStation acts on the calling process's window station, and the agent runs
            // in session 0, so the lock is run inside the user's interactive session via an
            // interactive scheduled task.
            if (!SessionHelper.LockConsoleSession())
            {
                _log.LogWarning("Lock-after-logon: no console session to lock (or launch failed)");
            }
        }
    }

    private void OnSessionDisconnected(int sessionId, StoredConfig? cfg)
    {
        if (cfg is null) return;

        // Auto-relogon when the kiosk user disconnects (RDP-close) — the provider's
        // ConnectIncomingConnection handles the actual fresh credential submission, so the
        // agent only logs it.
        if (cfg.AutoRelogon)
        {
            _log.LogInformation("Session {Id} disconnected; auto-relogon is enabled (provider handles re-submission)", sessionId);
        }
    }

    // ---- Schedule evaluation ----

    /// <summary>Upper bound on how often the clock-rollback watermark is written to disk.</summary>
    private static readonly TimeSpan WatermarkPersistInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Service-side schedule evaluation: keeps the auto-logon suppression flag current and
    /// executes every firing time passed since the previous check.
    /// </summary>
    private void CheckSchedule(StoredConfig? cfg)
    {
        // A null or unparsable schedule is handed to the evaluator as null. The suppression flag
        // is still recomputed from it.
        var schedule = Schedule.TryParse(cfg?.ScheduleJson);
        var now = DateTime.Now;

        // Keep the live suppression state in the config the provider reads. Runs before the
        // !Enabled early-return on purpose — a removed/disabled schedule must clear a
        // previously-set suppression.
        var blockNow = ScheduleEvaluator.BlockAutoLogon(schedule, now);
        if (cfg is not null && cfg.ScheduleBlocksAutoLogon != blockNow)
        {
            // PersistSuppression rereads _store.Current instead of using cfg, so the write is
            // applied to the latest config.
            PersistSuppression(blockNow);
        }

        if (!_scheduleInitialized)
        {
            // On the first call the baseline is only set, so firings due before the service
            // started are never replayed.
            _lastScheduleLocal = now;
            _scheduleInitialized = true;
            return;
        }

        if (schedule is null || !schedule.Enabled)
        {
            // The baseline keeps moving while the schedule is disabled, so re-enabling it does not
            // replay the firings missed in between.
            _lastScheduleLocal = now;
            return;
        }

        // Collect the firings due between the last check and now, then execute them.
        var firings = ScheduleEvaluator.Firings(schedule, _lastScheduleLocal, now);
        // The baseline advances before execution, so a firing that throws is not retried on the
        // next scan.
        _lastScheduleLocal = now;

        foreach (var firing in firings)
        {
            ExecuteFiring(firing, cfg);
        }
    }

    /// <summary>
    /// Persists the schedule's live suppression answer to the config so the credential
    /// provider's auto-logon gate can read it — the provider doesn't evaluate the schedule itself.
    /// </summary>
    private void PersistSuppression(bool value)
    {
        var cfg = _store.Current;
        if (cfg is null) return;

        cfg.ScheduleBlocksAutoLogon = value;

        try
        {
            _store.Write(cfg);
            _log.LogInformation(
                "Schedule auto-logon suppression now {State}",
                value ? "ON (outside all windows)" : "OFF (inside a window / no schedule)");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to persist schedule suppression flag");
        }
    }

    private void ExecuteFiring(ScheduleFiring f, StoredConfig? cfg)
    {
        _log.LogInformation("Schedule firing: {Action} ({Kind}) due {When:yyyy-MM-dd HH:mm}", f.Action, f.Kind, f.WhenLocal);

        switch (f.Action)
        {
            case ScheduleAction.Logon:
                ForceKioskLogon(cfg);
                break;
            case ScheduleAction.Logoff:
                // Close running user programs first when cfg.CloseProgramsBeforeLogoff is set
                // (default on).
                SessionHelper.LogoffAllActiveSessions(cfg?.CloseProgramsBeforeLogoff ?? true, _log);
                break;
            case ScheduleAction.Lock:
                if (!SessionHelper.LockConsoleSession())
                {
                    _log.LogWarning("Scheduled lock: no console session to lock (or launch failed)");
                }
                break;
        }
    }

    /// <summary>
    /// Timed logon: ensure the kiosk user ends up signed in by the credential provider.
    /// Logon screen / kiosk user already present → nothing to do (no logoff of a healthy
    /// session). A different local user signed in → log that user off so the provider signs the
    /// kiosk credential in. Remote (RDP) console sessions are left alone.
    /// </summary>
    private void ForceKioskLogon(StoredConfig? cfg)
    {
        // Each step below returns without logging off when it cannot be sure the provider will
        // sign the kiosk user in. This avoids leaving the console at an empty logon screen.
        if (cfg is null) return;

        if (cfg.Credential is null || !cfg.AutoLogon)
        {
            _log.LogInformation("Scheduled logon: AutoLogon/credential not configured — provider has nothing to submit.");
            return;
        }

        if (!cfg.LicenseAllowsAutoLogon(DateTimeOffset.UtcNow))
        {
            _log.LogWarning("Scheduled logon: license gate closed — provider cannot auto-logon; not forcing a logoff.");
            return;
        }

        var consoleSid = SessionHelper.GetActiveConsoleSessionId();
        // Unlike auto-unlock, session 0 passes through here and is looked up for a user name.
        if (consoleSid is null)
        {
            _log.LogInformation("Scheduled logon: no console session; provider will auto-logon at the logon screen.");
            return;
        }

        var user = SessionHelper.GetSessionUserName(consoleSid.Value);
        if (string.IsNullOrEmpty(user))
        {
            _log.LogInformation("Scheduled logon: console at logon screen; provider will auto-submit the kiosk credential.");
            return;
        }

        // Only the user name is compared, case-insensitively. A same-named account in another
        // domain counts as the kiosk user.
        if (string.Equals(user, cfg.Credential.Username, StringComparison.OrdinalIgnoreCase))
        {
            _log.LogDebug("Scheduled logon: kiosk user '{User}' already at console.", user);
            return;
        }

        // A different user holds the console — including when it is locked. Log it off so the
        // provider signs the kiosk account in. Remote (RDP) sessions are never touched.
        var protocol = SessionHelper.GetClientProtocolType(consoleSid.Value);
        if (protocol is not null && protocol != NativeMethods.WTS_PROTOCOL_CONSOLE)
        {
            _log.LogInformation("Scheduled logon: console served over a remote transport; leaving that session alone.");
            return;
        }

        _log.LogInformation("Scheduled logon: console held by '{User}' (not the kiosk user); logging that session off so the provider signs the kiosk account in.", user);
        SessionHelper.LogoffSession(consoleSid.Value);
    }

}
