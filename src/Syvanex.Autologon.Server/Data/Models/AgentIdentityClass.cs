namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Whether the agent's machine is a workgroup machine or joined to a domain.</summary>
public enum AgentIdentityClass
{
    Workgroup,
    Domain,
}
