namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Progress of one push-deployment target.</summary>
public enum PushDeploymentState
{
    Pending,
    Installing,
    AwaitingCheckIn,
    Succeeded,
    Upgraded,
    Failed,
}
