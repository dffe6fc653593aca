namespace Syvanex.Autologon.Shared.Protocol;

public class PollRequest
{
    /// <summary>
    /// Both sides carry a protocol version so either can detect a peer speaking a different layout.
    /// </summary>
    public int ProtocolVersion { get; set; } = 1;
    public string AgentId { get; set; } = "";
    public long ConfigVersion { get; set; }
    public string ConfigHash { get; set; } = "";
    /// <summary>Machine fingerprint reported by the agent. Null = legacy.</summary>
    public string? MachineFingerprint { get; set; }
    /// <summary>
    /// Null and empty both mean no command results are being reported.
    /// </summary>
    public List<CommandResultItem>? CommandResults { get; set; } = new();
    /// <summary>The agent's most recent autologon failure, if any.</summary>
    public AutoLogonFailureReport? AutoLogonFailure { get; set; }
    /// <summary>SHA-256 thumbprints of the CA certificates the agent trusts.
    /// Absent = a legacy agent.</summary>
    public List<string>? TrustedCaThumbprints { get; set; }
    /// <summary>Whether Ctrl+Alt+Del is required at sign-in on this machine.
    /// Absent = not known yet.</summary>
    public bool? CtrlAltDelRequired { get; set; }
}

/// <summary>Logon status and sub-status as hex strings ("0xC000006D"), plus
/// the UTC time of the failure.</summary>
public class AutoLogonFailureReport
{
    public string Status { get; set; } = "";
    public string? SubStatus { get; set; }
    public DateTimeOffset? AtUtc { get; set; }

    /// <summary>Human reading for a logon failure status.</summary>
    public static string Describe(string status, string? subStatus)
    {
        // Sub-status is matched first because it is more specific: 0xC000006D with sub-status
        // 0xC000006A reads as wrong password. Matching is case-insensitive through upper-casing,
        // and a null status falls through to the generic text.
        return (subStatus?.ToUpperInvariant(), status?.ToUpperInvariant()) switch
        {
            ("0XC000006A", _) => "wrong password",
            ("0XC0000064", _) => "no such user",
            (_, "0XC0000234") => "account locked out",
            (_, "0XC0000224") => "password must be changed",
            (_, "0XC0000072") => "account disabled",
            (_, "0XC0000071") => "password expired",
            (_, "0XC0000193") => "account expired",
            (_, "0XC000006E") => "account restriction (logon hours or workstation)",
            (_, "0XC000015B") => "logon type not granted on this machine",
            (_, "0XC000006D") => "user name or password incorrect",
            _ => $"logon failed ({status})",
        };
    }
}

public class CommandResultItem
{
    public Guid CommandId { get; set; }
    public bool Success { get; set; }
    public string? Detail { get; set; }
}

public class PollResponse
{
    public int ProtocolVersion { get; set; } = 1;
    /// <summary>
    /// The agent uses this value as its next wait, overriding the configured interval.
    /// </summary>
    public int NextPollIntervalSeconds { get; set; }
    public DateTimeOffset ServerTime { get; set; }
    public LicenseVerdict? License { get; set; }
    public ConfigVerdict ConfigVerdict { get; set; } = new();
    /// <summary>SHA-256 (lower hex) of the logo PNG the server holds, or
    /// null when it has none.</summary>
    public string? LogoHash { get; set; }
    public List<PendingCommand> PendingCommands { get; set; } = new();
    /// <summary>CA trust and rotation information for the agent.</summary>
    public CaRotationAdvert? CaRotation { get; set; }
}

public class LicenseVerdict
{
    public string Tier { get; set; } = "";
    public bool LicensedForAutoLogon { get; set; }
    public DateTimeOffset LicenseCheckDeadlineUtc { get; set; }
}

public class ConfigVerdict
{
    /// <summary>
    /// When Current is true the agent's config is up to date and the version, hash and body may be
    /// null.
    /// </summary>
    public bool Current { get; set; }
    public long? ConfigVersion { get; set; }
    public string? ConfigHash { get; set; }
    public ConfigBody? ConfigBody { get; set; }
}
