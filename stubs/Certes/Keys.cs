// Stand-in for the Certes library's key types (Certes.IKey, KeyFactory, KeyAlgorithm): account and
// certificate keys as JWS signers (RFC 7515/7518: ES256, RS256) with their JWK (RFC 7517) and
// JWK SHA-256 thumbprint (RFC 7638), PEM import/export.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Certes;

/// <summary>The JWS algorithms keys can be made for.</summary>
public enum KeyAlgorithm
{
    RS256,
    ES256,
}

/// <summary>Something with a PEM form.</summary>
public interface IEncodable
{
    string ToPem();
}

/// <summary>A private key that signs JWS requests and CSRs.</summary>
public interface IKey : IEncodable;

/// <summary>Makes and imports keys.</summary>
public static class KeyFactory
{
    public static IKey NewKey(KeyAlgorithm algorithm) => algorithm switch
    {
        KeyAlgorithm.ES256 => new AsymmetricKey(ECDsa.Create(ECCurve.NamedCurves.nistP256)),
        KeyAlgorithm.RS256 => new AsymmetricKey(RSA.Create(2048)),
        _ => throw new NotSupportedException($"Key algorithm {algorithm} is not supported."),
    };

    /// <summary>Imports a PKCS#8, SEC1 ("EC PRIVATE KEY") or PKCS#1 ("RSA PRIVATE KEY") PEM.</summary>
    public static IKey FromPem(string pem)
    {
        if (pem.Contains("RSA PRIVATE KEY", StringComparison.Ordinal))
        {
            var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            return new AsymmetricKey(rsa);
        }
        var ec = ECDsa.Create();
        try
        {
            ec.ImportFromPem(pem);
            return new AsymmetricKey(ec);
        }
        catch (CryptographicException)
        {
            ec.Dispose();
            var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            return new AsymmetricKey(rsa);
        }
    }
}

/// <summary>An RSA (RS256) or P-256 ECDSA (ES256) key.</summary>
internal sealed class AsymmetricKey : IKey
{
    internal AsymmetricKey(AsymmetricAlgorithm key)
    {
        Key = key;
        Algorithm = key is RSA ? KeyAlgorithm.RS256 : KeyAlgorithm.ES256;
        if (key is ECDsa ec && ec.KeySize != 256)
            throw new NotSupportedException("Only P-256 EC keys (ES256) are supported.");
    }

    internal AsymmetricAlgorithm Key { get; }
    public KeyAlgorithm Algorithm { get; }

    public string ToPem() => Key.ExportPkcs8PrivateKeyPem();

    /// <summary>JWS "alg" value (RFC 7518 §3.1).</summary>
    internal string JwsAlgorithm => Algorithm.ToString();

    /// <summary>RFC 7515 signature over the signing input: PKCS#1 v1.5 for RS256, raw r||s for ES256.</summary>
    internal byte[] Sign(byte[] data) => Key switch
    {
        RSA rsa => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
        ECDsa ec => ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
        _ => throw new NotSupportedException(),
    };

    /// <summary>The public JWK with only the required members, in lexicographic order (RFC 7638 §3.2),
    /// so that the same text serves as the JWS "jwk" header and as the thumbprint input.</summary>
    internal string JwkJson()
    {
        if (Key is RSA rsa)
        {
            var p = rsa.ExportParameters(false);
            return $"{{\"e\":\"{Base64Url.Encode(p.Exponent!)}\",\"kty\":\"RSA\",\"n\":\"{Base64Url.Encode(p.Modulus!)}\"}}";
        }
        var q = ((ECDsa)Key).ExportParameters(false).Q;
        return $"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{Base64Url.Encode(q.X!)}\",\"y\":\"{Base64Url.Encode(q.Y!)}\"}}";
    }

    internal JsonElement Jwk() => JsonDocument.Parse(JwkJson()).RootElement.Clone();

    /// <summary>RFC 7638 JWK SHA-256 thumbprint.</summary>
    internal byte[] Thumbprint() => SHA256.HashData(Encoding.UTF8.GetBytes(JwkJson()));
}

/// <summary>Challenge answers computed from the account key (RFC 8555 §8.1, §8.3, §8.4).</summary>
public static class KeyExtensions
{
    /// <summary>token "." base64url(JWK SHA-256 thumbprint of the account key).</summary>
    public static string KeyAuthorization(this IKey key, string token)
        => token + "." + Base64Url.Encode(((AsymmetricKey)key).Thumbprint());

    /// <summary>The "_acme-challenge" TXT value: base64url(SHA-256(key authorization)).</summary>
    public static string DnsTxt(this IKey key, string token)
        => Base64Url.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(key.KeyAuthorization(token))));
}

internal static class Base64Url
{
    internal static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
