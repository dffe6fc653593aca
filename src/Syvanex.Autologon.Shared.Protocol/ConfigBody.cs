namespace Syvanex.Autologon.Shared.Protocol;

/// <summary>
/// Settings the agent applies; CloseProgramsBeforeLogoff and SuppressNativeAutoLogon default to
/// true when absent from the JSON.
/// </summary>
public class ConfigBody
{
    public CredentialPayload? Credential { get; set; }
    public bool AutoLogon { get; set; }
    public bool AutoUnlock { get; set; }
    public bool ScheduledLogon { get; set; }
    public bool Diagnostics { get; set; }
    public string? LogonSchedule { get; set; }
    public bool AutoRelogon { get; set; }
    public bool LockAfterLogon { get; set; }
    /// <summary>Close programs before the logoff.</summary>
    public bool CloseProgramsBeforeLogoff { get; set; } = true;
    public bool SuppressNativeAutoLogon { get; set; } = true;
    public bool HandleLegalNotice { get; set; }
    public bool HandleCtrlAltDel { get; set; }
    public bool RotationEnabled { get; set; }
    public string? RotationSchedule { get; set; }
    /// <summary>
    /// Default poll interval in seconds when the server sends none.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 60;
    /// <summary>Schedule JSON (see <see cref="Schedule"/>); the agent parses and
    /// evaluates it locally.</summary>
    public string? ScheduleJson { get; set; }
    /// <summary>When the last rotation/reset committed.</summary>
    public DateTimeOffset? LastRotatedAt { get; set; }
}
