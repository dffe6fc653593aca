/*
 * Reads typed claim values from a JsonElement, returning null instead of throwing when the element
 * is not an object, the property is missing, or its value has the wrong kind or does not parse.
 * Number readers accept a JSON number or a numeric string. MaxAgents uses Int to look in a nested
 * entitlements object before the top level.
 */
using System.Text.Json;

namespace Syvanex.Autologon.Licensing.Client;

/// <summary>Small helpers for pulling claims out of a verified payload element.</summary>
internal static class JwtClaims
{
    public static string? String(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return e.GetString();
    }

    public static DateTimeOffset? UnixSeconds(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var e))
        {
            return null;
        }

        // Both 1700000000 and "1700000000" give the same instant; a fractional number fails
        // TryGetInt64 and yields null.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n))
        {
            return DateTimeOffset.FromUnixTimeSeconds(n);
        }

        if (e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), out n))
        {
            return DateTimeOffset.FromUnixTimeSeconds(n);
        }

        return null;
    }

    public static int? Int(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var e))
        {
            return null;
        }

        // 3.5 or 3000000000 fail TryGetInt32 and give null; "12" gives 12.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n))
        {
            return n;
        }

        if (e.ValueKind == JsonValueKind.String && int.TryParse(e.GetString(), out n))
        {
            return n;
        }

        return null;
    }

    /// <summary>maxAgents, preferring entitlements.maxAgents, falling back to a top-level maxAgents.</summary>
    public static int? MaxAgents(JsonElement root)
    {
        if (root.TryGetProperty("entitlements", out var ent) && ent.ValueKind == JsonValueKind.Object)
        {
            var nested = Int(ent, "maxAgents");
            // Only a missing or unreadable nested value falls through, so a nested 0 is returned
            // as 0 even if a top-level value exists.
            if (nested is not null)
            {
                return nested;
            }
        }

        return Int(root, "maxAgents");
    }
}
