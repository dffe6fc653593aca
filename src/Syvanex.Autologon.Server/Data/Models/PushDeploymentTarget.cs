/*
 * Entity for one host within a push deployment job, holding its state, optional OS caption and
 * detail text, the prior agent version, and its own timings.
 */
namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>One row per (job, target) pair.</summary>
public class PushDeploymentTarget
{
    public Guid Id { get; set; }

    /// <summary>
    /// JobId and Job together link this row back to its owning PushDeploymentJob.
    /// </summary>
    public Guid JobId { get; set; }
    public PushDeploymentJob Job { get; set; }

    public string Host { get; set; } = "";

    public string? OsCaption { get; set; }
    public PushDeploymentState State { get; set; }
    public string? Detail { get; set; }

    public string? AgentVersionBefore { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
}
