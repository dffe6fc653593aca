using System.Text.Json;

namespace Syvanex.Autologon.Licensing.Client;

/// <summary>Offline validation of a product license JWT: signature verification, productId and optional
/// expiry checks, then parsing of the claims.</summary>
public static class LicenseToken
{
    /// <summary>Verifies the signature against the embedded keys, checks productId matches expectedProductId,
    /// then parses the claims. Expiry (exp) is NOT enforced here — call <see cref="TryValidate"/> for that — so
    /// callers can tell a cryptographically valid but expired token apart from a bad signature.</summary>
    public static bool TryRead(string token, string expectedProductId, out LicenseClaims? claims, out string? error,
        IReadOnlyList<JwtVerifier.PinnedKey>? keys = null)
    {
        return TryParse(token, expectedProductId, requireUnexpiredAt: null, keys: keys, out claims, out error);
    }

    /// <summary>Verify + productId match + expiry (exp &lt;= now is reported as expired). On success returns
    /// the claims, including SiteId (null = any site).</summary>
    public static bool TryValidate(string token, string expectedProductId, DateTimeOffset nowUtc,
        out LicenseClaims? claims, out string? error, IReadOnlyList<JwtVerifier.PinnedKey>? keys = null)
    {
        return TryParse(token, expectedProductId, requireUnexpiredAt: nowUtc, keys: keys, out claims, out error);
    }

    private static bool TryParse(string token, string expectedProductId, DateTimeOffset? requireUnexpiredAt,
        IReadOnlyList<JwtVerifier.PinnedKey>? keys, out LicenseClaims? claims, out string? error)
    {
        claims = null;

        // Signature failures return the verifier's own error text unchanged.
        if (!JwtVerifier.TryVerify(token, out string payloadJson, out _, out error, keys: keys))
        {
            return false;
        }

        JsonElement root;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(payloadJson);
            // Clone keeps root readable after the document is disposed.
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            error = "License payload is not valid JSON: " + ex.Message;
            return false;
        }

        string? licenseId = JwtClaims.String(root, "jti");
        string? customer = JwtClaims.String(root, "sub");
        string? productId = JwtClaims.String(root, "productId");
        int? maxAgents = JwtClaims.MaxAgents(root);
        DateTimeOffset? iat = JwtClaims.UnixSeconds(root, "iat");
        DateTimeOffset? exp = JwtClaims.UnixSeconds(root, "exp");

        if (string.IsNullOrWhiteSpace(licenseId) || string.IsNullOrWhiteSpace(customer))
        {
            error = "License is missing required claims (jti/sub)";
            return false;
        }

        // Ordinal and case-sensitive; a missing productId never equals a non-null expected id.
        if (!string.Equals(productId, expectedProductId, StringComparison.Ordinal))
        {
            error = $"License productId '{productId}' does not match '{expectedProductId}'";
            return false;
        }

        // Rejects missing, zero and negative values in a single pattern.
        if (maxAgents is not > 0)
        {
            error = "License entitlements.maxAgents must be positive";
            return false;
        }

        // Both timestamps are required even by TryRead, which skips only the expiry comparison.
        if (exp is null || iat is null)
        {
            error = "License is missing iat/exp";
            return false;
        }

        // Expiry is exclusive: a token whose exp equals now already counts as expired.
        if (requireUnexpiredAt is DateTimeOffset now && exp.Value <= now)
        {
            error = "License has expired";
            return false;
        }

        CallHomeSpec? callHome = null;
        if (root.TryGetProperty("callHome", out JsonElement ch) && ch.ValueKind == JsonValueKind.Object)
        {
            callHome = new CallHomeSpec
            {
                Required = ch.TryGetProperty("required", out JsonElement req) && req.ValueKind == JsonValueKind.True,
                Url = JwtClaims.String(ch, "url"),
                ToleranceDays = ch.TryGetProperty("toleranceDays", out JsonElement tol) && tol.TryGetInt32(out int td) ? td : 30
            };
        }

        claims = new LicenseClaims
        {
            LicenseId = licenseId,
            Customer = customer,
            Email = JwtClaims.String(root, "email"),
            Tier = JwtClaims.String(root, "tier") ?? "Pro",
            ProductId = productId!,
            MaxAgents = maxAgents.Value,
            IssuedAtUtc = iat.Value,
            SubscriptionExpiryUtc = exp.Value,
            SiteId = JwtClaims.String(root, "siteId"),
            CallHome = callHome,
            RawToken = token.Trim()
        };
        error = null;
        return true;
    }
}
