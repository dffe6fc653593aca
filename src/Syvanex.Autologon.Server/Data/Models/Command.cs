/*
 * Entity for a command queued to one agent. AgentId is the foreign key behind Agent.Commands, and
 * the nullable timestamps and result fields can be left unset.
 */
namespace Syvanex.Autologon.Server.Data.Models;

public class Command
{
    public Guid Id { get; set; }

    public Guid AgentId { get; set; }

    public Agent Agent { get; set; } = null!;

    public string Type { get; set; } = "";

    public string? ParamsJson { get; set; }

    public CommandState State { get; set; }

    public bool? ResultSuccess { get; set; }

    public string? ResultDetail { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset? DeliveredAt { get; set; }

    public DateTimeOffset? AcknowledgedAt { get; set; }

    public string? IssuedBy { get; set; }
}
