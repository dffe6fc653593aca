using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.Autologon.Shared.Protocol;

/// <summary>
/// Carried on poll responses: the CA thumbprints the server trusts, the active
/// one, and, while a rotation is in progress, an endorsed successor CA.
/// </summary>
public class CaRotationAdvert
{
    public List<string> TrustedCaThumbprints { get; set; } = new();
    public string ActiveCaThumbprint { get; set; } = "";
    public CaSuccessor? Successor { get; set; }
    /// <summary>The agent should renew its client certificate.</summary>
    public bool RenewClientCert { get; set; }
}

public class CaSuccessor
{
    public string CertPem { get; set; } = "";
    public string PredecessorCertPem { get; set; } = "";
    public string PredecessorThumbprint { get; set; } = "";
    /// <summary>Predecessor's PSS signature over the endorsement statement.</summary>
    public string Endorsement { get; set; } = "";
}

public class RenewCertRequest
{
    public string CsrPem { get; set; } = "";
}

public class RenewCertResponse
{
    public string ClientCertPem { get; set; } = "";
    public string IssuerCaThumbprint { get; set; } = "";
}

/// <summary>
/// Predecessor → successor endorsement for CA rotation: the outgoing CA signs a
/// domain-separated statement naming both certificates by their SHA-256
/// fingerprints. PSS-SHA256 throughout.
/// The statement layout is a wire format that deployed agents verify; a new
/// statement generation needs a new Purpose identifier, never an edit here.
/// </summary>
public static class CaEndorsement
{
    public const string Purpose = "syvanex-autologon-ca-rotation-v1";
    public const int MinSuccessorRsaBits = 3072;

    /// <summary>SHA-256 over the full DER certificate, lower-hex.</summary>
    public static string Sha256Hex(X509Certificate2 cert) =>
        Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant();

    /// <summary>The signed statement: purpose + both cert fingerprints (lower-hex).</summary>
    public static byte[] Statement(string predecessorSha256, string successorSha256)
        => System.Text.Encoding.ASCII.GetBytes(
            $"{Purpose}|{predecessorSha256.ToLowerInvariant()}|{successorSha256.ToLowerInvariant()}");

    public static string Sign(X509Certificate2 predecessor, X509Certificate2 successor)
    {
        using var key = predecessor.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("Predecessor CA has no RSA private key");
        // Signs with the predecessor's own private key, so only a holder of the outgoing CA key
        // can endorse a successor.
        return Convert.ToBase64String(key.SignData(
            Statement(Sha256Hex(predecessor), Sha256Hex(successor)),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    public static bool Verify(X509Certificate2 predecessor, X509Certificate2 successor, string endorsementBase64)
    {
        try
        {
            // A predecessor without an RSA key cannot have produced an endorsement, so
            // verification fails rather than throws.
            using var key = predecessor.GetRSAPublicKey();
            if (key is null) return false;
            return key.VerifyData(
                Statement(Sha256Hex(predecessor), Sha256Hex(successor)),
                Convert.FromBase64String(endorsementBase64),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return false; }
    }

    /// <summary>
    /// Agent-side acceptance of an advertised CaSuccessor for a pinned predecessor
    /// thumbprint (SHA-256 over the full DER cert): the offered cert must parse,
    /// the predecessor must match the pin, the successor must satisfy the
    /// conservative CA profile and carry a valid predecessor endorsement.
    /// </summary>
    public static bool TryVerifyForPin(CaSuccessor offer, string pinnedSha256,
                                       DateTimeOffset now, out X509Certificate2? successor)
    {
        successor = null;
        try
        {
            // The pin is compared against the offered predecessor's SHA-256, so an endorsement
            // from any other CA is refused before the successor is even parsed.
            using var predecessor = X509Certificate2.CreateFromPem(offer.PredecessorCertPem);
            if (!string.Equals(Sha256Hex(predecessor), pinnedSha256, StringComparison.OrdinalIgnoreCase))
                return false;

            // The candidate is not disposed on success because ownership passes to the caller
            // through the out parameter.
            var candidate = X509Certificate2.CreateFromPem(offer.CertPem);
            if (CheckSuccessorCert(candidate, now) is not null
                || !Verify(predecessor, candidate, offer.Endorsement))
            {
                candidate.Dispose();
                return false;
            }
            successor = candidate;
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Conservative successor-CA profile; returns the first problem or
    /// null when the certificate may be installed.</summary>
    public static string? CheckSuccessorCert(X509Certificate2 cert, DateTimeOffset now)
    {
        var basic = cert.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
        if (basic is null || !basic.CertificateAuthority) return "not a CA certificate";
        var ku = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        if (ku is null || !ku.KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign))
            return "no keyCertSign usage";
        // Path length must be absent or zero, so the successor may issue only end-entity
        // certificates and no further intermediate CAs.
        if (basic.HasPathLengthConstraint && basic.PathLengthConstraint != 0)
            return "unexpected path length";
        using var rsa = cert.GetRSAPublicKey();
        if (rsa is null || rsa.KeySize < MinSuccessorRsaBits)
            return $"key is not RSA >= {MinSuccessorRsaBits} bits";
        var sigAlg = cert.SignatureAlgorithm.Value;
        // Only the RSA PKCS#1 SHA-256, SHA-384 and SHA-512 signature OIDs are accepted, which
        // rules out SHA-1 and MD5 signed certificates.
        if (sigAlg != "1.2.840.113549.1.1.11" && sigAlg != "1.2.840.113549.1.1.12"
            && sigAlg != "1.2.840.113549.1.1.13")
            return "weak or unexpected signature algorithm";
        // Allows NotBefore up to two days in the future to absorb clock skew; NotAfter gets no
        // grace. For example, a cert valid from the 10th is accepted from the 8th.
        if (now < new DateTimeOffset(cert.NotBefore.ToUniversalTime()).AddDays(-2)
            || now > new DateTimeOffset(cert.NotAfter.ToUniversalTime()))
            return "outside its validity period";
        return null;
    }
}
