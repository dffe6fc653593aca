/*
 * Entity for one server log row: timestamp, category and message, optionally tied to an agent or
 * provider by id, with extra detail text.
 */
namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>One row per notable server event.</summary>
public class ServerLogEntry
{
    public long Id { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public ServerLogCategory Category { get; set; }
    public string Message { get; set; } = "";

    public Guid? AgentId { get; set; }

    public Guid? ProviderId { get; set; }

    public string? Detail { get; set; }
}
