using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// The effective Ctrl+Alt+Del policy. Windows loads no credential provider
/// until a user has pressed Ctrl+Alt+Del, so when it is required and not
/// handled, auto-logon is blocked.
/// </summary>
public static class CtrlAltDelBlock
{
    /// <summary>
    /// The explanation a blocked agent can show.
    /// </summary>
    public const string Explanation =
        "This machine's logon screen requires Ctrl+Alt+Del, and Windows loads no " +
        "credential provider until someone presses it, so auto-logon cannot run. " +
        "Turn on Handle Ctrl-Alt-Del for this agent or its group.";

    /// <summary>
    /// Whether the policy blocks auto-logon for an agent. An agent is blocked when
    /// it has reported that Ctrl+Alt+Del is required, auto-logon is on, a
    /// credential is assigned and Ctrl+Alt+Del is not handled.
    /// </summary>
    /// <param name="agent">The agent, carrying its last reported policy.</param>
    /// <param name="config">The agent's config; overrides shadow the group.</param>
    /// <param name="group">The agent's effective group.</param>
    public static bool IsBlocked(Agent agent, AgentConfig? config, Group? group)
    {
        // Only an explicit true report counts; false or not yet reported never blocks. Without a
        // group there is nothing to inherit, so it is treated as not blocked.
        if (agent.CtrlAltDelRequired != true || group is null)
        {
            return false;
        }

        // A per-agent value set in the config wins over the group's; with no config, the group
        // decides both settings.
        var autoLogon = config?.AutoLogon ?? group.AutoLogon;
        var handled = config?.HandleCtrlAltDel ?? group.HandleCtrlAltDel;
        // A credential must be assigned on the agent's config itself; a group alone never makes
        // the agent blocked.
        return autoLogon && config?.CredentialId is not null && !handled;
    }
}
