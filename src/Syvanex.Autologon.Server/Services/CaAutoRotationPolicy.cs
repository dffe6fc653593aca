using Syvanex.Autologon.Server.Pki;

namespace Syvanex.Autologon.Server.Services;

/// <summary>What the automatic CA rotation does on one tick. The Force* steps pass the agent gate
/// because the old CA is about to lapse anyway.</summary>
public enum CaAutoStep
{
    None,
    Start,
    Promote,
    ForcePromote,
    Retire,
    ForceRetire,
}

/// <summary>
/// The automatic CA rotation's rules, over a <see cref="CaRotationService.Status"/> read with the
/// stale cutoff (stale, revoked and clone-flagged agents are already out of its counts):
/// start <see cref="CaAutoRotationOptions.RotationLeadDays"/> before the active CA expires; switch
/// over once every counted agent trusts the new CA; retire the old CA once every counted agent
/// holds a certificate from the new one and <see cref="CaAutoRotationOptions.MinWindowDays"/> have
/// passed since the switch-over. Within <see cref="CaAutoRotationOptions.DeadlineDays"/> of the old
/// CA's expiry the next step is forced.
/// </summary>
public static class CaAutoRotationPolicy
{
    /// <summary>A rotation held back by agents for longer than this shows its banner as a warning.</summary>
    public static readonly TimeSpan StuckAfter = TimeSpan.FromDays(7);

    public static CaAutoDecision Decide(CaRotationService.Status st, DateTimeOffset now, CaAutoRotationOptions opts)
    {
        if (!opts.Enabled)
            return new(CaAutoStep.None, Note: "Automatic CA rotation is off (Pki:AutoRotation).");

        switch (st.Phase)
        {
            case CaRotationPhase.Stable:
            {
                var startAt = Utc(st.ActiveNotAfterUtc).AddDays(-opts.RotationLeadDays);
                return now >= startAt
                    ? new(CaAutoStep.Start)
                    : new(CaAutoStep.None, Note: $"Next CA rotation starts automatically around {startAt:yyyy-MM-dd}.");
            }
            case CaRotationPhase.Introduced:
            {
                if (st.CanPromote) return new(CaAutoStep.Promote);
                if (NearDeadline(Utc(st.ActiveNotAfterUtc), now, opts)) return new(CaAutoStep.ForcePromote);
                return new(CaAutoStep.None, "promote",
                    $"{st.NotTrustingSuccessor.Count} of {st.FleetSize} active agent(s) have not confirmed the new CA: " +
                    string.Join(", ", st.NotTrustingSuccessor.Select(a => a.Name)),
                    st.NotTrustingSuccessor.Count);
            }
            case CaRotationPhase.Overlap:
            {
                var oldExpiry = st.OtherNotAfterUtc is { } o ? Utc(o) : (DateTimeOffset?)null;
                if (oldExpiry is { } e && NearDeadline(e, now, opts))
                    return new(st.CanRetire ? CaAutoStep.Retire : CaAutoStep.ForceRetire);
                if (!st.CanRetire)
                    return new(CaAutoStep.None, "retire",
                        $"{st.NotOnActiveCert.Count} of {st.FleetSize} active agent(s) have no certificate from the new CA yet: " +
                        string.Join(", ", st.NotOnActiveCert.Select(a => a.Name)),
                        st.NotOnActiveCert.Count);
                var retireAt = (st.Info?.PromotedAtUtc ?? st.Info?.StartedAtUtc)?.AddDays(opts.MinWindowDays);
                return retireAt is { } r && now < r
                    ? new(CaAutoStep.None, Note: $"The old CA is retired automatically after {r:yyyy-MM-dd}.")
                    : new(CaAutoStep.Retire);
            }
            default:
                return new(CaAutoStep.None);
        }
    }

    /// <summary>
    /// Dashboard banner: shown only while a rotation is in progress; a warning when it has been held
    /// back by agents for more than a week, or when the old CA is close to expiring (less than a
    /// minimum window plus the deadline left).
    /// </summary>
    public static CaRotationBanner? Banner(CaRotationService.Status st, DateTimeOffset now, CaAutoRotationOptions opts)
    {
        if (st.Phase == CaRotationPhase.Stable) return null;

        var decision = Decide(st, now, opts);
        var introduced = st.Phase == CaRotationPhase.Introduced;
        var stepSince = introduced ? st.Info?.StartedAtUtc : st.Info?.PromotedAtUtc ?? st.Info?.StartedAtUtc;
        var oldExpiry = introduced ? Utc(st.ActiveNotAfterUtc) : st.OtherNotAfterUtc is { } o ? Utc(o) : (DateTimeOffset?)null;

        var stuck = decision.BlockedStep is not null && stepSince is { } since && now - since > StuckAfter;
        var expiring = oldExpiry is { } e && e - now < TimeSpan.FromDays(opts.MinWindowDays + opts.DeadlineDays);

        var text = introduced
            ? $"CA rotation in progress: new CA created, {st.TrustSuccessor} of {st.FleetSize} active agent(s) have confirmed it."
            : $"CA rotation in progress: switched to the new CA, {st.HoldActiveCert} of {st.FleetSize} active agent(s) hold a certificate from it.";
        if (decision.BlockedStep is not null) text += $" Waiting to {decision.BlockedStep}: {decision.BlockReason}.";
        else if (decision.Note is not null) text += " " + decision.Note;
        if (oldExpiry is { } exp) text += $" The old CA expires {exp:yyyy-MM-dd}.";
        return new CaRotationBanner(stuck || expiring, text);
    }

    private static bool NearDeadline(DateTimeOffset oldCaExpiry, DateTimeOffset now, CaAutoRotationOptions opts)
        => oldCaExpiry - now <= TimeSpan.FromDays(opts.DeadlineDays);

    private static DateTimeOffset Utc(DateTime utc) => new(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
}
