using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Pages.Agents;

public partial class DetailsModel
{
    /// <summary>
    /// The effective behaviour policy, one row per setting in the order the Help page lists them:
    /// the agent's override where it has one, else the group default. The two three-state rules
    /// default on when the group leaves them unset, as the config the agent receives does.
    /// </summary>
    private static List<PolicyRow> BuildPolicy(Group? group, AgentConfig? config)
    {
        var rotationOn = config?.RotationEnabled ?? group?.RotationEnabled ?? false;
        var rotationCron = config?.RotationSchedule ?? group?.RotationSchedule;
        var poll = config?.PollIntervalSeconds ?? group?.PollIntervalSeconds;
        return new List<PolicyRow>
        {
            Row("Auto-logon", config?.AutoLogon, group?.AutoLogon ?? false),
            Row("Auto-unlock", config?.AutoUnlock, group?.AutoUnlock ?? false),
            Row("Scheduled logon", config?.ScheduledLogon, group?.ScheduledLogon ?? false),
            Row("Auto-relogon", config?.AutoRelogon, group?.AutoRelogon ?? false),
            Row("Lock after logon", config?.LockAfterLogon, group?.LockAfterLogon ?? false),
            Row("Handle legal notice", config?.HandleLegalNotice, group?.HandleLegalNotice ?? false),
            Row("Handle Ctrl-Alt-Del", config?.HandleCtrlAltDel, group?.HandleCtrlAltDel ?? false),
            Row("Disable Windows auto-logon", config?.SuppressNativeAutoLogon, group?.SuppressNativeAutoLogon ?? true),
            Row("Rotation enabled", config?.RotationEnabled, group?.RotationEnabled ?? false),
            new("Rotation schedule", DescribeRotation(rotationCron, rotationOn), config?.RotationSchedule is not null),
            Row("Close programs first", config?.CloseProgramsBeforeLogoff, group?.CloseProgramsBeforeLogoff ?? true),
            new("Poll interval (seconds)", poll?.ToString() ?? "—", config?.PollIntervalSeconds is not null),
            Row("Diagnostics", config?.Diagnostics, group?.Diagnostics ?? false),
        };
    }
}
