/*
 * Entity for one push deployment run, recording the target group, the enrollment token used, the
 * credential username, who started it, start and finish times, and a list of per-host targets.
 */
namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>One execution of a push deployment against a target group.</summary>
public class PushDeploymentJob
{
    public Guid Id { get; set; }

    public Guid TargetGroupId { get; set; }

    public Group TargetGroup { get; set; }

    public Guid EnrollmentTokenId { get; set; }

    public string CredentialUsername { get; set; } = "";

    public string StartedBy { get; set; } = "";

    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }

    /// <summary>
    /// Initialized to an empty list, so it is never null on a new job.
    /// </summary>
    public List<PushDeploymentTarget> Targets { get; set; } = new();
}
