namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>A named set of agents sharing one configuration.</summary>
public class Group
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";

    public bool IsDefault { get; set; }

    /// <summary>
    /// Defaults to 60, meaning a new group polls once a minute, assuming this is a count of
    /// seconds.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 60;
    public bool AutoLogon { get; set; }
    public bool AutoUnlock { get; set; }

    public bool ScheduledLogon { get; set; }

    /// <summary>
    /// Nullable, so a group can have ScheduledLogon without a stored schedule string; this type
    /// does not check the two agree.
    /// </summary>
    public string? LogonSchedule { get; set; }

    public bool AutoRelogon { get; set; }
    public bool LockAfterLogon { get; set; }
    public bool HandleLegalNotice { get; set; }
    public bool HandleCtrlAltDel { get; set; }

    public bool RotationEnabled { get; set; }

    /// <summary>Three-state per-group rule: null = inherit the server-wide default.</summary>
    public bool? CloseProgramsBeforeLogoff { get; set; }

    /// <summary>Three-state per-group rule: null = inherit the server-wide default.</summary>
    public bool? SuppressNativeAutoLogon { get; set; }

    /// <summary>
    /// Nullable like LogonSchedule; RotationEnabled does not guarantee a value is present.
    /// </summary>
    public string? RotationSchedule { get; set; }

    public string? ScheduleJson { get; set; }

    public bool Diagnostics { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Initialised to an empty list so adding agents to a new group needs no null check.
    /// </summary>
    public ICollection<Agent> Agents { get; set; } = new List<Agent>();

    /// <summary>Enrollment tokens bound to this group.</summary>
    public ICollection<EnrollmentToken> EnrollmentTokens { get; set; } = new List<EnrollmentToken>();
}
