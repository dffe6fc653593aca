using System.Text.Json;

namespace Syvanex.Autologon.Licensing.Client;

/// <summary>
/// A verified authorization token's claims. Parse and verify only via
/// <see cref="AuthorizationToken.TryVerify"/>.
/// </summary>
public sealed record AuthorizationClaims
{
    public required string ProductId { get; init; }
    public required string LicenseId { get; init; }
    public required string SiteId { get; init; }
    public required string ActivationId { get; init; }
    public required ActivationStatus Status { get; init; }

    /// <summary>
    /// <see cref="Status"/> as the token reports it, before normalization.
    /// </summary>
    public required string StatusRaw { get; init; }

    /// <summary>Tier name; empty when the token omits it.</summary>
    public string Tier { get; init; } = "";

    public required int MaxAgents { get; init; }
    public DateTimeOffset? LicenseExpiresAtUtc { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>Authoritative token end-of-validity (the cache TTL).</summary>
    public required DateTimeOffset NotAfterUtc { get; init; }

    /// <summary>Null when the token omits it.</summary>
    public DateTimeOffset? NextCheckAfterUtc { get; init; }

    /// <summary>Tolerance in days; 30 when the token omits it.</summary>
    public int ToleranceDays { get; init; } = 30;

    public required string Nonce { get; init; }

    /// <summary>The token as received, trimmed.</summary>
    public required string RawToken { get; init; }
}

public static class AuthorizationToken
{
    /// <summary>
    /// Verifies an authorization token end to end. Every check below gates
    /// acceptance; any failure rejects the token:
    ///
    /// 1. Signature valid.
    /// 2. productId equals the agent's own product.
    /// 3. licenseId, siteId, activationId, status, iat, notAfter present.
    /// 4. entitlements.maxAgents positive.
    /// 5. nonce equals the request's nonce.
    /// 6. Not already past notAfter.
    ///
    /// `keys` pins an explicit key list; null uses the verifier's default keyset.
    /// </summary>
    public static bool TryVerify(string token, string expectedProductId, string expectedNonce,
        DateTimeOffset nowUtc, out AuthorizationClaims? claims, out string? error,
        IReadOnlyList<JwtVerifier.PinnedKey>? keys = null)
    {
        // Set first so every failure path returns null claims.
        claims = null;
        if (!JwtVerifier.TryVerify(token, out var payloadJson, out _, out error, keys))
        {
            return false;
        }

        JsonElement payload;
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            // Clone detaches the root from the document, which is disposed when this block ends;
            // without it later reads of the payload would fail.
            payload = document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            error = "Authorization payload is not valid JSON: " + ex.Message;
            return false;
        }

        var productId = JwtClaims.String(payload, "productId");
        var licenseId = JwtClaims.String(payload, "licenseId");
        var siteId = JwtClaims.String(payload, "siteId");
        var activationId = JwtClaims.String(payload, "activationId");
        var statusRaw = JwtClaims.String(payload, "status");
        var maxAgents = JwtClaims.MaxAgents(payload);
        var iat = JwtClaims.UnixSeconds(payload, "iat");
        var notAfter = JwtClaims.UnixSeconds(payload, "notAfter");
        var nonce = JwtClaims.String(payload, "nonce");

        // Ordinal comparison: product ids must match exactly, including case; a missing productId
        // fails here before the required-claims check.
        if (!string.Equals(productId, expectedProductId, StringComparison.Ordinal))
        {
            error = $"Authorization productId '{productId}' does not match '{expectedProductId}'";
            return false;
        }

        if (string.IsNullOrWhiteSpace(licenseId) || string.IsNullOrWhiteSpace(siteId)
            || string.IsNullOrWhiteSpace(activationId) || string.IsNullOrWhiteSpace(statusRaw))
        {
            error = "Authorization is missing required claims";
            return false;
        }

        if (iat is null || notAfter is null)
        {
            error = "Authorization is missing iat/notAfter";
            return false;
        }

        // A missing or non-positive maxAgents rejects the token, so MaxAgents on accepted claims
        // is always at least 1.
        if (maxAgents is null || maxAgents <= 0)
        {
            error = "Authorization entitlements.maxAgents must be positive";
            return false;
        }

        // The nonce must equal the one sent with this request, so a token issued for an earlier
        // request is rejected.
        if (!string.Equals(nonce, expectedNonce, StringComparison.Ordinal))
        {
            error = "Authorization nonce does not match the request nonce (possible replay)";
            return false;
        }

        // Strictly greater: a token is still accepted when nowUtc equals notAfter exactly.
        if (nowUtc > notAfter.Value)
        {
            error = "Authorization token is already past its notAfter (cache TTL)";
            return false;
        }

        claims = new AuthorizationClaims
        {
            ProductId = productId!,
            LicenseId = licenseId!,
            SiteId = siteId!,
            ActivationId = activationId!,
            Status = ParseStatus(statusRaw!),
            StatusRaw = statusRaw!,
            Tier = JwtClaims.String(payload, "tier") ?? "",
            MaxAgents = maxAgents.Value,
            LicenseExpiresAtUtc = JwtClaims.UnixSeconds(payload, "licenseExpiresAt"),
            IssuedAtUtc = iat.Value,
            NotAfterUtc = notAfter.Value,
            NextCheckAfterUtc = JwtClaims.UnixSeconds(payload, "nextCheckAfter"),
            ToleranceDays = JwtClaims.Int(payload, "toleranceDays") ?? 30,
            Nonce = nonce!,
            RawToken = token.Trim(),
        };
        // Cleared explicitly because JwtVerifier.TryVerify assigned error before the checks ran.
        error = null;
        return true;
    }

    /// <summary>
    /// Verifies a token for a cached read: same checks as
    /// <see cref="TryVerify"/> minus the nonce and expiry comparisons (the
    /// caller owns the expiry policy).
    /// </summary>
    public static bool TryReadCached(string token, string expectedProductId,
        out AuthorizationClaims? claims, out string? error,
        IReadOnlyList<JwtVerifier.PinnedKey>? keys = null)
    {
        // Reuse TryVerify with the token's own recorded nonce and a now
        // that cannot trip the expiry check.
        if (!JwtVerifier.TryVerify(token, out var payloadJson, out _, out error, keys))
        {
            claims = null;
            return false;
        }

        // Parsing is not guarded here, so a signed payload that is not valid JSON throws
        // JsonException instead of returning false.
        using var document = JsonDocument.Parse(payloadJson);
        // A token without a nonce yields "", which then matches only if JwtClaims.String also
        // returns "" for a missing nonce.
        var nonce = JwtClaims.String(document.RootElement, "nonce") ?? "";
        // DateTimeOffset.MinValue is never later than notAfter, so the expiry check cannot reject,
        // and passing the token's own nonce makes the nonce check pass; the signature is verified
        // a second time inside TryVerify.
        return TryVerify(token, expectedProductId, nonce, DateTimeOffset.MinValue, out claims, out error, keys);
    }

    /// <summary>
    /// Case-insensitive; any status outside the four known values maps to Unknown rather than
    /// failing, and StatusRaw keeps the original text.
    /// </summary>
    private static ActivationStatus ParseStatus(string s) => s.ToLowerInvariant() switch
    {
        "active" => ActivationStatus.Active,
        "suspended" => ActivationStatus.Suspended,
        "revoked" => ActivationStatus.Revoked,
        "expired" => ActivationStatus.Expired,
        _ => ActivationStatus.Unknown,
    };
}
