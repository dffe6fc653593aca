namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// Enrollment state of an agent. Revoked is 2: the MachineSid unique index filters on that value.
/// </summary>
public enum AgentEnrollmentState
{
    PendingApproval = 0,
    Enrolled = 1,
    Revoked = 2,
}
