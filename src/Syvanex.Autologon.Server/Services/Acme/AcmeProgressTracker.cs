namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// Tracks the in-flight state of an ACME run so the admin panel can show live feedback instead of a spinner that
/// just waits. <see cref="AcmeService.IssueAsync"/> updates this as it works.
/// <para>Only one run is ever in progress at a time — the renewal background service and the manual button both go
/// through the same <see cref="AcmeService.IssueAsync"/> single-flight gate — so this is a plain singleton rather than
/// a per-renewal object.</para></summary>
public sealed class AcmeProgressTracker
{
    /// <summary>
    /// Volatile so a status poll on another thread sees the latest snapshot. Each update swaps in a
    /// whole new record, so readers never see a half-written one.
    /// </summary>
    private volatile Snapshot _current = Idle;

    /// <summary>What the in-flight ACME run is doing right now, if anything.</summary>
    public Snapshot Current => _current;

    public void Start() => _current = new Snapshot(InProgress: true, Phase: "Starting…", Succeeded: null, Message: null);
    /// <summary>
    /// Read-modify-write with no lock; this relies on only one run reporting at a time, and keeps
    /// the last run's Succeeded and Message until Start replaces them.
    /// </summary>
    public void Report(string phase) => _current = _current with { Phase = phase };
    /// <summary>
    /// Clears Phase and keeps the outcome visible until the next Start.
    /// </summary>
    public void Complete(bool succeeded, string message) => _current = new Snapshot(InProgress: false, Phase: null, Succeeded: succeeded, Message: message);

    private static readonly Snapshot Idle = new(InProgress: false, Phase: null, Succeeded: null, Message: null);

    public sealed record Snapshot(bool InProgress, string? Phase, bool? Succeeded, string? Message);
}
