namespace Syvanex.Autologon.Shared.Protocol;

/// <summary>
/// One batch of agent log lines pushed to the management server.
/// </summary>
public class AgentLogUpload
{
    /// <summary>
    /// Lines are sent in the order held here; an empty list is a valid, empty batch.
    /// </summary>
    public List<AgentLogLine> Lines { get; set; } = new();
}

public class AgentLogLine
{
    public DateTimeOffset TimestampUtc { get; set; }
    public string Source { get; set; } = "";
    public string Text { get; set; } = "";
}
