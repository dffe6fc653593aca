using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Guided CA rotation: stage a successor CA (agents learn it on their next poll); promote it once the
/// enrolled agents trust it (new client certificates then chain to it); retire the predecessor once
/// every agent holds a certificate from the new CA. Each transition is audited; dangerous ones
/// (promote-with-laggards, retire-with-laggards, cancel-with-issued-certs) need an explicit force.
/// The gate counts enrolled, allow-listed agents; when a cutoff is supplied, stale agents and ones
/// flagged as clones are excluded.
/// </summary>
public sealed class CaRotationService
{
    private readonly InternalCertificateAuthority _ca;
    private readonly AutologonDbContext _db;
    private readonly ILogger<CaRotationService> _log;

    public CaRotationService(InternalCertificateAuthority ca, AutologonDbContext db,
        ILogger<CaRotationService> log) { _ca = ca; _db = db; _log = log; }

    /// <summary>
    /// The live status (drives the gate checks).
    /// <paramref name="staleCutoff"/> - when set, stale agents and clone-flagged agents drop out of
    /// the counts. A null cutoff (the default) counts every enrolled, allow-listed agent.
    /// </summary>
    public async Task<Status> GetStatusAsync(CancellationToken ct = default, DateTimeOffset? staleCutoff = default)
    {
        var snap = _ca.Snapshot;
        var activeThumb = CaEndorsement.Sha256Hex(snap.Active);
        // During Introduced the other CA is Next, the successor. After promotion it is Previous,
        // the old CA now awaiting retirement. The Other* fields of Status therefore mean different
        // CAs depending on the phase.
        var successor = snap.Next ?? snap.Previous;
        var successorThumb = successor is null ? null : CaEndorsement.Sha256Hex(successor);
        // the anchor an agent must trust: the successor while it is introduced, the active CA otherwise
        var trustThumb = snap.Phase == CaRotationPhase.Introduced ? successorThumb : activeThumb;

        var agents = await _db.Agents.AsNoTracking()
            .Where(a => a.EnrollmentState == AgentEnrollmentState.Enrolled && a.IsAllowListed)
            .Select(a => new { a.Id, a.Hostname, a.LastSeenAt, a.EnrolledAt, a.CloneSuspectedAt, a.TrustedCaThumbprints, a.CertCaThumbprint })
            .ToListAsync(ct);

        var rows = agents.Select(a =>
        {
            // A null list means the agent has never reported. Such an agent counts as not trusting
            // the successor, so an agent that never reported blocks promotion until forced.
            var trusted = CaRenewalPolicy.Parse(a.TrustedCaThumbprints);
            // An empty or whitespace hostname falls back to the agent Id, so every row has a name
            // for sorting and for the audit lists.
            return new AgentRow(a.Id, string.IsNullOrWhiteSpace(a.Hostname) ? a.Id.ToString() : a.Hostname,
                a.LastSeenAt,
                trusted is not null && trustThumb is not null
                    && trusted.Contains(trustThumb, StringComparer.OrdinalIgnoreCase),
                string.Equals(a.CertCaThumbprint, activeThumb, StringComparison.OrdinalIgnoreCase),
                trusted is not null);
        }).ToList();

        // Clone-suspected agents are excluded before the staleness check, so a clone that polled a
        // minute ago still drops out. Each excluded agent counts once, under clone first.
        int excludedStale = 0, excludedClone = 0;
        if (staleCutoff is { } cutoff)
        {
            var keptIds = new HashSet<Guid>();
            foreach (var a in agents)
            {
                if (a.CloneSuspectedAt is not null) { excludedClone++; continue; }
                // An agent that has never polled is judged by its enrolment time. For example,
                // with a 30-day cutoff, an agent enrolled 40 days ago that never polled is stale.
                var lastContact = a.LastSeenAt ?? a.EnrolledAt;
                if (lastContact < cutoff) { excludedStale++; continue; }
                keptIds.Add(a.Id);
            }
            // Rows are built for every agent first and then filtered by Id. This keeps the per-row
            // trust and cert checks identical whether or not a cutoff is given.
            rows = rows.Where(r => keptIds.Contains(r.Id)).ToList();
        }

        // Expiry times are converted to UTC, which matches the *Utc naming of the Status fields.
        return new Status(snap.Phase, activeThumb, snap.Active.Subject, snap.Active.NotAfter.ToUniversalTime(),
            successorThumb, successor?.Subject, successor?.NotAfter.ToUniversalTime(), snap.Info,
            rows.Count,
            TrustSuccessor: rows.Count(r => r.TrustsNext),
            HoldActiveCert: rows.Count(r => r.HoldsActiveCert),
            NotTrustingSuccessor: snap.Phase == CaRotationPhase.Stable
                ? new List<AgentRow>()
                : rows.Where(r => !r.TrustsNext).OrderBy(r => r.Name).ToList(),
            NotOnActiveCert: snap.Phase == CaRotationPhase.Overlap
                ? rows.Where(r => !r.HoldsActiveCert).OrderBy(r => r.Name).ToList()
                : new List<AgentRow>())
        {
            ExcludedStale = excludedStale, ExcludedClone = excludedClone,
        };
    }

    /// <summary>Create the successor CA. Agents learn it on their next poll.</summary>
    public async Task StartAsync(string actor, CancellationToken ct = default)
    {
        var snap = _ca.StartRotation(actor);
        await AuditAsync(
            $"CA rotation started by {actor}: successor CA SHA256:{CaEndorsement.Sha256Hex(snap.Next!)} created. " +
            "Agents learn it on their next poll; nothing else changes yet.",
            detail: $"active SHA256:{CaEndorsement.Sha256Hex(snap.Active)}", ct);
    }

    /// <summary>Interpose the successor CA as the signer. Gate: refuses (unless forced) while enrolled agents haven't confirmed the successor.</summary>
    public async Task PromoteAsync(string actor, bool force, CancellationToken ct = default, DateTimeOffset? staleCutoff = default)
    {
        // The gate judges this status read, and Promote acts on the CA state afterwards. The phase
        // check below keeps a promote from running on a rotation that is not in the introduced
        // phase.
        var st = await GetStatusAsync(ct, staleCutoff);
        if (st.Phase != CaRotationPhase.Introduced) throw new InvalidOperationException("Promote needs a rotation in the 'introduced' phase.");
        if (st.NotTrustingSuccessor.Count > 0 && !force)
            throw new GateRefusedException(
                $"{st.NotTrustingSuccessor.Count} of {st.FleetSize} enrolled agents have not confirmed the new CA yet " +
                $"(they stop polling if the server certificate changes before they do).");
        // The CA change happens before the audit row is saved. The audit text reads the
        // post-promotion snapshot, in which Active is the new CA and Previous the old one.
        var snap = _ca.Promote(actor);
        await AuditAsync(
            $"CA rotation PROMOTED by {actor}: SHA256:{CaEndorsement.Sha256Hex(snap.Active)} now signs the server certificate and new client certificates; " +
            $"previous CA SHA256:{CaEndorsement.Sha256Hex(snap.Previous!)} stays trusted until retired." +
            (force && st.NotTrustingSuccessor.Count > 0 ? $" FORCED with {st.NotTrustingSuccessor.Count} agent(s) not yet confirmed." : "") + ExcludedNote(st),
            detail: force && st.NotTrustingSuccessor.Count > 0
                ? "not confirmed: " + string.Join(", ", st.NotTrustingSuccessor.Select(a => a.Name)) : null, ct);
    }

    /// <summary>Put the previous CA back as the signer.</summary>
    public async Task RollbackAsync(string actor, CancellationToken ct = default)
    {
        // After rollback, Next is the CA that had been promoted. It stays trusted, so agents that
        // already received its certificates keep working.
        var snap = _ca.Rollback(actor);
        await AuditAsync(
            $"CA rotation ROLLED BACK by {actor}: SHA256:{CaEndorsement.Sha256Hex(snap.Active)} is active again; " +
            $"SHA256:{CaEndorsement.Sha256Hex(snap.Next!)} remains trusted as the successor.", detail: null, ct);
    }

    /// <summary>Back out a started rotation: destroy the successor CA. Gate: refuses (unless forced) while agents hold certificates it issued.</summary>
    public async Task CancelAsync(string actor, bool force, CancellationToken ct = default)
    {
        var st = await GetStatusAsync(ct);
        if (st.Phase != CaRotationPhase.Introduced) throw new InvalidOperationException("Cancel needs a rotation in the 'introduced' phase.");
        // This count ignores enrolment state and the stale/clone cutoff; any allow-listed agent
        // holding a successor-issued certificate blocks the cancel. Cancel also calls
        // GetStatusAsync without a cutoff, so nothing is excluded here.
        var issued = st.OtherThumbprint is null ? 0
            : await _db.Agents.CountAsync(a => a.IsAllowListed && a.CertCaThumbprint == st.OtherThumbprint, ct);
        if (issued > 0 && !force)
            throw new GateRefusedException($"{issued} agent(s) hold a client certificate issued by the successor CA; cancelling would lock them out.");
        _ca.CancelRotation(actor);
        // The thumbprint comes from the status read before CancelRotation, because the successor
        // no longer exists once it is destroyed.
        await AuditAsync($"CA rotation CANCELLED by {actor}: successor CA SHA256:{st.OtherThumbprint} destroyed." +
            (issued > 0 ? $" FORCED with {issued} agent(s) holding its certificates." : ""), detail: null, ct);
    }

    /// <summary>Retire the predecessor CA. Gate: refuses (unless forced) while any agent has not connected with a certificate from the new CA.</summary>
    public async Task RetireAsync(string actor, bool force, CancellationToken ct = default, DateTimeOffset? staleCutoff = default)
    {
        var st = await GetStatusAsync(ct, staleCutoff);
        if (st.Phase != CaRotationPhase.Overlap) throw new InvalidOperationException("Retire needs a rotation in the 'overlap' phase.");
        if (st.NotOnActiveCert.Count > 0 && !force)
            throw new GateRefusedException(
                $"{st.NotOnActiveCert.Count} of {st.FleetSize} enrolled agents have not yet connected with a certificate from the new CA " +
                $"(retiring now would leave them unable to poll until re-enrolled).");
        _ca.Retire(actor);
        // Both thumbprints come from the status read before Retire. Once the previous CA is
        // destroyed it can no longer be named from a fresh snapshot.
        await AuditAsync($"CA rotation RETIRED by {actor}: previous CA SHA256:{st.OtherThumbprint} destroyed; only SHA256:{st.ActiveThumbprint} is trusted now." +
            (force && st.NotOnActiveCert.Count > 0
                ? $" FORCED with {st.NotOnActiveCert.Count} agent(s) still on the old CA - they must be re-enrolled." : "") + ExcludedNote(st),
            detail: force && st.NotOnActiveCert.Count > 0 ? "stranded: " + string.Join(", ", st.NotOnActiveCert.Select(a => a.Name)) : null, ct);
    }

    /// <summary>Trailing note for the audit trail when the gate counted only agents that will really be back.</summary>
    private static string ExcludedNote(Status st)
        => st.ExcludedStale + st.ExcludedClone == 0 ? ""
         : $" Not counted by the gate: {st.ExcludedStale} agent(s) not seen recently, {st.ExcludedClone} flagged as a possible clone " +
           "(they will need re-enrolling if they return after the old CA is gone).";

    private async Task AuditAsync(string message, string? detail, CancellationToken ct)
    {
        // The log entry is written at warning level, so each rotation step shows up even where
        // informational logging is filtered out.
        _log.LogWarning("PKI: {Message}", message);
        _db.ServerLogEntries.Add(new ServerLogEntry
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Category = ServerLogCategory.CaRotation,
            Message = message,
            Detail = detail,
        });
        // Each audit saves on its own. Anything else tracked on this context is saved with it.
        await _db.SaveChangesAsync(ct);
    }

    public sealed record AgentRow(
        Guid Id,
        string Name,
        DateTimeOffset? LastSeenAt,
        bool TrustsNext,
        bool HoldsActiveCert,
        // False means the agent has not reported its trusted-CA list yet, so the gate can't confirm it.
        bool Reported);

    public sealed record Status(
        CaRotationPhase Phase,
        string ActiveThumbprint,
        string ActiveSubject,
        DateTime ActiveNotAfterUtc,
        string? OtherThumbprint,
        string? OtherSubject,
        DateTime? OtherNotAfterUtc,
        CaRotationInfo? Info,
        int FleetSize,
        int TrustSuccessor,
        int HoldActiveCert,
        IReadOnlyList<AgentRow> NotTrustingSuccessor,
        IReadOnlyList<AgentRow> NotOnActiveCert)
    {
        /// <summary>Enrolled agents the gate excluded as stale / clone-suspected (0 when the caller passed no cutoff).</summary>
        public int ExcludedStale { get; init; }
        public int ExcludedClone { get; init; }

        /// <summary>
        /// CanPromote and CanRetire repeat the unforced gates of PromoteAsync and RetireAsync. They
        /// reflect whatever cutoff was passed to GetStatusAsync.
        /// </summary>
        public bool CanPromote => Phase == CaRotationPhase.Introduced && NotTrustingSuccessor.Count == 0;
        public bool CanRetire => Phase == CaRotationPhase.Overlap && NotOnActiveCert.Count == 0;
    }

    /// <summary>A voluntary rotation step refused because the agent gate isn't satisfied (force exists).</summary>
    public sealed class GateRefusedException(string message) : InvalidOperationException(message);
}
