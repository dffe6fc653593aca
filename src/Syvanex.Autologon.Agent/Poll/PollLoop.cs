using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Agent.Commands;
using Syvanex.Autologon.Agent.Diagnostics;
using Syvanex.Autologon.Agent.Security;
using Syvanex.Autologon.Agent.Session;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Poll;

/// <summary>
/// Runs one poll, then waits for the jittered interval or a force-checkin, whichever comes first,
/// until the token is cancelled.
/// </summary>
public sealed class PollLoop
{
    // Force-logoff commands the agent could not act on because config.json could not be saved this
    // pass. They are held in memory and run on a later poll once the config has been saved.
    private List<PendingCommand> _deferredLogoffs = new();

    private readonly AgentPollClient      _client;
    private readonly LocalAgentStore      _store;
    private readonly CommandExecutor      _executor;
    private readonly AgentRuntime         _runtime;
    private readonly LogShipper           _logShipper;
    private readonly LogoSync             _logoSync;
    private readonly ILogger<PollLoop>    _log;
    private readonly CaRotationHandler?   _caRotation;

    public PollLoop(
        AgentPollClient client,
        LocalAgentStore store,
        CommandExecutor executor,
        AgentRuntime runtime,
        LogShipper logShipper,
        LogoSync logoSync,
        ILogger<PollLoop> log,
        CaRotationHandler? caRotation = null)
    {
        _client      = client;
        _store       = store;
        _executor    = executor;
        _runtime     = runtime;
        _logShipper  = logShipper;
        _logoSync    = logoSync;
        _log         = log;
        _caRotation  = caRotation;
    }

    public async Task RunAsync(Guid agentId, CancellationToken ct)
    {
        _log.LogInformation("Poll loop started for agent {Id}", agentId);

        while (!ct.IsCancellationRequested)
        {
            await DoPollAsync(agentId, ct);
            var interval = EffectiveInterval();
            _log.LogDebug("Next poll in {Sec}s", interval.TotalSeconds);

            // The linked source is cancelled once either task finishes, so the losing delay or
            // force-checkin wait does not linger into the next iteration.
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var delay = Task.Delay(interval, waitCts.Token);
            var forceTask = _runtime.WaitForceCheckinAsync(waitCts.Token);
            var done = await Task.WhenAny(delay, forceTask);
            waitCts.Cancel();

            if (done == forceTask)
                _log.LogInformation("Force-checkin triggered");
        }

        _log.LogInformation("Poll loop stopped");
    }

    private async Task DoPollAsync(Guid agentId, CancellationToken ct)
    {
        // Drain any pending command results from last execution
        var pending = _runtime.DrainPendingResults();

        var req = new PollRequest
        {
            AgentId           = agentId.ToString(),
            ConfigVersion     = _store.Current?.ConfigVersion ?? 0,
            ConfigHash        = _store.Current?.ConfigHash ?? "",
            CommandResults    = pending,
            MachineFingerprint = Enrollment.MachineIdentity.Fingerprint(),
            AutoLogonFailure   = AutoLogonFailureMarker.TryRead(_store.DataDirectory),
            TrustedCaThumbprints = _caRotation?.TrustedThumbprints(),
            CtrlAltDelRequired = CtrlAltDelRequirement.Read(null, null, null, null),
        };

        var response = await _client.PollAsync(req, ct);
        // Recorded before the null check so status reflects failed polls as well as successful
        // ones.
        _runtime.RecordPoll(response != null);

        if (response is null)
        {
            // Server unreachable—re-queue results so next poll delivers them.
            _runtime.RequeueResults(pending);
            return;
        }

        // Apply config update if version changed. ApplyNewConfig reports whether the new config
        // reached config.json.
        bool configPersisted = true;
        // configPersisted stays true when no new config arrived, so commands are only held back
        // after a failed save.
        if (!response.ConfigVerdict.Current && response.ConfigVerdict.ConfigBody != null)
            configPersisted = ApplyNewConfig(response);

        // Apply certificate rotation instructions from the server.
        if (_caRotation != null) await _caRotation.ApplyAsync(response.CaRotation, agentId, ct);

        // Persist licensing state from this poll's response.
        ApplyLicenseVerdict(response);

        // Branding logo (web-config logo management): a hash mismatch with what we have cached
        // triggers a re-download. A failed logo sync is logged and does not affect the rest of
        // this poll.
        await _logoSync.ApplyAsync(response.LogoHash, ct);

        // Decide which commands to run this pass. When the new config could not be saved,
        // force-logoff commands are held in memory until a later poll.
        var (toRun, toDefer) = PartitionCommands(response.PendingCommands, _deferredLogoffs, configPersisted);
        // A larger held list than before means new force-logoffs were held this pass; a held list
        // that stayed the same size is not logged again.
        if (toDefer.Count > _deferredLogoffs.Count)
            _log.LogWarning("New config could not be saved; holding {Count} force-logoff command(s) until it is",
                toDefer.Count);
        // Replaced every pass: once a save succeeds, the held list is emptied and its commands are
        // in toRun.
        _deferredLogoffs = toDefer;

        foreach (var cmd in toRun)
        {
            var result = await _executor.ExecuteAsync(cmd, ct);
            _runtime.EnqueueResult(result);
        }

        // Asks for an early next poll so the results just queued reach the server without waiting
        // a full interval.
        if (toRun.Count > 0)
            _runtime.TriggerForceCheckin();

        // Apply server-suggested poll interval (if positive)
        if (response.NextPollIntervalSeconds > 0)
            _runtime.SetServerPollInterval(response.NextPollIntervalSeconds);

        // Ship log events
        await _logShipper.ShipAsync(ct);
    }

    private bool ApplyNewConfig(PollResponse response)
    {
        var body = response.ConfigVerdict.ConfigBody!;
        // With no stored config yet, fields preserved from the existing config take the defaults
        // of a new StoredConfig.
        var existing = _store.Current ?? new StoredConfig();

        var stored = new StoredConfig
        {
            ConfigVersion   = response.ConfigVerdict.ConfigVersion.GetValueOrDefault(),
            ConfigHash      = response.ConfigVerdict.ConfigHash ?? "",
            Credential      = body.Credential is not null
                ? new StoredCredential
                {
                    Type      = body.Credential.Type.ToString(),
                    Username  = body.Credential.Username,
                    Domain    = body.Credential.Domain,
                    Password  = body.Credential.Password,
                }
                : existing.Credential,   // password-field strip: preserve existing cred if config omits it
            AutoLogon        = body.AutoLogon,
            AutoUnlock       = body.AutoUnlock,
            ScheduledLogon   = body.ScheduledLogon,
            LogonSchedule    = body.LogonSchedule,
            AutoRelogon      = body.AutoRelogon,
            LockAfterLogon   = body.LockAfterLogon,
            CloseProgramsBeforeLogoff = body.CloseProgramsBeforeLogoff,
            SuppressNativeAutoLogon   = body.SuppressNativeAutoLogon,
            HandleLegalNotice = body.HandleLegalNotice,
            HandleCtrlAltDel = body.HandleCtrlAltDel,
            RotationEnabled  = body.RotationEnabled,
            RotationSchedule = body.RotationSchedule,
            ScheduleJson     = body.ScheduleJson,
            PollIntervalSeconds = body.PollIntervalSeconds,
            Diagnostics      = body.Diagnostics,
            LastRotatedAt    = body.LastRotatedAt,
            // Preserve currently-applied licensing state until ApplyLicenseVerdict updates it
            // from the response's verdict.
            LicensedForAutoLogon    = existing.LicensedForAutoLogon,
            LicenseCheckDeadlineUtc = existing.LicenseCheckDeadlineUtc,
            MaxSeenUtc              = existing.MaxSeenUtc,
            ScheduleBlocksAutoLogon = existing.ScheduleBlocksAutoLogon,
            // Preserve any staged credential as it is.
            StagedCredential       = existing.StagedCredential,
            StagedConfigVersion    = existing.StagedConfigVersion,
        };

        try
        {
            // A failed write leaves the previous config in the store; the caller then holds
            // force-logoff commands.
            _store.Write(stored);
            _log.LogInformation("Config updated to v{V}", stored.ConfigVersion);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to persist new config; keeping existing");
            return false;
        }
    }

    /// <summary>
    /// Split commands-this-poll by how they are acted on. Commands held from earlier polls run
    /// first, followed by newly delivered commands that are not already held. When the new config
    /// was saved, everything runs. When it could not be saved locally, force-logoff commands are
    /// held and everything else still runs.
    /// </summary>
    internal static (List<PendingCommand> ToRun, List<PendingCommand> Deferred) PartitionCommands(
        IReadOnlyList<PendingCommand> delivered, IReadOnlyList<PendingCommand> deferred, bool configPersisted)
    {
        // Carried-over commands run before the ones the server just delivered;
        // execution order within a poll otherwise still matches the delivered list.
        var toRun = deferred.Concat(delivered.Where(d => deferred.All(h => h.CommandId != d.CommandId))).ToList();
        if (configPersisted)
            return (toRun, new List<PendingCommand>());

        // Everything except force-logoff still runs while the config is unsaved; held commands
        // keep their relative order.
        var run = toRun.Where(c => c.Type != "force-logoff").ToList();
        var hold = toRun.Where(c => c.Type == "force-logoff").ToList();
        return (run, hold);
    }

    /// <summary>
    /// Persists the server's latest licensing verdict + contact deadline so they are available
    /// between polls. No-op when there's no stored config yet.
    /// </summary>
    private void ApplyLicenseVerdict(PollResponse response)
    {
        var stored = _store.Current;
        if (stored == null) return;

        // A response without a license section counts as licensed, and its deadline becomes null.
        var licensed = response.License?.LicensedForAutoLogon ?? true;
        var deadline = response.License?.LicenseCheckDeadlineUtc;

        // Anti-clock-rollback: when the server time is behind the stored watermark, the
        // watermark is corrected to the server time.
        var clockCorrected = stored.MaxSeenUtc.HasValue && response.ServerTime < stored.MaxSeenUtc.Value;
        // Always overwritten with the server time, whether it moves the watermark forward or back;
        // it is only written to disk when something below triggers a save.
        stored.MaxSeenUtc = response.ServerTime;

        var seatChanged = licensed != stored.LicensedForAutoLogon;
        var gateChanged = seatChanged || ContactChanged(stored, deadline);
        // When nothing relevant changed, the updated watermark stays in memory only and is not
        // written.
        if (!gateChanged && !clockCorrected) return;

        stored.LicensedForAutoLogon = licensed;
        stored.LicenseCheckDeadlineUtc = deadline;

        try
        {
            _store.Write(stored);
            if (seatChanged)
                _log.LogWarning("License seat changed: LicensedForAutoLogon={Licensed} (tier {Tier})",
                    licensed, response.License?.Tier ?? "n/a");
            if (clockCorrected)
                _log.LogWarning("Clock-rollback watermark corrected to server time {ServerTime:u} (local clock was ahead of it)",
                    response.ServerTime);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to persist license verdict; keeping existing store");
        }
    }

    // The contact deadline counts as changed when it appears or disappears, or when it moved by at
    // least a quarter of its remaining time to now (capped at one hour).
    private static bool ContactChanged(StoredConfig stored, DateTimeOffset? deadline)
    {
        if (!stored.LicenseCheckDeadlineUtc.HasValue && !deadline.HasValue) return false;
        if (stored.LicenseCheckDeadlineUtc.HasValue != deadline.HasValue) return true;
        // Example: a deadline 2 hours away gives a quarter of 30 minutes, so a move of 30 minutes
        // or more counts as changed. A deadline 8 hours away caps the threshold at 1 hour, and a
        // deadline already past gives 0, so any change counts.
        var drift = deadline!.Value - DateTimeOffset.UtcNow;
        var threshold = TimeSpan.FromTicks(Math.Max(0,
            Math.Min(TimeSpan.FromHours(1).Ticks, drift.Ticks / 4)));
        return (deadline.Value - stored.LicenseCheckDeadlineUtc.Value).Duration() >= threshold;
    }

    private TimeSpan EffectiveInterval()
    {
        // Server-suggested interval wins over the stored config, with 60 seconds as the fallback.
        var baseSec = _runtime.ServerPollInterval ?? _store.Current?.PollIntervalSeconds ?? 60;
        // Jitter: ±10%
        var jitter = Random.Shared.Next(-(baseSec / 10), baseSec / 10 + 1);
        // Never shorter than 5 seconds, even for a tiny or zero base.
        return TimeSpan.FromSeconds(Math.Max(5, baseSec + jitter));
    }
}
