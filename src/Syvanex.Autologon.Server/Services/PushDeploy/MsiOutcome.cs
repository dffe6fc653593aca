namespace Syvanex.Autologon.Server.Services.PushDeploy;

/// <summary>How an msiexec run on a target ended: installed, worth retrying later, or failed.</summary>
public enum MsiOutcome
{
    Installed,
    Retryable,
    Failed,
}
