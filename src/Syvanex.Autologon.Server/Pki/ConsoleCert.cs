using System.Security.Cryptography.X509Certificates;

namespace Syvanex.Autologon.Server.Pki;

/// Records the parsed leaf + intermediate chain returned by each cert source.
/// When at least one intermediate is present the caller (ConsoleCertificateHolder) passes the
/// collection to SslStreamCertificateContext.Create.
public sealed record ConsoleCert(X509Certificate2 Leaf, X509Certificate2Collection Intermediates)
{
    /// Convenience accessor for diagnostics/logging.
    public int IntermediateCount => Intermediates.Count;
}
