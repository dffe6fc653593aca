// Stand-in for an OpenID Connect identity provider (Okta, Microsoft Entra ID, Google, ADFS, generic OIDC): its
// HTTPS certificate. Real providers serve a publicly trusted certificate; here a CA made at start issues the
// loopback certificate, and the CA is written out (Oidc:CaCertOut) so the console server can be told to trust
// it (on Linux: SSL_CERT_FILE pointing at a bundle holding it).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace OidcProvider;

public static class TlsMaterial
{
    public static X509Certificate2 Load(IConfiguration cfg)
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=OIDC provider stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        using var ca = caReq.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));

        using var leafKey = RSA.Create(2048);
        var leafReq = new CertificateRequest("CN=localhost", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        leafReq.CertificateExtensions.Add(san.Build());
        leafReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        leafReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        leafReq.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        leafReq.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var leaf = leafReq.Create(ca, now.AddDays(-1), now.AddDays(29), RandomNumberGenerator.GetBytes(16));

        var caOut = cfg["Oidc:CaCertOut"] is { Length: > 0 } p ? p : Path.Combine(Path.GetTempPath(), "oidc-stand-in-ca.pem");
        File.WriteAllText(caOut, ca.ExportCertificatePem() + "\n");
        Console.WriteLine($"OIDC stand-in CA certificate written to {caOut}");
        return Exportable(leaf.CopyWithPrivateKey(leafKey));
    }

    // Kestrel wants a certificate whose key it can use for TLS; a PKCS#12 round trip gives one.
    private static X509Certificate2 Exportable(X509Certificate2 cert) =>
        X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
}
