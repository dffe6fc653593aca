using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Server.Pki;

/// <summary>
/// Supplies the server's own TLS (HTTPS) certificate — the one the Kestrel listener on
/// the configured HTTPS port presents to console browsers.
///
/// Selection, in priority order:
///   1. <b>Pushed</b> (Manual mode only) — a certificate pushed to this replica
///      (<c>console-pushed.dpapi</c>, DPAPI-protected on Windows, plaintext elsewhere).
///   2. <b>ACME</b> (Acme mode only) — the certificate issued for this install
///      (<c>console-acme.dpapi</c>).
///   3. <b>Operator file</b> — <c>Console:CertPath</c> PFX when configured, outside Acme mode.
///   4. <b>Self-signed dev cert</b> — always available as the fallback so a vanilla
///      install comes up, with a loud warning that browsers will not trust it.
/// </summary>
public class ConsoleCertificateProvider
{
    /// <summary>
    /// Extended key usage OID for TLS server authentication; a certificate whose EKU extension
    /// lacks it is rejected on install.
    /// </summary>
    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";

    // MachineKeySet + Exportable + PersistKeySet: the private key lives in the machine
    // store and stays exportable, so the loaded certificate can be re-exported as a PFX.
    // The same flags are used everywhere a PFX is loaded here.
    private const X509KeyStorageFlags LoadFlags =
        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

    private readonly ILogger<ConsoleCertificateProvider> _log;
    private readonly IConfiguration _config;
    private readonly string _dataDir;
    private readonly Func<string> _externalFqdn;

    private const string DevCertFileName = "console-dev.dpapi";
    private const string PushedCertFileName = "console-pushed.dpapi";
    private const string AcmeCertFileName = "console-acme.dpapi";

    private string PushedCertPath => Path.Combine(_dataDir, PushedCertFileName);
    private string AcmeCertPath => Path.Combine(_dataDir, AcmeCertFileName);

    public ConsoleCertificateProvider(ILogger<ConsoleCertificateProvider> log,
        IConfiguration config, Func<string>? externalFqdn = null)
    {
        _log = log;
        _config = config;
        // Without a supplied delegate the external FQDN is empty, so SelfSignedNames adds nothing
        // for it and starts with the resolved hostname.
        _externalFqdn = externalFqdn ?? (() => "");
        // Both the slot files and the dev certificate live here; the directory is created on
        // demand before any write.
        _dataDir = config["Pki:DataDir"] ?? Path.Combine(AppContext.BaseDirectory, "pki-data");
    }

    /// <summary>The cert WebHost binds HTTPS with — see the priority list on the class.</summary>
    public ConsoleCert GetServedCertificate(ConsoleCertMode mode)
    {
        // The pushed slot is only served in Manual mode; a certificate left over in the
        // slot from a previous configuration does not outrank the other modes.
        if (mode == ConsoleCertMode.Manual && TryLoadSlot(PushedCertPath, "pushed", out ConsoleCert? pushed))
            return pushed!;

        // The ACME slot is only served in Acme mode.
        if (mode == ConsoleCertMode.Acme && TryLoadSlot(AcmeCertPath, "ACME", out ConsoleCert? acme))
            return acme!;

        // The operator file is used only if the path exists on disk; a configured path to a
        // missing file silently falls through to the self-signed certificate.
        string? path = _config["Console:CertPath"];
        if (mode != ConsoleCertMode.Acme && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            _log.LogInformation("Loading console TLS certificate from {Path}", path);
            X509Certificate2Collection operatorCol = X509CertificateLoader.LoadPkcs12CollectionFromFile(
                path, _config["Console:CertPassword"], LoadFlags);
            // A PFX with no private key throws here from Split instead of falling back, so a bad
            // operator file stops the certificate from being served.
            return Split(operatorCol);
        }

        // Only SelfSigned mode re-issues the dev cert on a name change; Manual and Acme fall back
        // to whatever dev cert is persisted, as long as it is not expiring.
        return new ConsoleCert(GetOrCreateDevCertificate(followNames: mode == ConsoleCertMode.SelfSigned),
            new X509Certificate2Collection());
    }

    /// <summary>Loads a stored protected collection if present and not expiring within a
    /// day. False → caller falls through to the next source.</summary>
    private bool TryLoadSlot(string path, string label, out ConsoleCert? cert)
    {
        cert = null;
        if (!File.Exists(path)) return false;
        try
        {
            ConsoleCert loaded = Split(LoadProtectedCollection(path));
            // A one-day margin: a certificate expiring within 24 hours is treated as already
            // unusable, so the next source is served instead.
            if (loaded.Leaf.NotAfter.ToUniversalTime() <= DateTime.UtcNow.AddDays(1))
            {
                _log.LogWarning("{Label} console cert expired/expiring ({Exp:u}) — falling back",
                    label, loaded.Leaf.NotAfter.ToUniversalTime());
                return false;
            }
            _log.LogInformation(
                "Loading {Label} console TLS certificate (subject={Subject}, thumbprint={Thumb}, intermediates={Chain})",
                label, loaded.Leaf.Subject, loaded.Leaf.Thumbprint, loaded.IntermediateCount);
            cert = loaded;
            return true;
        }
        catch (Exception ex)
        {
            // Any load failure, including DPAPI unprotect or a missing key, counts as absent, so a
            // corrupt slot file never stops the server from binding.
            _log.LogWarning(ex, "Failed to load {Label} console cert; falling back", label);
            return false;
        }
    }

    /// <summary>
    /// Console:Hostname if set; otherwise the machine's fully-qualified domain name
    /// (DNS host name + DNS domain), then the bare machine name, and finally "localhost".
    /// </summary>
    private string ResolveHostname()
    {
        string configured = (_config["Console:Hostname"] ?? "").Trim();
        if (!string.IsNullOrEmpty(configured)) return configured;

        try
        {
            IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
            string host = props.HostName;
            string domain = props.DomainName;
            // Appends the domain only when the host name does not already end with it, e.g.
            // "web01" + "corp.local" gives "web01.corp.local", while "web01.corp.local" is left
            // unchanged.
            if (!string.IsNullOrWhiteSpace(host))
                return !string.IsNullOrWhiteSpace(domain) && !host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)
                    ? host + "." + domain
                    : host;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not resolve this machine's FQDN for the console certificate");
        }

        // Last resort when FQDN lookup fails or returns an empty host name.
        return !string.IsNullOrWhiteSpace(Environment.MachineName) ? Environment.MachineName : "localhost";
    }

    /// <summary>
    /// The names the console self-signed cert is issued for: the external FQDN first when
    /// set, then the hostname <c>ResolveHostname</c> derives, then "localhost" —
    /// trimmed, de-duplicated, ordered most-specific first since the first entry becomes
    /// the certificate's subject CN.
    /// </summary>
    internal IReadOnlyList<string> SelfSignedNames()
    {
        List<string> names = [];

        void Add(string n)
        {
            // A trailing dot is dropped so "host.example." and "host.example" de-duplicate to one
            // entry.
            n = (n ?? "").Trim().TrimEnd('.');
            // The comparison ignores case, so the first spelling added wins and keeps its
            // position.
            if (n.Length > 0 && !names.Contains(n, StringComparer.OrdinalIgnoreCase))
                names.Add(n);
        }

        Add(_externalFqdn());
        Add(ResolveHostname());
        Add("localhost");

        return names;
    }

    /// <summary>
    /// Names match only if the CN equals names[0] and the DNS SANs are exactly the set of names,
    /// with nothing extra and nothing missing.
    /// </summary>
    private static bool HasNames(X509Certificate2 cert, IReadOnlyList<string> names)
    {
        string cn = cert.GetNameInfo(X509NameType.SimpleName, false);
        var sans = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(e => e.EnumerateDnsNames()).ToList();
        // CN is names[0] by construction; SANs are an unordered set compared as such.
        return string.Equals(cn, names[0], StringComparison.OrdinalIgnoreCase)
            && sans.Count == names.Count && names.All(n => sans.Contains(n, StringComparer.OrdinalIgnoreCase));
    }

    private static string Describe(X509Certificate2 cert) =>
        string.Join(", ", cert.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(e => e.EnumerateDnsNames()));

    /// <summary>Generates and persists a fresh self-signed cert so a rebind picks up a
    /// hostname change.</summary>
    public ConsoleCert RegenerateSelfSigned()
    {
        Directory.CreateDirectory(_dataDir);
        IReadOnlyList<string> names = SelfSignedNames();
        X509Certificate2 cert = CreateSelfSigned(names);
        string path = Path.Combine(_dataDir, DevCertFileName);
        SaveProtected(cert.Export(X509ContentType.Pfx), path);
        _log.LogInformation("Regenerated self-signed console cert (names={Names}, thumbprint={Thumb})",
            string.Join(", ", names), cert.Thumbprint);
        return new ConsoleCert(cert, new X509Certificate2Collection());
    }

    /// <summary>
    /// Validates and installs a certificate pushed to this replica into the pushed slot
    /// (persisted DPAPI-protected at rest), served in Manual mode.
    /// </summary>
    public ConsoleCert InstallPushedCertificate(byte[] pfxBytes, string? password) =>
        InstallToSlot(pfxBytes, password, PushedCertPath, "pushed");

    /// <summary>Validates and installs an ACME-issued certificate into the ACME slot
    /// (<c>console-acme.dpapi</c>), served in Acme mode.</summary>
    public ConsoleCert InstallAcmeCertificate(byte[] pfxBytes) =>
        InstallToSlot(pfxBytes, "", AcmeCertPath, "ACME");

    private ConsoleCert InstallToSlot(byte[] pfxBytes, string? password, string slotPath, string label)
    {
        X509Certificate2Collection col;
        // The loader's exception is wrapped as ArgumentException so callers can report bad input
        // uniformly; only its message is kept.
        try { col = X509CertificateLoader.LoadPkcs12Collection(pfxBytes, password, LoadFlags); }
        catch (Exception ex) { throw new ArgumentException("Certificate could not be parsed as PKCS#12/PFX: " + ex.Message); }

        ConsoleCert cert = Split(col);
        // Validation throws before anything is written, so a rejected certificate never replaces
        // the current slot contents.
        ValidateForConsole(cert.Leaf);

        // Persist the leaf plus its intermediates as one PFX.
        var pushed = new X509Certificate2Collection { cert.Leaf };
        // Self-signed roots were dropped by Split, so the stored PFX holds only the leaf and its
        // intermediates.
        pushed.AddRange(cert.Intermediates);
        Directory.CreateDirectory(_dataDir);
        SaveProtected(Export(pushed), slotPath);
        _log.LogInformation(
            "Installed {Label} console TLS certificate (subject={Subject}, thumbprint={Thumb}, expires {Exp:u}, intermediates={Chain})",
            label, cert.Leaf.Subject, cert.Leaf.Thumbprint, cert.Leaf.NotAfter.ToUniversalTime(),
            cert.IntermediateCount);
        return cert;
    }

    /// <summary>
    /// Builds a PFX for the console from an operator-supplied PEM bundle.
    /// <c>certPem</c>/<c>keyPem</c> are the leaf's PEM pair; <c>chainPem</c> is optional
    /// and its certificates are added to the same PFX collection.
    /// </summary>
    public static byte[] PfxFromPem(string certPem, string keyPem, string? chainPem)
    {
        using X509Certificate2 leaf = X509Certificate2.CreateFromPem(certPem, keyPem);
        // The leaf is reloaded from its own PFX export so its key uses LoadFlags and stays
        // exportable when the collection is exported again.
        X509Certificate2Collection col = new(
            X509CertificateLoader.LoadPkcs12(leaf.Export(X509ContentType.Pfx), null, LoadFlags));
        if (!string.IsNullOrWhiteSpace(chainPem))
        {
            var chain = new X509Certificate2Collection();
            chain.ImportFromPem(chainPem);
            col.AddRange(chain);
        }
        return Export(col);
    }

    /// <summary>
    /// Splits a loaded collection into the leaf (the first certificate with a private key)
    /// and the distinct, non-self-signed intermediates.
    /// </summary>
    private static ConsoleCert Split(X509Certificate2Collection col)
    {
        var all = col.OfType<X509Certificate2>().ToList();
        // The leaf is the first certificate that has a private key, whatever its position in the
        // collection; no key at all is an error.
        X509Certificate2 leafSrc = all.FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new ArgumentException("Certificate has no private key — a console TLS cert must include its key.");
        var intermediates = new X509Certificate2Collection();
        foreach (var c in all)
        {
            // Thumbprint matching removes the leaf and any duplicate copies, so repeated
            // certificates in a bundle are kept only once.
            if (c.Thumbprint == leafSrc.Thumbprint) continue;
            // A root is recognised by its subject bytes equalling its issuer bytes; roots are
            // never sent as intermediates.
            if (IsSelfSigned(c)) continue;
            if (intermediates.OfType<X509Certificate2>().Any(x => x.Thumbprint == c.Thumbprint)) continue;
            intermediates.Add(c);
        }
        return new ConsoleCert(leafSrc, intermediates);
    }

    private static bool IsSelfSigned(X509Certificate2 c) =>
        c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData);

    // Rejects unusable certs before they are persisted; the hostname check is a warn-only
    // nudge, since a cert for a different name than the server's hostname is a likely
    // operator error, not a hard violation.
    private void ValidateForConsole(X509Certificate2 cert)
    {
        if (!cert.HasPrivateKey)
            throw new ArgumentException("Certificate has no private key — a console TLS cert must include its key.");
        DateTime now = DateTime.UtcNow;
        DateTime notAfter = cert.NotAfter.ToUniversalTime();
        DateTime notBefore = cert.NotBefore.ToUniversalTime();
        if (notAfter <= now)
            throw new ArgumentException($"Certificate expired {notAfter:u}.");
        // Five minutes of tolerance for clock skew between the issuer and this machine.
        if (notBefore > now.AddMinutes(5))
            throw new ArgumentException($"Certificate is not yet valid (NotBefore {notBefore:u}).");
        // Only checked when an EKU extension is present; a certificate with no EKU extension is
        // accepted.
        foreach (var eku in cert.Extensions.OfType<X509EnhancedKeyUsageExtension>())
        {
            if (!eku.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == ServerAuthOid))
                throw new ArgumentException("Certificate EKU does not permit server authentication (serverAuth).");
        }
        string host = ResolveHostname();
        if (!string.IsNullOrWhiteSpace(host) && !CertMatchesHostname(cert, host))
            _log.LogWarning("Pushed console cert subject/SAN does not appear to cover Console:Hostname '{Host}' (subject={Subject}) — installing anyway",
                host, cert.Subject);
    }

    private static bool CertMatchesHostname(X509Certificate2 cert, string hostname)
    {
        // A substring check, so a CN that merely begins with the hostname also counts as a match.
        if (cert.Subject.Contains("CN=" + hostname, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var san in cert.Extensions.OfType<X509SubjectAlternativeNameExtension>())
            if (san.EnumerateDnsNames().Any(d => string.Equals(d, hostname, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    // Standing dev cert. `followNames` (SelfSigned mode only): a persisted dev cert is
    // re-issued when its names (CN + DNS SANs) differ from SelfSignedNames(). An expired
    // or expiring persisted cert is always re-issued.
    private X509Certificate2 GetOrCreateDevCertificate(bool followNames)
    {
        Directory.CreateDirectory(_dataDir);
        string devCertPath = Path.Combine(_dataDir, DevCertFileName);
        IReadOnlyList<string> names = SelfSignedNames();
        // The delegate's result is only compared with null, so with the default delegate this is
        // true whenever a delegate value is returned.
        bool extFqdnConfigured = _externalFqdn() is not null;

        if (File.Exists(devCertPath))
        {
            try
            {
                X509Certificate2 loaded = LoadProtected(devCertPath);
                if (loaded.NotAfter.ToUniversalTime() <= DateTime.UtcNow.AddDays(1))
                    _log.LogWarning("Persisted console dev cert expired/expiring; regenerating");
                else if (followNames && extFqdnConfigured && !HasNames(loaded, names))
                    _log.LogWarning("Persisted self-signed console cert names ({Have}) differ from the console's names ({Want}); re-issuing it",
                        Describe(loaded), string.Join(", ", names));
                else
                {
                    _log.LogInformation("Loaded persisted self-signed console dev cert (subject={Subject}, names={Names}, expires {Exp:u})",
                        loaded.Subject, Describe(loaded), loaded.NotAfter.ToUniversalTime());
                    return loaded;
                }
                // Only reached when the loaded certificate is rejected; the accepted one is
                // returned undisposed.
                loaded.Dispose();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to load persisted console dev cert; regenerating");
            }
        }

        _log.LogWarning("Generating a SELF-SIGNED console TLS certificate for '{Names}'. Browsers will warn. Configure Console:CertPath (or wait for ACME auto-renew) for a trusted certificate.",
            string.Join(", ", names));
        X509Certificate2 cert = CreateSelfSigned(names);
        try
        {
            SaveProtected(cert.Export(X509ContentType.Pfx), devCertPath);
        }
        catch (Exception saveEx)
        {
            // A failed save still serves the in-memory certificate, but each start issues a new
            // one with a new thumbprint.
            _log.LogWarning(saveEx, "Could not persist console dev cert; will regenerate next start");
        }
        return cert;
    }

    private static X509Certificate2 CreateSelfSigned(IReadOnlyList<string> names)
    {
        using RSA key = RSA.Create(2048);
        CertificateRequest req = new(
            "CN=" + names[0] + ", O=Syvanex Console (self-signed)",
            key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, critical: true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid(ServerAuthOid) }, critical: false)); // -> serverAuth
        var san = new SubjectAlternativeNameBuilder();
        foreach (string n in names) san.AddDnsName(n);
        req.CertificateExtensions.Add(san.Build(critical: false));

        var now = DateTimeOffset.UtcNow;
        using X509Certificate2 cert = req.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        // Re-imported so the certificate carries the persisted, exportable key under LoadFlags;
        // the ephemeral key object is disposed.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, LoadFlags);
    }

    private static byte[] Export(X509Certificate2Collection col) =>
        col.Export(X509ContentType.Pfx) ?? throw new ArgumentException("Failed to assemble PFX from the supplied certificate material");

    /// <summary>Persists a PFX: on Windows the file is DPAPI-encrypted with LocalMachine
    /// scope. Outside Windows there is no ProtectedData to offer, so the file is stored
    /// plaintext.</summary>
    private static void SaveProtected(byte[] pfxBytes, string path)
    {
        // LocalMachine scope lets any account on this machine decrypt the file, but not another
        // machine; a copied file will not load elsewhere.
        byte[] artifact = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ProtectedData.Protect(pfxBytes, optionalEntropy: null, DataProtectionScope.LocalMachine)
            : pfxBytes;
        File.WriteAllBytes(path, artifact);
    }

    private static X509Certificate2 LoadProtected(string path) =>
        X509CertificateLoader.LoadPkcs12(Unwrap(path), null, LoadFlags);

    /// <summary>Loads a protected PFX as its whole collection (leaf + any chain) —
    /// the collection variant of <see cref="LoadProtected"/>, which returns only one
    /// certificate.</summary>
    private static X509Certificate2Collection LoadProtectedCollection(string path) =>
        X509CertificateLoader.LoadPkcs12Collection(Unwrap(path), null, LoadFlags);

    private static byte[] Unwrap(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // Must mirror SaveProtected: a file written on one platform cannot be read back on the
        // other.
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine)
            : bytes;
    }
}
