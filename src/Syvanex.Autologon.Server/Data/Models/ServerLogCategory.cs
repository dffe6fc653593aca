namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Category of a server log entry.</summary>
public enum ServerLogCategory
{
    AgentCheckIn,
    AgentIdentity,
    AutoLogon,
    CaRotation,
    SsoSignIn,
}
