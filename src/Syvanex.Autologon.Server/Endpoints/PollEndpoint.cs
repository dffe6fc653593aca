using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Licensing;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Server.Services;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Endpoints;

public static class PollEndpoint
{
    public static void Map(IEndpointRouteBuilder routes) =>
        routes.MapPost("/api/agent/poll", Handle).WithName("AgentPoll");

    private static async Task<IResult> Handle(
        HttpContext httpContext,
        PollRequest request,
        AutologonDbContext db,
        AgentConfigService configService,
        LicenseService licenseService,
        BrandingService branding,
        InternalCertificateAuthority ca,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Poll");

        // The authenticated agent is expected in the request items; without it, answer 401.
        if (httpContext.Items["Agent"] is not Agent agent)
        {
            return Results.Unauthorized();
        }

        // Runs before the clone check and the withhold decision, so results for commands already
        // Delivered are still recorded even when this poll ends up withholding.
        await ProcessCommandResultsAsync(agent, request.CommandResults ?? [], db, configService, log, ct);

        // Captured before being overwritten below, because the check-in log policy compares the
        // old last-seen time and config version against this poll.
        var previousSeen = agent.LastSeenAt;
        var previousConfigVersion = agent.LastKnownConfigVersion;
        agent.LastSeenAt = DateTimeOffset.UtcNow;
        agent.LastKnownConfigVersion = request.ConfigVersion;
        agent.LastKnownConfigHash = request.ConfigHash;

        // Only overwrite the stored CA thumbprints when the agent actually sent some; otherwise
        // keep the last known value rather than wipe it.
        if (request.TrustedCaThumbprints is not null)
        {
            agent.TrustedCaThumbprints = CaRenewalPolicy.Normalise(request.TrustedCaThumbprints);
        }
        agent.CtrlAltDelRequired = request.CtrlAltDelRequired;

        var identityChanged = AgentClonePolicy.Apply(agent, request.MachineFingerprint, DateTimeOffset.UtcNow)
                              == AgentClonePolicy.Outcome.CloneDetected;
        if (identityChanged)
        {
            log.LogWarning(
                "Possible cloned agent: {AgentId} ({Host}) checked in from a different machine (fingerprint {Pinned} -> {Seen}). " +
                "Config, credentials and commands are withheld until an admin resolves it.",
                agent.Id, agent.Hostname, agent.MachineFingerprint, request.MachineFingerprint);
            db.ServerLogEntries.Add(new ServerLogEntry
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Category = ServerLogCategory.AgentIdentity,
                AgentId = agent.Id,
                Message = $"Possible clone: a different machine checked in as {agent.Hostname ?? agent.Id.ToString()} " +
                          "(same certificate, different machine fingerprint). Config, credentials and commands are withheld " +
                          "from this agent until an admin resolves it on the agent's page.",
                Detail = $"pinned {agent.MachineFingerprint}; seen {request.MachineFingerprint}",
            });
        }

        // Decided after the identity check above, so a just-detected clone is already held back.
        var withhold = AgentClonePolicy.Withholds(agent);

        var failure = request.AutoLogonFailure;
        // Read before Apply changes it, so the recovery message can name the reason that was
        // cleared.
        var failureBefore = agent.AutoLogonFailureReason;
        switch (AutoLogonHealth.Apply(agent, failure, DateTimeOffset.UtcNow))
        {
            case AutoLogonHealth.Transition.StartedFailing:
                log.LogWarning("Auto-logon failing on {Host} ({AgentId}): {Reason} ({Status}/{Sub})",
                    agent.Hostname, agent.Id, agent.AutoLogonFailureReason, failure!.Status, failure.SubStatus);
                db.ServerLogEntries.Add(new ServerLogEntry
                {
                    TimestampUtc = DateTimeOffset.UtcNow,
                    Category = ServerLogCategory.AutoLogon,
                    AgentId = agent.Id,
                    Message = $"Auto-logon failing on {agent.Hostname ?? agent.Id.ToString()}: {agent.AutoLogonFailureReason}. " +
                              "The kiosk is at the Windows logon screen and won't retry until it receives a different credential " +
                              "(Reset password, or set the correct one on the agent's Config page).",
                    Detail = $"status {failure.Status}, substatus {failure.SubStatus}, at {failure.AtUtc:O}",
                });
                break;

            // No warning is logged on recovery; only the server log entry records it.
            case AutoLogonHealth.Transition.Recovered:
                db.ServerLogEntries.Add(new ServerLogEntry
                {
                    TimestampUtc = DateTimeOffset.UtcNow,
                    Category = ServerLogCategory.AutoLogon,
                    AgentId = agent.Id,
                    Message = $"Auto-logon on {agent.Hostname ?? agent.Id.ToString()} is no longer blocked " +
                              $"(was: {failureBefore}); a new credential reached the kiosk.",
                });
                break;
        }

        // Surface the *stored* interval (not the bootstrap default) so the agent's
        // sleep matches what the admin configured.
        var agentConfig = await db.AgentConfigs
            .FirstOrDefaultAsync(c => c.AgentId == agent.Id, ct);

        var verdict = BuildConfigVerdict(request, agentConfig);

        // Only inline the config body when the agent is behind, a config exists and the agent
        // isn't withheld.
        ConfigBody? configBodyToSend = null;
        // A missing config always yields Current = true, so the null check is needed only by the
        // compiler; the withhold test keeps a suspected clone on its old config.
        if (!verdict.Current && agentConfig is not null && !withhold)
        {
            configBodyToSend = await configService.BuildConfigBodyAsync(agent, ct);
            verdict.ConfigBody = configBodyToSend;
        }

        // A withheld (possibly cloned) agent gets no commands either; they stay queued.
        var pendingCommands = withhold
            ? new List<Command>()
            : await QueuedForDeliveryAsync(db, agent.Id, ct);

        var now = DateTimeOffset.UtcNow;
        foreach (var cmd in pendingCommands)
        {
            // Marked Delivered here and saved with the rest; only Delivered commands are accepted
            // as results on a later poll, so a command not flipped here could never be
            // acknowledged.
            cmd.State = CommandState.Delivered;
            cmd.DeliveredAt = now;
        }

        // Falls back to loading the group when the navigation wasn't populated; a missing group
        // leaves the interval to the agent config or the default.
        var group = agent.Group ?? await db.Groups.FindAsync([agent.GroupId], ct);
        // Floor of 5 seconds applies to the stored value too; a config of 0 or 2 still yields a
        // 5-second base. The agent's own config wins over the group's, and 60 is used when neither
        // sets one.
        var baseInterval = Math.Max(5,
            agentConfig?.PollIntervalSeconds ?? group?.PollIntervalSeconds ?? 60);

        // Record an activity row only when the agent did something beyond the lightweight "checked in" — its
        // first poll, or a notable change (new config, commands acted on). A quiet steady-state poll
        // is otherwise identical, so logging it would just fill the log with noise.
        var checkInReasons = CheckInLogPolicy.Reasons(
            previousSeen, previousConfigVersion, request.ConfigVersion,
            configBodyToSend is not null, request.CommandResults.Count, pendingCommands.Count, baseInterval, now);
        if (checkInReasons.Count > 0)
        {
            db.ServerLogEntries.Add(new ServerLogEntry
            {
                TimestampUtc = now,
                Category = ServerLogCategory.AgentCheckIn,
                AgentId = agent.Id,
                Message = $"Check-in from {(string.IsNullOrWhiteSpace(agent.Hostname) ? agent.Id.ToString() : agent.Hostname)}: {string.Join("; ", checkInReasons)}",
            });
        }

        // Saves everything this poll changed in one call: acknowledgements, the promoted
        // credential, agent state, Delivered flags and log entries. Nothing is persisted if the
        // handler throws before this point.
        await db.SaveChangesAsync(ct);

        // Jitter ±10% around the agent's configured baseline.
        var tenPercent = baseInterval / 10;
        var jitter = tenPercent == 0 ? 0 : Random.Shared.Next(-tenPercent, tenPercent + 1);
        // The floor here is 10, not 5, so a base of 5 still produces a 10-second interval; a base
        // of 60 lands between 54 and 66.
        var nextInterval = Math.Max(10, baseInterval + jitter);

        var licenseStatus = await licenseService.GetStatusAsync(ct);
        // The license check deadline is the end of the agent's fail-safe window from now.
        var license = new LicenseVerdict
        {
            LicensedForAutoLogon = await licenseService.IsAgentLicensedAsync(agent.Id, ct),
            LicenseCheckDeadlineUtc = DateTimeOffset.UtcNow.Add(licenseService.AgentFailSafeWindow),
            Tier = licenseStatus.Tier.ToString(),
        };

        log.LogDebug(
            "Poll from agent {AgentId}: configV={ConfigVersion}, cmds_acked={AckCount}, cmds_queued={QueuedCount}, licensed={Licensed}",
            agent.Id, request.ConfigVersion, request.CommandResults.Count, pendingCommands.Count, license.LicensedForAutoLogon);

        return Results.Ok(new PollResponse
        {
            ProtocolVersion = 1,
            ConfigVerdict = verdict,
            PendingCommands = pendingCommands.Select(c => new PendingCommand
            {
                CommandId = c.Id,
                Type = c.Type,
                ParamsJson = c.ParamsJson,
            }).ToList(),
            NextPollIntervalSeconds = nextInterval,
            ServerTime = DateTimeOffset.UtcNow,
            License = license,
            // Let the agent skip a config body whose logo it already has, and refetch when it changes.
            LogoHash = branding.Snapshot.LogoHash,
            CaRotation = BuildCaAdvert(ca, agent),
        });
    }

    /// <summary>Builds the CA-rotation advert sent on every poll — the endorsed-CA list and whether this agent should re-issue/re-donate its client cert under the new CA.</summary>
    public static CaRotationAdvert BuildCaAdvert(InternalCertificateAuthority ca, Agent agent)
    {
        var snap = ca.Snapshot;
        // Renewal is judged against the hash of the active CA, together with the cert's issuing
        // CA, its expiry and the CAs the agent last said it trusts.
        var activeThumbprint = CaEndorsement.Sha256Hex(snap.Active);
        return new CaRotationAdvert
        {
            TrustedCaThumbprints = snap.TrustedThumbprints.ToList(),
            ActiveCaThumbprint = activeThumbprint,
            Successor = ca.GetAdvertisedSuccessor(),
            RenewClientCert = CaRenewalPolicy.ShouldRenew(
                agent.CertCaThumbprint, agent.CertExpiry, activeThumbprint,
                CaRenewalPolicy.Parse(agent.TrustedCaThumbprints), DateTimeOffset.UtcNow),
        };
    }

    /// <summary>
    /// Decides whether the agent's config is current. It is when no config is stored or when the
    /// agent reports the stored version and hash; otherwise the verdict carries the stored version and hash.
    /// </summary>
    private static ConfigVerdict BuildConfigVerdict(PollRequest request, AgentConfig? agentConfig)
    {
        if (agentConfig is null)
        {
            return new ConfigVerdict { Current = true }; // no config stored
        }

        // The agent already has this version and hash.
        if (request.ConfigVersion == agentConfig.ConfigVersion &&
            request.ConfigHash == agentConfig.ConfigHash)
        {
            return new ConfigVerdict { Current = true };
        }

        return new ConfigVerdict { Current = false, ConfigVersion = agentConfig.ConfigVersion, ConfigHash = agentConfig.ConfigHash };
    }

    /// <summary>
    /// Pull every queued command for this agent, in creation order. Pending commands ride
    /// alongside the verdict so an agent ready to take new config doesn't have to wait
    /// another poll cycle to ack older ones. The caller flips them to Delivered.
    /// </summary>
    internal static async Task<List<Command>> QueuedForDeliveryAsync(
        AutologonDbContext db, Guid agentId, CancellationToken ct)
    {
        // Only Queued commands are picked; ones already Delivered but not yet acknowledged are not
        // resent.
        var queued = await db.Commands
            .Where(c => c.AgentId == agentId && c.State == CommandState.Queued)
            .ToListAsync(ct);
        // Ordered in memory rather than in the query.
        return queued.OrderBy(c => c.CreatedAt).ThenBy(c => c.Id).ToList();
    }

    /// <summary>
    /// Records the results the agent reported for commands it received on its previous poll.
    /// Only commands still in the Delivered state get updated — guards against a stale agent
    /// claiming results for a command we already finalized or one we never sent.
    /// </summary>
    internal static async Task ProcessCommandResultsAsync(
        Agent agent,
        List<CommandResultItem> results,
        AutologonDbContext db,
        AgentConfigService configService,
        ILogger log,
        CancellationToken ct)
    {
        // Empty batch skips the database query entirely.
        if (results.Count == 0) return;

        var commandIds = results.Select(r => r.CommandId).ToList();
        // Filtering on this agent and on Delivered means results for another agent's commands,
        // unknown ids or already-acknowledged commands are silently ignored.
        var commands = await db.Commands
            .Where(c => c.AgentId == agent.Id && commandIds.Contains(c.Id) && c.State == CommandState.Delivered)
            .ToListAsync(ct);
        // Dictionary keeps repeated lookups O(1) and lets us naturally skip duplicate
        // result entries (same commandId reported twice in a batch).
        var commandById = commands.ToDictionary(c => c.Id);

        foreach (var result in results)
        {
            // Remove both looks up and drops the entry, so a commandId reported twice in one batch
            // is applied only once and the second copy falls through to continue.
            if (!commandById.Remove(result.CommandId, out var cmd)) continue;

            cmd.State = CommandState.Acknowledged;
            cmd.ResultSuccess = result.Success;
            cmd.ResultDetail = result.Detail;
            cmd.AcknowledgedAt = DateTimeOffset.UtcNow;

            // A locally-reset password is only promoted onto AgentConfig once the agent
            // confirms it applied it.
            if (cmd.Type == "reset-password")
            {
                await PromoteResetPasswordAsync(agent, cmd, result.Success, db, configService, log, ct);
            }

            if (!result.Success)
            {
                if (cmd.Type == "rotate")
                {
                    log.LogError(
                        "Rotation command {CommandId} failed on agent {AgentId}: {Detail}",
                        cmd.Id, agent.Id, result.Detail);
                }
                else
                {
                    log.LogWarning(
                        "Command {CommandId} (type={Type}) failed on agent {AgentId}: {Detail}",
                        cmd.Id, cmd.Type, agent.Id, result.Detail);
                }
            }
            else
            {
                log.LogInformation(
                    "Command {CommandId} (type={Type}) acknowledged by agent {AgentId}",
                    cmd.Id, cmd.Type, agent.Id);
            }
        }
    }

    /// <summary>
    /// Promotes a locally-generated reset password onto the stored credential, only on a
    /// successful ack: encrypt it and bump the config version.
    /// </summary>
    private static async Task PromoteResetPasswordAsync(
        Agent agent, Command cmd, bool success,
        AutologonDbContext db, AgentConfigService configService, ILogger log, CancellationToken ct)
    {
        var pending = cmd.ParamsJson;
        // Scrub the plaintext off the delivered command row regardless of outcome.
        cmd.ParamsJson = null;

        if (!success || string.IsNullOrWhiteSpace(pending)) return;

        ResetPasswordParams? promoted;
        // A malformed payload is logged and skipped; the command stays Acknowledged and the stored
        // credential is unchanged.
        try { promoted = JsonSerializer.Deserialize<ResetPasswordParams>(pending); }
        catch (JsonException ex)
        {
            log.LogError(ex, "reset-password ack {CommandId}: could not parse stored params to promote", cmd.Id);
            return;
        }
        // An empty new password is never written over the stored one.
        if (promoted is null || string.IsNullOrEmpty(promoted.NewPassword)) return;

        var config = await db.AgentConfigs.Include(c => c.Credential)
            .FirstOrDefaultAsync(c => c.AgentId == agent.Id, ct);
        var cred = config?.Credential;
        if (cred is null)
        {
            log.LogWarning("reset-password ack {CommandId}: no stored credential to promote onto", cmd.Id);
            return;
        }

        cred.EncryptedPassword = AgentConfigService.EncryptPassword(promoted.NewPassword);
        cred.UpdatedAt = DateTimeOffset.UtcNow;
        // Bumping the version makes BuildConfigVerdict report this agent, and any other reading
        // the config, as behind, so the new credential goes out on the next poll.
        await configService.BumpVersionAsync(agent, ct);
        log.LogInformation("Local reset for agent {AgentId} ({User}) applied and promoted to stored credential",
            agent.Id, cred.Username);
    }
}
