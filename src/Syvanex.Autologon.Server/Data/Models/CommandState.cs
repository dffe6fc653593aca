namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Lifecycle of a queued agent command.</summary>
public enum CommandState
{
    Queued = 0,
    Delivered,
    Acknowledged,
}
