namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// A single log line emitted by an agent.
/// </summary>
public class AgentLog
{
    /// <summary>
    /// Database-generated long id. Insertion order follows it, and it is paged through the
    /// (AgentId, Id) index.
    /// </summary>
    public long Id { get; set; }

    /// <summary>Agent that emitted this log line.</summary>
    public Guid AgentId { get; set; }

    /// <summary>Timestamp from the agent machine clock, UTC.</summary>
    public DateTimeOffset TimestampUtc { get; set; }

    /// <summary>Source label from the agent log line.</summary>
    public string Source { get; set; } = "";

    /// <summary>Log text from the agent.</summary>
    public string Text { get; set; } = "";

    /// <summary>Server-side receipt time.</summary>
    public DateTimeOffset ReceivedAtUtc { get; set; }
}
