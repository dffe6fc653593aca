using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;

namespace Syvanex.Autologon.Server.Auth;

/// <summary>
/// Detects Microsoft Entra group overage and resolves the caller's group memberships through
/// Microsoft Graph.
///
/// When a user is in more groups than Entra puts in a token, Entra omits the "groups" claim and
/// sends "hasgroups": "true" or a "_claim_names" pointer instead. Reading only the plain "groups"
/// claim would then under-match real memberships.
/// </summary>
public static class EntraGroupOverage
{
    /// <summary>
    /// An upper bound on how many groups are accepted from Graph; a larger result is rejected as a
    /// whole rather than cut down.
    /// </summary>
    public const int MaxGroups = 5000;

    public const string GraphMemberObjectsUrl = "https://graph.microsoft.com/v1.0/me/getMemberObjects";

    /// <summary>True if Entra signalled group overage, either with "hasgroups": "true" or with a
    /// JSON "_claim_names" pointer that names "groups".</summary>
    public static bool IsOverage(ClaimsPrincipal principal)
    {
        // Compared without regard to case, so "True" also counts as overage.
        if (string.Equals(principal.FindFirstValue("hasgroups"), "true", StringComparison.OrdinalIgnoreCase))
            return true;

        // A "_claim_names" value that is not valid JSON is skipped instead of throwing, so one
        // malformed pointer cannot fail sign-in.
        foreach (var pointer in principal.FindAll("_claim_names"))
        {
            try
            {
                using var doc = JsonDocument.Parse(pointer.Value);
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("groups", out _))
                    return true;
            }
            catch (JsonException) { }
        }

        return false;
    }

    /// <summary>
    /// Resolves the caller's group memberships via Graph getMemberObjects.
    /// Returns null and reports through <paramref name="error"/> on any failure, so the caller can
    /// degrade rather than act on a partial group set.
    /// </summary>
    public static async Task<IReadOnlyList<string>?> ResolveAsync(
        HttpClient http, string accessToken, Action<string> error, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, GraphMemberObjectsUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // With securityEnabledOnly set to true, Graph returns security groups only; distribution
        // lists are never in the result.
        req.Content = JsonContent.Create(new
        {
            securityEnabledOnly = true,
        });

        using var resp = await http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // The response body is included in the error to help diagnose failures; on a
            // non-success status the result is null, never an empty list.
            error($"Graph getMemberObjects failed: {(int)resp.StatusCode} {(await resp.Content.ReadAsStringAsync(ct)).Trim()}");
            return null;
        }

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // The response is treated as one page; a body without a "value" property is a failure, not
        // "no groups".
        if (!doc.RootElement.TryGetProperty("value", out var page))
        {
            error("Graph getMemberObjects returned no 'value' array");
            return null;
        }

        // Elements that are not strings are dropped silently, so the count below covers string ids
        // only.
        var keys = page.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!)
            .ToList();

        // Exactly 5000 is still accepted; 5001 or more returns null.
        if (keys.Count > MaxGroups)
        {
            error("Graph getMemberObjects returned more than 5000 groups");
            return null;
        }

        return keys;
    }
}
