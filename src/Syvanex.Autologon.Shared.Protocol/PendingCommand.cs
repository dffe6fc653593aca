/*
 * Commands handed to the agent in PollResponse.PendingCommands, with arguments as JSON in
 * ParamsJson; outcomes travel back in PollRequest.CommandResults under the same CommandId.
 */
namespace Syvanex.Autologon.Shared.Protocol;

public class PendingCommand
{
    public Guid CommandId { get; set; }
    public string Type { get; set; } = "";
    public string? ParamsJson { get; set; }
}

public static class CommandTypes
{
    public const string Rotate = "rotate";
    public const string ResetPassword = "reset-password";
    public const string ForceLogoff = "force-logoff";
    public const string ForceLogon = "force-logon";
    public const string RefetchConfig = "refetch-config";
    public const string ReEnroll = "re-enroll";
    public const string UpdateAgent = "update-agent";
}

/// <summary>
/// Arguments for a reset-password command; CredentialType is a plain string defaulting to the
/// LocalAccount name, not the CredentialType enum.
/// </summary>
public sealed class ResetPasswordParams
{
    public string Username { get; set; } = "";
    public string CredentialType { get; set; } = "LocalAccount";
    public string NewPassword { get; set; } = "";
}
