using System.Text;
using System.Text.Json;

namespace Syvanex.Autologon.Agent;

/// <summary>
/// Plain-file storage for the agent's persisted identity state (no credential secrets).
/// Writes atomically (write temp, then replace).
/// </summary>
public sealed class AgentPersistence
{
    private static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true };
    private readonly string _statePath;

    public AgentPersistence(string statePath) => _statePath = statePath;

    /// <summary>
    /// Returns null both when the file is absent and when it cannot be read or parsed, so callers
    /// see one "not enrolled" outcome.
    /// </summary>
    public PersistedAgentState? TryLoad()
    {
        if (!File.Exists(_statePath)) return null;
        try
        {
            var json = File.ReadAllText(_statePath);
            return JsonSerializer.Deserialize<PersistedAgentState>(json);
        }
        catch
        {
            // A corrupt state file must not lock the agent into an unrecoverable loop: treat it
            // as "not yet enrolled" so the agent re-registers with the server.
            return null;
        }
    }

    public void Save(PersistedAgentState state)
    {
        // The state path must include a directory part; GetDirectoryName returns null for a bare
        // root, which the null-forgiving operator hides.
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        // The temp file sits beside the target so the final move stays on one volume and replaces
        // it in a single step, leaving the old state intact if the process dies mid-write.
        var tmp = _statePath + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state, WriteOpts)));
            // Flushing to disk before the move keeps a crash from installing a renamed file whose
            // contents never reached storage.
            fs.Flush(flushToDisk: true);
        }
        // A leftover .tmp from an earlier failed save is simply overwritten by the next
        // FileMode.Create.
        File.Move(tmp, _statePath, overwrite: true);
    }
}

/// <summary>Persisted enrolled-agent identity.</summary>
public sealed class PersistedAgentState
{
    public string ServerAddress { get; set; } = "";
    public int AgentPort { get; set; } = 5300;
    public Guid AgentId { get; set; }
    public string ClientCertThumbprint { get; set; } = "";

    /// <summary>
    /// Primary pinned server CA thumbprint. When both roots are pinned at once the full set is in
    /// <see cref="CaThumbprints"/>; this field always carries the first one.
    /// </summary>
    public string CaThumbprint { get; set; } = "";

    /// <summary>
    /// All pinned server CA thumbprints. A cert chain to ANY of these is accepted.
    /// Empty in enrollment mode.
    /// </summary>
    public List<string> CaThumbprints { get; set; } = new();

    /// <summary>Effective pin set: prefer the list; fall back to the single primary (legacy states).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> PinnedCaThumbprints =>
        CaThumbprints.Count > 0
            ? CaThumbprints
            : (CaThumbprint.Length > 0 ? new List<string> { CaThumbprint } : new List<string>());
    /// <summary>
    /// Null when the SID was never recorded; consumers must not assume it is present.
    /// </summary>
    public string? MachineSid { get; set; }
    public DateTimeOffset EnrolledAt { get; set; }
    public string? LastSeenOsBuild { get; set; }

    /// <summary>
    /// Set when this agent identity was discarded because it was a cloned image — the
    /// superseded AgentId.
    /// </summary>
    public Guid? DiscardedCopyOfAgentId { get; set; }

    public DateTimeOffset? DiscardedAt { get; set; }

    /// <summary>Why the identity was discarded.</summary>
    public string? DiscardReason { get; set; }
}
