namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// An enrolled machine. The current certificate identifies it, with an optional pending certificate
/// during rotation.
/// </summary>
public class Agent
{
    /// <summary>Server-assigned agent identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>Thumbprint of the agent's certificate.</summary>
    public string CertThumbprint { get; set; } = "";

    /// <summary>Serial number of the agent's certificate.</summary>
    public string CertSerialNumber { get; set; } = "";

    /// <summary>
    /// Expiry of the current certificate, matching CertThumbprint.
    /// </summary>
    public DateTimeOffset CertExpiry { get; set; }

    /// <summary>Thumbprint of the CA certificate that signed <see cref="CertThumbprint"/>.</summary>
    public string? CertCaThumbprint { get; set; }

    /// <summary>
    /// Thumbprint of the pending (next) certificate for this agent.
    /// Null when no rotation is pending.
    /// </summary>
    public string? PendingCertThumbprint { get; set; }

    /// <summary>SerialNumber of the pending cert — see <see cref="PendingCertThumbprint"/>.</summary>
    public string? PendingCertSerialNumber { get; set; }

    /// <summary>
    /// Null whenever no rotation is pending, like the other PendingCert fields.
    /// </summary>
    public DateTimeOffset? PendingCertExpiry { get; set; }

    /// <summary>
    /// Thumbprint of the CA certificate that signed the pending cert.
    /// </summary>
    public string? PendingCertCaThumbprint { get; set; }

    /// <summary>Comma-separated thumbprints of the CA certificates trusted for this agent.</summary>
    public string? TrustedCaThumbprints { get; set; }

    // --- Grouping ---

    public Guid GroupId { get; set; }

    /// <summary>
    /// Required navigation. EF fills it when loaded, and it is null until then despite the null!
    /// initializer.
    /// </summary>
    public Group Group { get; set; } = null!;

    /// <summary>Per-agent bypass for group-level IP restrictions.</summary>
    public bool IsAllowListed { get; set; }

    // --- Server-managed metadata ---

    public AgentEnrollmentState EnrollmentState { get; set; }

    /// <summary>
    /// Time the agent enrolled.
    /// </summary>
    public DateTimeOffset EnrolledAt { get; set; }

    /// <summary>
    /// Null until the agent first checks in.
    /// </summary>
    public DateTimeOffset? LastSeenAt { get; set; }

    /// <summary>Last-reported machine hostname.</summary>
    public string? Hostname { get; set; }

    /// <summary>Identity classification of the agent's machine.</summary>
    public AgentIdentityClass IdentityClass { get; set; }

    /// <summary>Last-reported machine SID.</summary>
    public string? MachineSid { get; set; }

    /// <summary>Last-reported machine domain.</summary>
    public string? MachineDomain { get; set; }

    /// <summary>Machine identity fingerprint.</summary>
    public string? MachineFingerprint { get; set; }

    /// <summary>UTC timestamp of when a clone was first suspected. Null = not suspected.</summary>
    public DateTimeOffset? CloneSuspectedAt { get; set; }

    /// <summary>The fingerprint that triggered the clone flag. Null = not suspected.</summary>
    public string? CloneConflictFingerprint { get; set; }

    /// <summary>Last config hash known for this agent.</summary>
    public string LastKnownConfigHash { get; set; } = "";

    /// <summary>
    /// Last config version reported back, compared with AgentConfig.ConfigVersion.
    /// </summary>
    public long LastKnownConfigVersion { get; set; }

    // --- Reported failure state ---

    /// <summary>
    /// UTC timestamp when the agent most recently reported an auto-logon failure.
    /// Null = no failure reported.
    /// </summary>
    public DateTimeOffset? AutoLogonFailedAt { get; set; }

    /// <summary>Reason string from the most recent failure report.</summary>
    public string? AutoLogonFailureReason { get; set; }

    /// <summary>
    /// Whether ctrl-alt-del is required at the logon prompt, as reported by the agent.
    /// Null = not yet reported.
    /// </summary>
    public bool? CtrlAltDelRequired { get; set; }

    /// <summary>
    /// Null until a config row is created for this agent.
    /// </summary>
    public AgentConfig? Config { get; set; }

    /// <summary>
    /// Initialized empty so code can add commands without a null check.
    /// </summary>
    public ICollection<Command> Commands { get; set; } = new List<Command>();
}
