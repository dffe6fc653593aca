using Syvanex.Autologon.Licensing.Client;

namespace Syvanex.Autologon.Server.Licensing;

/// <summary>
/// The licence entitlement rules — the canonical roll-up
/// as a pure function: no IO, no clock, no state, so every rule is unit-testable.
///
/// <para>The online path (<see cref="Resolve(LicenseClaims?, CallHomeSnapshot?, DateTimeOffset)"/>)
/// takes LicenseGate's expiry from the call-home when it supplied one, else the <c>.bin</c>'s.
/// When there is no <c>.bin</c> at all the server is on the Free tier.</para>
/// </summary>
public static class LicenseMath
{
    /// <summary>Agents a license-less (Free) server may run.</summary>
    public const int FreeSeats = 5;

    /// <summary>Days of grace after the subscription expiry.</summary>
    public const int GraceDays = 30;

    /// <summary>
    /// Reason rendered when a customer <c>.bin</c> is present but no successful
    /// LicenseGate call-home has happened yet.
    /// </summary>
    public const string ActivationRequiredReason = "License not activated yet: this server has to reach the licence server once to activate";

    /// <summary>
    /// The overage allowance above a licensed seat limit — <c>floor(maxAgents × 0.10)</c>,
    /// i.e. an extra 10% (a 100-seat licence runs ≤110).
    /// </summary>
    public static int OverageLimit(int maxAgents) =>
        maxAgents + maxAgents / 10;

    /// <summary>
    /// The roll-up with the online split applied: a LicenseGate-revoked or suspended entitlement collapses the
    /// server to Free and a not-yet-activated server stays Free until its first successful call-home.
    /// </summary>
    /// <param name="offline">
    /// The <c>.bin</c>, or <c>null</c> when none is installed (Free tier).
    /// </param>
    /// <param name="callHome">
    /// The snapshot of the server's last successful call-home — the source for the LicenseGate
    /// status, <c>MaxAgents</c> and <c>LicenseExpiresAt</c>. <c>null</c> means not yet activated.
    /// </param>
    /// <param name="effectiveNowUtc">The instant being evaluated.</param>
    public static LicenseComputation Resolve(
        LicenseClaims? offline,
        CallHomeSnapshot? callHome,
        DateTimeOffset effectiveNowUtc)
    {
        // The .bin check comes first, so a call-home snapshot with no .bin installed is ignored
        // and the server stays Free.
        if (offline is null)
            return Free(reason: "No license installed");

        // A customer .bin is installed but no call-home has succeeded yet: stay on the Free tier
        // until that first call-home.
        if (callHome is null)
            return Free(reason: ActivationRequiredReason, activationRequired: true);

        // Every status here past the activation check takes its seat count from the call-home's
        // MaxAgents, never from the .bin's.
        switch (callHome.Status) {
            // Revoked and suspended drop to Free with no expiry or grace dates, whatever either
            // expiry says.
            case ActivationStatus.Revoked: return Free(reason: "License revoked by LicenseGate");
            case ActivationStatus.Suspended: return Free(reason: "License suspended by LicenseGate");
            // This check uses the same boundaries as ResolveDates: the grace end itself still
            // counts as Grace, and only a later instant is Free.
            case ActivationStatus.Expired:
                // Expired still carries the expiry: grace until it runs out, Free after.
                DateTimeOffset expiredAt = AuthoritativeExpiry(callHome, offline);
                // The 30 days are counted from the adopted expiry. That is LicenseGate's date when
                // it sent one, so a .bin with a later date does not extend grace.
                DateTimeOffset expiredGraceEnds = expiredAt.AddDays(GraceDays);
                if (effectiveNowUtc > expiredGraceEnds)
                    return Free(expiry: expiredAt, graceEnds: expiredGraceEnds, reason: "Subscription expired past grace");
                // Grace here applies even when now is still before the adopted expiry, because
                // LicenseGate's Expired status is taken as given.
                return Subscribed(LicenseTier.Grace, callHome.MaxAgents, expiredAt, expiredGraceEnds,
                    "LicenseGate reports the subscription expired — in grace period");
            // No date check is made and graceEnds stays null, so this Grace state has no end until
            // a later call-home changes the status.
            case ActivationStatus.Unknown:
                // An activation status this server build does not recognise. Fail degraded, not dead:
                // hold the last-known cap and render as Grace.
                return Subscribed(LicenseTier.Grace, callHome.MaxAgents, AuthoritativeExpiry(callHome, offline),
                    graceEnds: null,
                    "Unrecognised LicenseGate status — update the server; running degraded");
            default:
                // Statuses not listed above fall back to pure date logic. The call-home expiry
                // wins over the .bin's when present.
                return ResolveDates(callHome.MaxAgents, AuthoritativeExpiry(callHome, offline), effectiveNowUtc);
        }
    }

    /// <summary>
    /// The expiry the entitlement roll-up adopts: LicenseGate's
    /// <c>LicenseExpiresAt</c> when it answered, else the <c>.bin</c> expiry.
    /// </summary>
    private static DateTimeOffset AuthoritativeExpiry(CallHomeSnapshot callHome, LicenseClaims offline) =>
        callHome.LicenseExpiresAtUtc ?? offline.SubscriptionExpiryUtc;

    /// <summary>
    /// The offline-only roll-up of a <c>.bin</c> against <paramref name="effectiveNowUtc"/> — entitlement
    /// driven by the <c>.bin</c> expiry alone, no call-home.
    ///
    /// <para><c>Active (now ≤ expiry)</c> — Pro, cap = <c>MaxAgents</c>.</para>
    /// <para><c>In grace (expiry &lt; now ≤ expiry + 30d)</c> — Grace, cap = <c>MaxAgents</c>.</para>
    /// <para><c>Expired past grace (now &gt; expiry + 30d)</c> — Free, cap 5.</para>
    /// </summary>
    public static LicenseComputation ResolveOffline(LicenseClaims offline, DateTimeOffset effectiveNowUtc, string? reason = null) =>
        ResolveDates(offline.MaxAgents, offline.SubscriptionExpiryUtc, effectiveNowUtc, reason);

    /// <summary>
    /// The shared Pro/Grace-over-expiry date logic, over an explicit <paramref name="expiry"/>.
    /// <paramref name="reason"/> overrides the default Pro/Grace wording.
    /// </summary>
    private static LicenseComputation ResolveDates(
        int maxAgents,
        DateTimeOffset expiry,
        DateTimeOffset effectiveNowUtc,
        string? reason = null)
    {
        // Example: an expiry of 1 March 12:00 gives a grace end of 31 March 12:00, with the offset
        // kept.
        DateTimeOffset graceEndsUtc = expiry.AddDays(GraceDays);

        // The comparison is inclusive: at exactly the expiry instant the tier is still Pro, with
        // no grace end reported.
        if (effectiveNowUtc <= expiry)
            return Subscribed(LicenseTier.Pro, maxAgents, expiry, null, reason);

        // The grace end is also inclusive, so the window covers both expiry + 30 days exactly and
        // every instant after the expiry up to it.
        if (effectiveNowUtc <= graceEndsUtc)
            return Subscribed(LicenseTier.Grace, maxAgents, expiry, graceEndsUtc,
                reason ?? "Subscription lapsed — in grace period");

        // Free still carries both dates, so the UI can show when the subscription and grace ran
        // out. By contrast, Free from a missing .bin carries none.
        return Free(expiry: expiry, graceEnds: graceEndsUtc, reason: reason ?? "Subscription lapsed past grace");
    }

    /// <summary>The Free roll-up: cap <see cref="FreeSeats"/>, both limits identical.</summary>
    private static LicenseComputation Free(
        DateTimeOffset? expiry = null,
        DateTimeOffset? graceEnds = null,
        string? reason = null,
        bool activationRequired = false) =>
        new()
        {
            Tier = LicenseTier.Free,
            SeatLimit = FreeSeats,
            EnforcementLimit = OverageLimit(FreeSeats),
            SubscriptionExpiryUtc = expiry,
            GraceEndsUtc = graceEnds,
            Reason = reason,
            ActivationRequired = activationRequired,
        };

    /// <summary>The Pro (or Grace) roll-up: cap = <c>MaxAgents</c>, hard ceiling = <see cref="OverageLimit"/>.</summary>
    private static LicenseComputation Subscribed(
        LicenseTier tier,
        int maxAgents,
        DateTimeOffset? expiry,
        DateTimeOffset? graceEnds,
        string? reason) =>
        new()
        {
            Tier = tier,
            SeatLimit = maxAgents,
            EnforcementLimit = OverageLimit(maxAgents),
            SubscriptionExpiryUtc = expiry,
            GraceEndsUtc = graceEnds,
            Reason = reason,
        };

    /// <summary>
    /// Fail-safe window: how long an agent page may stay open with an unreadable agent store before it must
    /// block even a previously-listed agent.
    /// </summary>
    public static readonly TimeSpan AgentFailSafeWindow = TimeSpan.FromDays(30);
}
