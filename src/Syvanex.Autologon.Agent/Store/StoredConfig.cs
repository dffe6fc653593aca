namespace Syvanex.Autologon.Agent.Store;

/// <summary>
/// The agent's local copy of its configuration (config.json in the data directory): the settings
/// the server sends in a <c>ConfigBody</c> plus the state the agent keeps itself (licensing
/// verdict, clock-rollback watermark, schedule suppression, a staged rotation). Plain properties
/// only, so a JSON round trip copies it whole.
/// </summary>
public sealed class StoredConfig
{
    public long ConfigVersion { get; set; }
    public string ConfigHash { get; set; } = "";
    public StoredCredential? Credential { get; set; }

    public bool AutoLogon { get; set; }
    public bool AutoUnlock { get; set; }
    public bool ScheduledLogon { get; set; }
    public string? LogonSchedule { get; set; }
    public bool AutoRelogon { get; set; }
    public bool LockAfterLogon { get; set; }
    /// <summary>Close programs before a logoff; on unless the server says otherwise.</summary>
    public bool CloseProgramsBeforeLogoff { get; set; } = true;
    /// <summary>Park Windows' own AutoAdminLogon while a credential is deployed; on by default.</summary>
    public bool SuppressNativeAutoLogon { get; set; } = true;
    public bool HandleLegalNotice { get; set; }
    public bool HandleCtrlAltDel { get; set; }
    public bool RotationEnabled { get; set; }
    public string? RotationSchedule { get; set; }
    public string? ScheduleJson { get; set; }
    public int PollIntervalSeconds { get; set; } = 60;
    public bool Diagnostics { get; set; }
    public DateTimeOffset? LastRotatedAt { get; set; }

    // ---- licensing state (from the poll response's verdict) ----

    /// <summary>Whether the server grants this seat auto-logon. A config written before licensing
    /// existed has no verdict and counts as licensed.</summary>
    public bool LicensedForAutoLogon { get; set; } = true;
    /// <summary>Auto-logon stays allowed until this time without a fresh verdict; null = no deadline.</summary>
    public DateTimeOffset? LicenseCheckDeadlineUtc { get; set; }
    /// <summary>Highest UTC time seen (server time or local clock): the clock-rollback watermark.</summary>
    public DateTimeOffset? MaxSeenUtc { get; set; }

    /// <summary>Live schedule answer for the credential provider: true = outside every window.</summary>
    public bool ScheduleBlocksAutoLogon { get; set; }

    // ---- rotation staging (see RotationExecutor) ----

    public StoredCredential? StagedCredential { get; set; }
    public long StagedConfigVersion { get; set; }

    /// <summary>
    /// License gate (fail-closed): auto-logon only with a seat and, when a deadline is set, only
    /// until it. The time compared is the later of <paramref name="nowUtc"/> and the watermark, so
    /// turning the clock back does not stretch the deadline.
    /// </summary>
    public bool LicenseAllowsAutoLogon(DateTimeOffset nowUtc)
    {
        if (!LicensedForAutoLogon) return false;
        if (LicenseCheckDeadlineUtc is not { } deadline) return true;
        var effectiveNow = MaxSeenUtc is { } seen && seen > nowUtc ? seen : nowUtc;
        return effectiveNow <= deadline;
    }

    /// <summary>Raises the clock-rollback watermark to <paramref name="nowUtc"/>; never lowers it.</summary>
    public void ObserveClock(DateTimeOffset nowUtc)
    {
        if (MaxSeenUtc is null || nowUtc > MaxSeenUtc.Value)
            MaxSeenUtc = nowUtc;
    }
}

/// <summary>A credential as the agent holds it. The password is sealed only on disk (see
/// <see cref="LocalAgentStore"/>).</summary>
public sealed class StoredCredential
{
    /// <summary><c>"LocalAccount"</c> or <c>"ActiveDirectory"</c>.</summary>
    public string Type { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Domain { get; set; }
    public string Password { get; set; } = "";
}
