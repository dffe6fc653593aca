using System.Security.Cryptography.X509Certificates;

namespace Syvanex.Autologon.Server.Pki;

/// <summary>Rotation bookkeeping. Nulls when absent.</summary>
public sealed class CaRotationInfo
{
    public DateTimeOffset? StartedAtUtc { get; set; }
    public string? StartedBy { get; set; }
    public DateTimeOffset? PromotedAtUtc { get; set; }
    public string? PromotedBy { get; set; }
}

/// <summary>
/// Point-in-time view of the CA: the active, next and previous CA certificates, the
/// server certificate presented to agents, and the rotation bookkeeping.
/// </summary>
public sealed class CaSnapshot
{
    public CaSnapshot(X509Certificate2 active, X509Certificate2? next,
        X509Certificate2? previous, X509Certificate2 agentServerCert, CaRotationInfo info)
    {
        Active = active; Next = next; Previous = previous;
        AgentServerCert = agentServerCert; Info = info;
        // Order is active, next, previous with absent entries dropped, so Trusted holds between
        // one and three certificates.
        Trusted = new[] { active, next, previous }
            .Where(c => c is not null).Select(c => c!).ToList();
    }

    public X509Certificate2 Active { get; }
    public X509Certificate2? Next { get; }
    public X509Certificate2? Previous { get; }
    public X509Certificate2 AgentServerCert { get; }
    public CaRotationInfo Info { get; }

    /// <summary>
    /// Previous takes priority over Next: once a previous certificate exists the phase is Overlap,
    /// even if Next is also set.
    /// </summary>
    public CaRotationPhase Phase => Previous is not null ? CaRotationPhase.Overlap
        : Next is not null ? CaRotationPhase.Introduced : CaRotationPhase.Stable;

    public IReadOnlyList<X509Certificate2> Trusted { get; }

    /// <summary>SHA-256 thumbprints of every trusted CA certificate.</summary>
    public IReadOnlyList<string> TrustedThumbprints =>
        Trusted.Select(Syvanex.Autologon.Shared.Protocol.CaEndorsement.Sha256Hex).ToList();
}
