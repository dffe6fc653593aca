using System.Security.Cryptography.X509Certificates;

namespace Syvanex.Autologon.Agent.Security;

/// <summary>
/// The CA certificates this agent currently trusts. The poll client's HTTP handler holds a reference
/// to one of these, so pinning a new CA is a matter of replacing or extending the set and recreating
/// the connection — the agent never tears itself down on a CA rotation.
/// </summary>
public sealed class CaTrustSet
{
    /// <summary>
    /// The array is never changed in place: Add and Remove publish a new array, so a handshake
    /// thread always reads a complete snapshot. Add and Remove are not atomic with each other and
    /// assume a single writer.
    /// </summary>
    private volatile X509Certificate2[] _cas;
    /// <summary>
    /// This is written by connection threads during handshakes and read by the poll loop when
    /// pruning.
    /// </summary>
    private volatile string? _lastAnchor;

    public CaTrustSet(IEnumerable<X509Certificate2> cas) => _cas = cas.ToArray();

    public IReadOnlyList<X509Certificate2> Cas => _cas;

    public IReadOnlyList<string> Thumbprints =>
        _cas.Select(ServerCertificateValidator.Sha256Thumbprint).ToList();

    /// <summary>
    /// SHA-256 of the CA that verified the most recent acceptable server certificate.
    /// </summary>
    public string? LastAnchor => _lastAnchor;

    public bool Contains(string sha256) =>
        _cas.Any(c => string.Equals(ServerCertificateValidator.Sha256Thumbprint(c), sha256,
            StringComparison.OrdinalIgnoreCase));

    public void Add(X509Certificate2 ca)
    {
        // A duplicate is ignored, so a CA appears at most once in the set.
        if (Contains(ServerCertificateValidator.Sha256Thumbprint(ca))) return;
        var next = new X509Certificate2[_cas.Length + 1];
        _cas.CopyTo(next, 0);
        next[^1] = ca;
        _cas = next;
    }

    public void Remove(string sha256) =>
        _cas = _cas.Where(c => !string.Equals(
                ServerCertificateValidator.Sha256Thumbprint(c), sha256, StringComparison.OrdinalIgnoreCase))
            .ToArray();

    /// <summary>
    /// Validate a server certificate against whatever CA is currently pinned. Called from the
    /// HTTP handler's callback, which runs on connection threads and must stay thread-safe.
    /// </summary>
    public bool IsTrustedServerCert(X509Certificate2 cert)
    {
        if (!ServerCertificateValidator.IsTrustedServerCert(cert, _cas, out var anchor)) return false;
        // This records only successful validations, so a rejected certificate never moves the
        // anchor.
        _lastAnchor = anchor;
        return true;
    }
}
