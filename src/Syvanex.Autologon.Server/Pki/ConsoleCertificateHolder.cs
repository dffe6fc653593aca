using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Server.Pki;

/// Hot-swappable holder for the server's console TLS leaf cert + cached
/// SslStreamCertificateContext. The Kestrel selection callback reads the holder per handshake,
/// so a CertAutomation (or CleanupTask) renew/revert/self-issue can swap the context atomically
/// without bouncing the process.
///
/// Concurrency: TLS handshakes run on many threads. The holder exposes two volatile fields
/// (Leaf + Context); readers do a single volatile read of Context. Writers build a new
/// SslStreamCertificateContext, then a single volatile-write to Context — the atomicity
/// point. Reads that race a writer see either the old or new context, never a torn state.
public sealed class ConsoleCertificateHolder
{
    private readonly ConsoleCertificateProvider _provider;
    private readonly IConsoleCertModeProvider _certMode;
    private readonly Microsoft.Extensions.Logging.ILogger<ConsoleCertificateHolder> _log;

    private volatile X509Certificate2 _leaf;
    private volatile SslStreamCertificateContext _context;

    private readonly object _gate = new();

    public ConsoleCertificateHolder(ConsoleCertificateProvider provider, IConsoleCertModeProvider certMode, Microsoft.Extensions.Logging.ILogger<ConsoleCertificateHolder> log)
    {
        _provider = provider;
        _certMode = certMode;
        _log = log;
        // Seed from current mode WITHOUT going through Swap — this is the initial value before
        // any request lands. Direct field writes are safe here because no reader has a handle
        // on the holder yet.
        var initial = provider.GetServedCertificate(certMode.Mode);
        _leaf = initial.Leaf;
        _context = BuildContext(initial, log);
    }

    /// <summary>Current leaf cert. Used for cert-expiry assertions and observability. May change
    /// when Swap() fires; consumers should re-read each time rather than caching.</summary>
    public X509Certificate2 Current => _leaf;

    /// <summary>Current SslStreamCertificateContext. Kestrel's per-handshake
    /// ServerCertificateSelectionCallback returns this; hot-swaps replace it via Swap().</summary>
    public SslStreamCertificateContext Context => _context;

    /// <summary>Build a fresh context and atomically replace the served context, then log the
    /// old and new thumbprints.</summary>
    public void Swap(ConsoleCert cert)
    {
        // The lock serializes writers, so oldThumb is always the leaf being replaced. Readers take
        // no lock: between these two writes, Context can already be new while Current is still
        // old.
        lock (_gate)
        {
            var oldThumb = _leaf.Thumbprint;
            // If BuildContext throws even on the leaf-only retry, the exception leaves Swap before
            // either field is written, so the old leaf and context keep being served.
            _context = BuildContext(cert, _log);
            _leaf = cert.Leaf;
            _log.LogInformation(
                "Console TLS certificate hot-swapped: {OldThumb} → {NewThumb} (expires {Exp:u}, intermediates={Chain})",
                oldThumb, cert.Leaf.Thumbprint, cert.Leaf.NotAfter.ToUniversalTime(), cert.Intermediates.Count);
        }
    }

    /// <summary>Convenience: re-read the certificate for the current mode and swap it in.</summary>
    public void ReloadForCurrentMode()
    {
        // The mode is read outside the lock, so two concurrent reloads can finish in either order,
        // and the last Swap wins.
        var newCert = _provider.GetServedCertificate(_certMode.Mode);
        Swap(newCert);
    }

    private static SslStreamCertificateContext BuildContext(ConsoleCert cert, Microsoft.Extensions.Logging.ILogger log)
    {
        // An empty collection is passed as null, so a leaf-only cert takes the same path as one
        // with no chain.
        var additional = cert.Intermediates.Count > 0 ? cert.Intermediates : null;
        try
        {
            // With offline: true, chain building uses only the supplied certificates and local
            // stores, with no network fetch of missing intermediates.
            return SslStreamCertificateContext.Create(cert.Leaf, additional, offline: true);
        }
        catch (Exception ex)
        {
            // Fall back to leaf-only when the supplied chain cannot be used.
            log.LogWarning(ex, "Could not build certificate context with the supplied chain; serving leaf only");
            // A failure here propagates: in the constructor the holder is never built, and in Swap
            // the current context stays.
            return SslStreamCertificateContext.Create(cert.Leaf, additionalCertificates: null, offline: true);
        }
    }
}
