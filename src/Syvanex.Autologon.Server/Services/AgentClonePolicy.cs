using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Pure decision logic for the "agent reinstalled onto a different machine under one identity"
/// case. Kept free of I/O so the rules are directly unit-testable.
///
/// The server pins the machine fingerprint an agent first reports (trust-on-first-use). Every
/// later report is compared; a mismatch means the identity credential is live on different
/// hardware, which is indistinguishable here from a cloned VM or a reinstalled host — so the
/// agent is flagged as a suspected clone.
/// </summary>
public static class AgentClonePolicy
{
    public enum Outcome
    {
        /// <summary>Nothing reported; an older agent, or the report is disabled.</summary>
        NotReported,

        /// <summary>First fingerprint reported — stored as the pin.</summary>
        Pinned,

        /// <summary>Reported fingerprint matches the pin.</summary>
        Match,

        /// <summary>Mismatch against the pin — the agent is now quarantined.</summary>
        CloneDetected,

        /// <summary>
        /// Agent is already quarantined; re-asserts the same conflict. This is purely the
        /// operator alert that it is still happening.
        /// </summary>
        StillSuspected,
    }

    /// <returns>The outcome; <see cref="Outcome.CloneDetected"/> means the agent should now be revoked (the caller is responsible for acting).</returns>
    public static Outcome Apply(Agent agent, string? reported, DateTimeOffset now)
    {
        // Blank and null reports count as not reported; trimming keeps a padded value from looking
        // like a mismatch.
        reported = string.IsNullOrWhiteSpace(reported) ? null : reported.Trim();

        // Quarantine is checked first, so a suspected agent stays suspected even when it reports
        // the original fingerprint again or reports nothing.
        if (agent.CloneSuspectedAt != null)
        {
            // Already quarantined. If the conflicting fingerprint changed, remember the latest
            // one — that is still suspicious, just a different machine.
            if (reported != null && !Same(reported, agent.MachineFingerprint))
            {
                // Only the latest conflicting fingerprint is kept; the pin itself is never
                // overwritten while quarantined.
                agent.CloneConflictFingerprint = reported;
            }
            return Outcome.StillSuspected;
        }

        if (reported == null)
        {
            return Outcome.NotReported;
        }

        // Trust on first use: whichever fingerprint arrives first becomes the pin without any
        // check.
        if (agent.MachineFingerprint == null)
        {
            agent.MachineFingerprint = reported;
            return Outcome.Pinned;
        }

        if (Same(reported, agent.MachineFingerprint))
        {
            return Outcome.Match;
        }

        // The pin is left unchanged so the operator can compare both fingerprints.
        agent.CloneSuspectedAt = now;
        agent.CloneConflictFingerprint = reported;
        return Outcome.CloneDetected;
    }

    /// <summary>
    /// A suspected clone gets no config, credentials or commands until an admin resolves it.
    /// </summary>
    public static bool Withholds(Agent agent) => agent.CloneSuspectedAt != null;

    /// <summary>
    /// Clear the quarantine and promote the newest fingerprint to the pin.
    /// </summary>
    public static void AcceptCurrentMachine(Agent agent)
    {
        // With no recorded conflict the existing pin stays; quarantine is cleared either way.
        if (agent.CloneConflictFingerprint != null)
        {
            agent.MachineFingerprint = agent.CloneConflictFingerprint;
        }
        agent.CloneSuspectedAt = null;
        agent.CloneConflictFingerprint = null;
    }

    private static bool Same(string a, string? b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
