using System.Collections.Concurrent;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent;

/// <summary>
/// Live, mutable agent state shared between the long-running background worker and the IPC
/// status handler: enrollment state plus the status fields not derived from
/// the store (state, last poll time/result).
/// </summary>
public sealed class AgentRuntime
{
    private readonly LocalAgentStore _store;
    private PersistedAgentState? _state;
    private volatile string? _enrollmentProblem;
    private volatile bool _imageReference;
    private DateTimeOffset? _lastPollAt;
    private bool _lastPollOk;
    private readonly ConcurrentQueue<CommandResultItem> _pendingResults = new();
    private readonly SemaphoreSlim _forceCheckin = new(0, 1);
    private volatile int _serverPollIntervalSeconds;

    public AgentRuntime(LocalAgentStore store) => _store = store;

    public void SetEnrolledState(PersistedAgentState state) => Volatile.Write(ref _state, state);

    public void SetEnrollmentProblem(string problem) => _enrollmentProblem = problem;

    /// <summary>
    /// When true, reports Status = "image-reference" in the IPC snapshot while not enrolled.
    /// </summary>
    public void SetImageReference(bool deferred) => _imageReference = deferred;

    public void RecordPoll(bool ok)
    {
        _lastPollAt = DateTimeOffset.UtcNow;
        _lastPollOk = ok;
    }

    public void SetServerPollInterval(int seconds) => Interlocked.Exchange(ref _serverPollIntervalSeconds, seconds);

    /// <summary>Server-pushed cadence from the last heartbeat, when reported.</summary>
    public int? ServerPollInterval => _serverPollIntervalSeconds is var v and > 0 ? v : (int?)null;

    /// <summary>Queue a command result to be reported at the next heartbeat.</summary>
    public void EnqueueResult(CommandResultItem result) => _pendingResults.Enqueue(result);

    /// <summary>Drain the queued command results for the next heartbeat batch.</summary>
    public List<CommandResultItem> DrainPendingResults()
    {
        var list = new List<CommandResultItem>();
        while (_pendingResults.TryDequeue(out var item))
            list.Add(item);
        return list;
    }

    /// <summary>Put undelivered results back at the FRONT of the queue (heartbeat failed).</summary>
    public void RequeueResults(IReadOnlyList<CommandResultItem> results)
    {
        // Nothing to restore, so the queue is left untouched and its order cannot be disturbed.
        if (results.Count == 0) return;
        // Draining first and re-adding after the failed batch puts the older results ahead of
        // anything enqueued since, e.g. failed [A,B] plus newly queued [C] become [A,B,C]. A
        // result enqueued concurrently between these steps can still land ahead of them.
        var drained = DrainPendingResults();
        foreach (var r in results) _pendingResults.Enqueue(r);
        foreach (var r in drained) _pendingResults.Enqueue(r);
    }

    /// <summary>Cut the check-in wait short (force-checkin command).</summary>
    public void TriggerForceCheckin()
    {
        // The semaphore caps at one, so several force requests before the worker waits collapse
        // into a single early check-in; the check avoids the SemaphoreFullException a second
        // Release would throw, though two racing callers can still both pass it.
        if (_forceCheckin.CurrentCount == 0)
            _forceCheckin.Release();
    }

    /// <summary>Sleep until the poll interval elapses OR a force-checkin arrives.</summary>
    public Task WaitForceCheckinAsync(CancellationToken ct) => _forceCheckin.WaitAsync(ct);

    public Ipc.StatusData GetStatus()
    {
        // The volatile read pairs with the write in SetEnrolledState so a status request sees a
        // fully published state object.
        var state = Volatile.Read(ref _state);
        var config = _store.Current;
        // Poll time and result are read separately without a lock, so a snapshot taken during
        // RecordPoll can pair a new time with the previous outcome.
        var lastPoll = _lastPollAt;
        var problem = _enrollmentProblem;
        // Without a persisted state, image-reference outranks any enrollment problem; once
        // enrolled, no poll yet reports "enrolled", and afterwards the last poll's success picks
        // "polling" or "degraded".
        var status = state is null
            ? _imageReference ? "image-reference"
              : problem is null ? "unregistered" : "enrollment-failed"
            : lastPoll is null ? "enrolled"
              : _lastPollOk ? "polling" : "degraded";
        return new Ipc.StatusData
        {
            Status = status,
            AgentId = state?.AgentId.ToString(),
            ServerAddress = state?.ServerAddress,
            AgentPort = state?.AgentPort,
            LastPollAt = lastPoll,
            LastPollOk = _lastPollOk,
            ConfigVersion = config?.ConfigVersion,
            PollIntervalSeconds = config?.PollIntervalSeconds,
            EnrollmentProblem = state is null ? problem : null,
            AutoLogonFailure =
                AutoLogonFailureMarker.TryRead(_store.DataDirectory) is { } failure
                    ? $"FAILED{(failure.AtUtc is { } at ? $" at {at:yyyy-MM-dd HH:mm} UTC" : "")}: " +
                      $"{AutoLogonFailureMarker.Describe(failure.Status, failure.SubStatus)}. " +
                      "Auto-logon is paused until a new credential arrives (console: Reset password, or set the correct one on the Config page)."
                    : null,
        };
    }

    /// <summary>Effective config summary (passwords masked).</summary>
    public Ipc.ConfigData? GetConfigSummary()
    {
        // Null until a configuration has been stored, in which case there is no summary to report.
        var c = _store.Current;
        if (c is null) return null;
        return new Ipc.ConfigData
        {
            ConfigVersion = c.ConfigVersion,
            ConfigHash = c.ConfigHash,
            AutoLogon = c.AutoLogon,
            AutoUnlock = c.AutoUnlock,
            ScheduledLogon = c.ScheduledLogon,
            AutoRelogon = c.AutoRelogon,
            LockAfterLogon = c.LockAfterLogon,
            RotationEnabled = c.RotationEnabled,
            PollIntervalSeconds = c.PollIntervalSeconds,
            LicensedForAutoLogon = c.LicensedForAutoLogon,
            LicenseCheckDeadlineUtc = c.LicenseCheckDeadlineUtc,
            LicenseGateOpen = c.LicenseAllowsAutoLogon(DateTimeOffset.UtcNow),
            Credential = c.Credential is null
                ? null
                : new Ipc.CredentialSummary
                {
                    Type = c.Credential.Type,
                    Username = c.Credential.Username,
                    Domain = c.Credential.Domain,
                    HasPassword = !string.IsNullOrEmpty(c.Credential.Password),
                },
            LastRotatedAt = c.LastRotatedAt,
        };
    }
}
