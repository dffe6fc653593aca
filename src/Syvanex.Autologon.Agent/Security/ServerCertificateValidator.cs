using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.Autologon.Agent.Security;

/// <summary>
/// Validates the agent-facing server certificate: must chain to ONE of a set of pinned CAs (not the
/// machine's trusted root store), must carry the agent.autologon.internal SAN and the serverAuth EKU.
/// </summary>
public static class ServerCertificateValidator
{
    public const string ExpectedSan = "agent.autologon.internal";
    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";

    /// <summary>Single-CA convenience overload (kept for callers that pin exactly one CA).</summary>
    public static bool IsTrustedServerCert(X509Certificate2 cert, X509Certificate2 caCert) =>
        IsTrustedServerCert(cert, [caCert], out _);

    /// <summary>
    /// Validate <paramref name="cert"/> against the pinned CA set. Chain validation is delegated to
    /// <see cref="X509Chain"/> (CustomRootTrust over the pinned CAs). Revocation is off (internal CA,
    /// no OCSP/CRL). On success, <paramref name="anchorSha256"/> is the SHA-256 of the terminal
    /// element of the built chain, used by <see cref="Security.CaRotationHandler"/>.
    /// </summary>
    public static bool IsTrustedServerCert(X509Certificate2 cert, IReadOnlyList<X509Certificate2> cas, out string? anchorSha256)
    {
        anchorSha256 = null;
        // An empty pinned set rejects every certificate.
        if (cert is null || cas.Count == 0) return false;

        using var chain = new X509Chain();
        // CustomRootTrust limits anchors to the pinned CAs, so a root in the machine store alone
        // never validates. Successors are installed there too, but the chain still only trusts
        // what is pinned.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        foreach (var ca in cas) chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!chain.Build(cert) || chain.ChainElements.Count == 0) return false;

        // Identity checks stay with the leaf: it must be the server's and must permit server auth.
        var sanOk = (cert.Extensions["2.5.29.17"]?.Format(false) ?? string.Empty)
            .Contains(ExpectedSan, StringComparison.OrdinalIgnoreCase);
        if (!sanOk) return false;

        var eku = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (eku is null || !eku.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == ServerAuthOid))
            return false;

        // The chain's terminal element is the pinned CA that anchored it.
        var elements = chain.ChainElements;
        // In a built chain the last element is the root, which under CustomRootTrust is one of the
        // pinned CAs.
        anchorSha256 = Sha256Thumbprint(elements[^1].Certificate);
        return true;
    }

    /// <summary>
    /// Whether <paramref name="cert"/> chains to <paramref name="ca"/> as the only trusted root.
    /// </summary>
    public static bool IsIssuedBy(X509Certificate2 cert, X509Certificate2 ca)
    {
        // With one CA as the only custom root, success means cert chains to that CA and not to any
        // other pinned one.
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert);
    }

    public static string Sha256Thumbprint(X509Certificate2 cert) =>
        Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant();
}
