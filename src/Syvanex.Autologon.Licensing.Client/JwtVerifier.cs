using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syvanex.Autologon.Licensing.Client;

/// <summary>
/// Offline RS256-JWT verifier — no network and no file reads. The public keys are embedded
/// resources in this assembly (*.pem), loaded once at static construction into memory only.
///
/// A JWT is verified against every pinned key until one verifies; keys whose resource name
/// contains the header's `kid` are tried first. The match is decided by the signature check alone.
/// </summary>
public static class JwtVerifier
{
    /// <summary>A pinned signing key: the embedded resource name and its imported public key.</summary>
    public sealed class PinnedKey
    {
        public PinnedKey(string resourceName, RSA key)
        {
            ResourceName = resourceName;
            Key = key;
        }

        public string ResourceName { get; }

        public RSA Key { get; }
    }

    /// <summary>Embedded RSA public keys (empty when no key resources are embedded).</summary>
    public static IReadOnlyList<PinnedKey> PinnedKeys { get; } = LoadPinnedKeys();

    private static IReadOnlyList<PinnedKey> LoadPinnedKeys()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        List<PinnedKey> keys = [];
        // Ordinal ordering fixes the trial order across runs when no kid hint applies.
        foreach (string name in asm.GetManifestResourceNames().Where(n => n.EndsWith(".pem", StringComparison.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.Ordinal))
        {
            using Stream stream = asm.GetManifestResourceStream(name)!;
            using StreamReader reader = new(stream);
            RSA rsa = RSA.Create();
            // Throws if a resource is not valid PEM, which fails the type's static initialisation.
            rsa.ImportFromPem(reader.ReadToEnd());
            keys.Add(new PinnedKey(name, rsa));
        }

        return keys;
    }

    /// <summary>
    /// Verifies an RS256 JWT against the pinned keys (keys matching the <paramref name="kid"/> hint
    /// are tried first, then every pinned key). Returns the verified payload JSON + header kid. `keys`
    /// lets callers supply different keys instead of the embedded ones.
    /// </summary>
    public static bool TryVerify(string token, out string payloadJson, out string? kid, out string? error,
        IReadOnlyList<PinnedKey>? keys = null)
    {
        payloadJson = "";
        kid = null;
        error = null;

        if (string.IsNullOrWhiteSpace(token))
        {
            error = "Empty token";
            return false;
        }

        // Whitespace around the token is ignored; an empty segment still counts as a part.
        string[] parts = token.Trim().Split('.');
        if (parts.Length != 3)
        {
            error = "Malformed JWT (expected header.payload.signature)";
            return false;
        }

        byte[] headerBytes, payloadBytes, signature;
        try
        {
            headerBytes = Base64UrlDecode(parts[0]);
            payloadBytes = Base64UrlDecode(parts[1]);
            signature = Base64UrlDecode(parts[2]);
        }
        catch (FormatException)
        {
            error = "Malformed JWT (invalid base64url)";
            return false;
        }

        try
        {
            using JsonDocument head = JsonDocument.Parse(headerBytes);
            JsonElement headerRoot = head.RootElement;
            // Pins the algorithm to RS256 before any key is tried, whatever the header claims.
            if (!headerRoot.TryGetProperty("alg", out JsonElement alg) || alg.GetString() != "RS256")
            {
                error = "Unsupported JWT alg (only RS256 is accepted)";
                return false;
            }

            if (headerRoot.TryGetProperty("kid", out JsonElement kidEl))
            {
                // A non-string kid throws InvalidOperationException, which the JsonException catch
                // does not handle.
                kid = kidEl.GetString();
            }
        }
        catch (JsonException)
        {
            error = "Malformed JWT header";
            return false;
        }

        IReadOnlyList<PinnedKey> pinned = keys ?? PinnedKeys;
        if (pinned.Count == 0)
        {
            error = "No pinned signing keys are available";
            return false;
        }

        // The signature covers the raw encoded header and payload text, not the decoded bytes.
        byte[] signedData = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        string? kidHint = kid;
        // OrderByDescending puts matching keys first and is stable, so ties keep the ordinal
        // order.
        foreach (PinnedKey key in pinned.OrderByDescending(k => kidHint is not null && k.ResourceName.Contains(kidHint, StringComparison.OrdinalIgnoreCase)))
        {
            // kid steers which key is tried FIRST (operator hint); the signature check still decides.
            if (key.Key.VerifyData(signedData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                // Decoded again from the original segment; the payload is returned as UTF-8 text,
                // not yet parsed.
                payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                return true;
            }
        }

        error = "JWT signature does not match any pinned key";
        return false;
    }

    internal static byte[] Base64UrlDecode(string s)
    {
        string padded = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four, e.g. length 10 gets two '='; a length of 4n+1 stays invalid
        // and throws FormatException.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }
}
