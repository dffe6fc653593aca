namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// Per-agent settings. Each nullable bool or int is null when unset, as distinct from false or
/// zero.
/// </summary>
public class AgentConfig
{
    public Guid Id { get; set; }

    public Guid AgentId { get; set; }

    public Agent Agent { get; set; } = null!;

    public Guid? CredentialId { get; set; }

    public Credential? Credential { get; set; }

    /// <summary>
    /// Compared with Agent.LastKnownConfigVersion to tell whether the agent has applied the current
    /// settings.
    /// </summary>
    public long ConfigVersion { get; set; }

    // --- Logon settings ---

    public bool? AutoLogon { get; set; }

    public bool? AutoUnlock { get; set; }

    public bool? ScheduledLogon { get; set; }

    /// <summary>
    /// Schedule text used alongside ScheduledLogon.
    /// </summary>
    public string? LogonSchedule { get; set; }

    public bool? AutoRelogon { get; set; }

    /// <summary>Lock the workstation after the user logs on.</summary>
    public bool? LockAfterLogon { get; set; }

    /// <summary>Automatically dismiss the Windows legal notice prompt.</summary>
    public bool? HandleLegalNotice { get; set; }

    /// <summary>Handle the ctrl-alt-del prompt on the lock screen.</summary>
    public bool? HandleCtrlAltDel { get; set; }

    public bool? RotationEnabled { get; set; }

    /// <summary>Ask running programs to close before logging off.</summary>
    public bool? CloseProgramsBeforeLogoff { get; set; }

    /// <summary>Suppress the native Windows auto-logon between agent-driven cycles.</summary>
    public bool? SuppressNativeAutoLogon { get; set; }

    /// <summary>Cron expression controlling credential rotation.</summary>
    public string? RotationSchedule { get; set; }

    /// <summary>Schedule stored as JSON.</summary>
    public string? ScheduleJson { get; set; }

    /// <summary>
    /// Null when no per-agent interval is set.
    /// </summary>
    public int? PollIntervalSeconds { get; set; }

    /// <summary>True enables verbose logging on the agent.</summary>
    public bool? Diagnostics { get; set; }

    /// <summary>Hash of the config fields.</summary>
    public string ConfigHash { get; set; } = "";

    /// <summary>
    /// Time of the last change to this config row.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
}
