using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Tracks the auto-logon failure an agent reports on each poll: a report marks the agent failing
/// (time and a readable reason); a poll without one clears it. Only the changes are reported back,
/// so the caller logs each start and recovery once.
/// </summary>
public static class AutoLogonHealth
{
    public enum Transition
    {
        None,
        StartedFailing,
        Recovered,
    }

    public static Transition Apply(Agent agent, AutoLogonFailureReport? failure, DateTimeOffset now)
    {
        if (failure is null)
        {
            if (agent.AutoLogonFailedAt is null) return Transition.None;
            agent.AutoLogonFailedAt = null;
            agent.AutoLogonFailureReason = null;
            return Transition.Recovered;
        }

        var wasFailing = agent.AutoLogonFailedAt is not null;
        agent.AutoLogonFailedAt = failure.AtUtc ?? now;
        agent.AutoLogonFailureReason = AutoLogonFailureReport.Describe(failure.Status, failure.SubStatus);
        return wasFailing ? Transition.None : Transition.StartedFailing;
    }
}
