using System.Security.Claims;
using System.Text.Json;

namespace Syvanex.Autologon.Server.Auth;

/// <summary>
/// Whether an OIDC sign-in counts as multi-factor. It does when the identity provider says so
/// explicitly (<c>amr</c> contains <c>mfa</c>, ADFS's <c>multipleauthn</c> or Entra's
/// <c>ngcmfa</c>), when its <c>amr</c> methods cover two different factor types (RFC 8176:
/// something known, something held, something one is), or when <c>acr</c> is a multi-factor level
/// such as Okta's <c>urn:okta:loa:2fa:any</c> or one of the provider's configured
/// <c>acr_values</c>. Single-factor methods such as <c>wia</c> never count.
/// </summary>
public sealed record MfaAssessment(bool Satisfied, string Reason)
{
    private static readonly string[] AmrClaimTypes =
        ["amr", "http://schemas.microsoft.com/claims/authnmethodsreferences"];
    private static readonly string[] AcrClaimTypes =
        ["acr", "http://schemas.microsoft.com/claims/authnclassreference"];

    private static readonly HashSet<string> ExplicitMfa = new(StringComparer.OrdinalIgnoreCase)
        { "mfa", "multipleauthn", "ngcmfa" };

    private static readonly HashSet<string> MultiFactorAcr = new(StringComparer.OrdinalIgnoreCase)
        { "urn:okta:loa:2fa:any", "phr", "phrh", "http://schemas.openid.net/pape/policies/2007/06/multi-factor" };

    /// <summary>RFC 8176 methods by factor type.</summary>
    private static readonly Dictionary<string, string> FactorOf = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pwd"] = "knowledge", ["pin"] = "knowledge", ["kba"] = "knowledge",
        ["otp"] = "possession", ["sms"] = "possession", ["tel"] = "possession", ["hwk"] = "possession",
        ["swk"] = "possession", ["sc"] = "possession", ["pop"] = "possession",
        ["fpt"] = "inherence", ["face"] = "inherence", ["iris"] = "inherence", ["retina"] = "inherence",
        ["vbm"] = "inherence",
    };

    public static MfaAssessment FromPrincipal(ClaimsPrincipal principal, string? acrValues)
    {
        var amr = principal.Claims.Where(c => AmrClaimTypes.Contains(c.Type))
            .SelectMany(c => SplitValues(c.Value)).ToList();
        var acr = principal.Claims.FirstOrDefault(c => AcrClaimTypes.Contains(c.Type))?.Value;
        var seen = $"amr [{string.Join(", ", amr)}], acr {acr ?? "(none)"}";

        if (amr.FirstOrDefault(ExplicitMfa.Contains) is { } explicitMethod)
            return new(true, $"amr carries '{explicitMethod}' ({seen})");

        var factors = amr.Where(FactorOf.ContainsKey).Select(m => FactorOf[m]).Distinct().ToList();
        if (factors.Count >= 2)
            return new(true, $"amr covers {string.Join(" + ", factors)} ({seen})");

        if (!string.IsNullOrEmpty(acr))
        {
            var configured = (acrValues ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (MultiFactorAcr.Contains(acr) || configured.Contains(acr, StringComparer.Ordinal))
                return new(true, $"acr '{acr}' is a multi-factor level ({seen})");
        }

        return new(false, $"no multi-factor evidence from the identity provider ({seen})");
    }

    /// <summary>An amr claim is either one value per claim or a JSON array in one claim.</summary>
    private static IEnumerable<string> SplitValues(string value)
    {
        if (!value.TrimStart().StartsWith('[')) return [value];
        try { return JsonSerializer.Deserialize<string[]>(value) ?? []; }
        catch (JsonException) { return [value]; }
    }
}
