namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Pure decision helpers for the agent's internal-CA renewal. The agent reports its
/// trusted-CA SHA-256 thumbprints on heartbeat; <see cref="ShouldRenew"/> says whether a device
/// cert needs reissuing against the internal CA. Kept static + dependency-free so unit tests
/// can hit the renewal branches without an agent or network.
/// </summary>
public static class CaRenewalPolicy
{
    /// <summary>Re-issue when the device cert is this close to its expiry.</summary>
    public static readonly TimeSpan ExpiryWindow = TimeSpan.FromDays(60);

    /// <summary>
    /// Should this device cert be (re)issued against the internal CA? Only if the agent actually
    /// trusts the active internal CA (<paramref name="agentTrusted"/> carries its thumbprint), and
    /// then either the cert was issued under a different CA or it is inside the expiry window.
    /// </summary>
    public static bool ShouldRenew(string? certCaThumbprint, DateTimeOffset certExpiry,
        string activeCaThumbprint, IReadOnlyCollection<string>? agentTrusted, DateTimeOffset now)
    {
        // Null means the agent never reported, which blocks renewal just like a missing match.
        if (agentTrusted == null || !agentTrusted.Contains(activeCaThumbprint, StringComparer.OrdinalIgnoreCase))
            return false; // agent doesn't trust the new CA yet — reissuing would orphan it

        // A null cert thumbprint never equals the active one, so it always renews. Expiry 59 days
        // out renews and 61 days does not. An already expired cert gives a negative span, so it
        // renews.
        return !string.Equals(certCaThumbprint, activeCaThumbprint, StringComparison.OrdinalIgnoreCase)
               || certExpiry - now < ExpiryWindow;
    }

    /// <summary>Parse the stored comma-separated thumbprint list back to a list (null if never reported).</summary>
    public static List<string>? Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        // Spaces and blank entries are dropped, so "a, ,b" gives two items.
        return stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>Normalise an agent-reported set: validate SHA-256 shape, lower-case, de-dupe, cap.</summary>
    public static string? Normalise(IEnumerable<string>? reported)
    {
        if (reported == null) return null;
        // Distinct runs before Take, so the cap of 8 counts unique valid thumbprints, keeping the
        // first eight in reported order. Invalid or null entries are silently dropped.
        var clean = reported
            .Where(t => t != null && t.Length == 64 && t.All(Uri.IsHexDigit))
            .Select(t => t.ToLowerInvariant())
            .Distinct()
            .Take(8)
            .ToList();
        // An empty result still returns a string, not null, and Parse reads that back as null, the
        // same as "never reported".
        return string.Join(',', clean);
    }
}
