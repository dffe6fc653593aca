/*
 * Exposes the admin HTTP API under /api/admin, where every route passes through AdminTokenFilter
 * before its handler runs. Most handlers load an agent, group or token through AutologonDbContext,
 * validate the request, change tracked entities and commit with a single SaveChangesAsync.
 * Handlers that change what an agent should run call AgentConfigService.BumpVersionAsync before
 * that save. License, CA-rotation and console-certificate routes hand off to LicenseService,
 * CallHomeService, CaRotationService and the certificate provider and holder, then shape their
 * results into anonymous JSON objects.
 */
using System.Security.Cryptography;
using Syvanex.Autologon.Server;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Licensing;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Endpoints;

/// <summary>
/// Admin control-plane endpoints under /api/admin/*.
/// Protected by <see cref="AdminTokenFilter"/>.
/// </summary>
public static class AdminEndpoints
{
    /// <summary>
    /// Registers every admin route on one group, so adding a route here places it behind the same
    /// token filter without extra wiring.
    /// </summary>
    public static void Map(IEndpointRouteBuilder routes)
    {
        // The filter is attached to the group rather than to single routes, so it covers every
        // MapGet/MapPut/MapPost/MapDelete below.
        var group = routes.MapGroup("/api/admin").AddEndpointFilter<AdminTokenFilter>();

        group.MapGet("/agents", ListAgents);
        // The {id:guid} constraint means a non-GUID segment matches no route at all, so the
        // handler is never invoked for it.
        group.MapGet("/agents/{id:guid}", GetAgent);
        // PUT on an existing agent: creates the AgentConfig and Credential rows on first use and
        // overwrites them afterwards.
        group.MapPut("/agents/{id:guid}/credential", SetCredential);
        group.MapPut("/agents/{id:guid}/schedule", SetSchedule);
        // Group-level schedule is stored on the group and reaches agents only through the
        // per-member version bumps in SetGroupSchedule.
        group.MapPut("/groups/{id:guid}/schedule", SetGroupSchedule);
        group.MapPost("/agents/{id:guid}/commands", QueueCommand);
        // DELETE does not remove the agent row; RevokeAgent only flips its allow-list flag and
        // enrollment state.
        group.MapDelete("/agents/{id:guid}", RevokeAgent);

        group.MapGet("/tokens", ListTokens);
        group.MapPost("/tokens", CreateToken);
        // Marks the token revoked and keeps the row, so ListTokens still shows it with IsRevoked
        // set.
        group.MapDelete("/tokens/{id:guid}", RevokeToken);

        group.MapGet("/groups", ListGroups);
        group.MapPost("/groups", CreateGroup);
        // Diagnostics toggling lives beside the schedule and credential PUTs because it also
        // writes AgentConfig and bumps the config version.
        group.MapPut("/agents/{id:guid}/diagnostics", SetDiagnostics);
        group.MapGet("/agents/{id:guid}/logs", GetAgentLogs);

        // Licensing
        group.MapGet("/license", GetLicense);
        // Installs a license token, then immediately attempts a call-home before reporting the
        // resulting status.
        group.MapPost("/license", InstallLicense);
        // Forces a call-home now and reports whether tier, seat limit or expiry changed as a
        // result.
        group.MapPost("/license/check", CheckLicense);

        // Console TLS certificate (remote push)
        group.MapPut("/console-certificate", InstallConsoleCertificate);

        // CA rotation: gate-checked phase machine over the existing JSON CA keys.
        group.MapGet("/ca-rotation", CaRotationStatus);
        // A single route serves all five rotation actions; the {action} segment is switched on
        // inside CaRotationAction, and unknown values return 404 from there.
        group.MapPost("/ca-rotation/{action}", CaRotationAction);
    }

    /// <summary>Canonical state of the console-cert autorotation:
    /// both CAs with identity + expiry, the effective options, the fleet readiness counts, whether
    /// promote/retire are currently gate-open, and the recorded timestamps. The UI polls this while a
    /// rotation is in flight.</summary>
    private static async Task<IResult> CaRotationStatus(
        CaRotationService rotation, IConfiguration config, CancellationToken ct)
    {
        // The status snapshot comes from the rotation service, while the auto-rotation flag and
        // lead days are read straight from configuration on each poll, so a config change shows up
        // without a restart.
        var s = await rotation.GetStatusAsync(ct);
        // Options are rebuilt per request from IConfiguration rather than cached, which keeps
        // autoEnabled/thresholdDays in step with the current configuration.
        var opts = CaAutoRotationOptions.From(config);
        // The agent lists are reduced to names only, so the response carries no agent IDs or
        // thumbprints for the lagging machines.
        return Results.Ok(new
        {
            phase = s.Phase.ToString(),
            autoEnabled = opts.Enabled,
            thresholdDays = opts.RotationLeadDays,
            activeNotAfterUtc = s.ActiveNotAfterUtc,
            // null until PromoteAsync actually runs (CaSlot.NotAfterUtc is only stamped there) —
            // the UI reads this as "successor not yet authoritative; still 'Next CA'". Comparing
            // "now" against the SUCCESSOR's expiry before promote is what turned a Canceled
            // (old-active) rotation into a false campaign-complete after 24 h.
            otherNotAfterUtc = s.OtherNotAfterUtc,
            activeThumbprint = s.ActiveThumbprint,
            otherThumbprint = s.OtherThumbprint,
            fleetSize = s.FleetSize,
            trustSuccessor = s.TrustSuccessor,
            holdActiveCert = s.HoldActiveCert,
            canPromote = s.CanPromote,
            canRetire = s.CanRetire,
            notTrustingSuccessor = s.NotTrustingSuccessor.Select(a => a.Name),
            notOnActiveCert = s.NotOnActiveCert.Select(a => a.Name),
            startedAtUtc = s.Info.StartedAtUtc,
            promotedAtUtc = s.Info.PromotedAtUtc,
        });
    }

    /// <summary>start | promote | rollback | cancel | retire. A refused gate surfaces as 409 with the
    /// reason so the console can show WHY. Any other action is 404. On success the current rotation
    /// status is returned.</summary>
    private static async Task<IResult> CaRotationAction(
        string action, CaRotationService rotation, IConfiguration config, CancellationToken ct)
    {
        // Both exception types are turned into 409 so a refused transition never surfaces as a
        // 500; any other exception escapes to the host.
        try
        {
            // Matching is case-insensitive: "Promote" and "PROMOTE" both reach the promote branch.
            switch (action.ToLowerInvariant())
            {
                case "start":
                    // The string passed to each call identifies who triggered the transition;
                    // every branch here passes the same actor label.
                    await rotation.StartAsync("admin API token", ct);
                    break;
                case "promote":
                    // force: false keeps the readiness gate in effect, so promote is refused while
                    // agents still fail the successor-trust check.
                    await rotation.PromoteAsync("admin API token", force: false, ct);
                    break;
                case "rollback":
                    // Rollback is the only action here called without a force argument.
                    await rotation.RollbackAsync("admin API token", ct);
                    break;
                case "cancel":
                    // Cancel and retire also pass force: false, so their gates can refuse them and
                    // produce a 409.
                    await rotation.CancelAsync("admin API token", force: false, ct);
                    break;
                case "retire":
                    await rotation.RetireAsync("admin API token", force: false, ct);
                    break;
                default:
                    // Returning here skips the status read below, so an unknown action yields a
                    // bare 404 with no rotation state.
                    return Results.NotFound();
            }
        }
        catch (CaRotationService.GateRefusedException ex)
        {
            // The exception message is sent as the 409 body so the console can display why the
            // gate refused.
            return Results.Conflict(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            // Invalid transitions (for example promote with no rotation started) reach this branch
            // when the service reports them as InvalidOperationException, and also answer 409.
            return Results.Conflict(ex.Message);
        }
        // Success returns the same payload as GET /ca-rotation, so the caller sees the new phase
        // without a second request.
        return await CaRotationStatus(rotation, config, ct);
    }

    /// <summary>Remote on/off for agent debug-logging + log collection.
    /// Disabling also wipes the agent's buffered log rows — collection is opt-in and transient.</summary>
    private static async Task<IResult> SetDiagnostics(
        Guid id, SetDiagnosticsRequest req, AutologonDbContext db, AgentConfigService configService,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Every admin handler creates a logger under the same category name, so all admin actions
        // can be filtered together.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        // FindAsync checks tracked entities first, then the database; a missing agent stops the
        // request before any config row is created.
        var agent = await db.Agents.FindAsync([id], ct);
        if (agent is null) return Results.NotFound();

        // An agent may not have a config row yet; one is created and added so the flag has
        // somewhere to live.
        var config = await db.AgentConfigs.FirstOrDefaultAsync(c => c.AgentId == id, ct);
        if (config is null)
        {
            config = new AgentConfig { Id = Guid.NewGuid(), AgentId = id };
            db.AgentConfigs.Add(config);
        }
        // The flag is set on the tracked entity and persisted by the single SaveChangesAsync below
        // together with the version bump and any log deletion.
        config.Diagnostics = req.Enable;
        // Bumping the version is what makes the agent notice the change on its next config pull;
        // without it the new flag would sit unseen.
        await configService.BumpVersionAsync(agent, ct);
        if (!req.Enable)
            db.AgentLogs.RemoveRange(db.AgentLogs.Where(l => l.AgentId == id)); // off → transient
        // One save commits the config change, version bump and log wipe together, so a failure
        // leaves none of them applied.
        await db.SaveChangesAsync(ct);
        // Logged at Warning level in both directions, so turning diagnostics on or off stands out
        // in the server log.
        log.LogWarning("Admin API: diagnostics {State} for agent {Id}",
            req.Enable ? "ENABLED" : "DISABLED", id);
        return Results.Ok(new { id, diagnostics = req.Enable });
    }

    /// <summary>Most-recent-first agent log stream (buffered while diagnostics is on).</summary>
    private static async Task<IResult> GetAgentLogs(
        Guid id, int? take, AutologonDbContext db, CancellationToken ct)
    {
        // All buffered rows for the agent are loaded first; ordering and the take limit are
        // applied in memory afterwards.
        var rows = await db.AgentLogs.AsNoTracking().Where(l => l.AgentId == id).ToListAsync(ct);
        // Ordering is by row Id, not by either timestamp, so newest-first reflects insertion order
        // even when the device clock is wrong.
        var lines = rows.OrderByDescending(r => r.Id)
            .Take(take is > 0 ? take.Value : 200)
            .Select(r => new
            {
                timestampUtc = r.TimestampUtc,       // device clock — may be confused
                receivedAtUtc = r.ReceivedAtUtc,     // console clock — authoritative
                source = r.Source,
                text = r.Text
            }).ToList();
        // count is the total number of buffered rows for the agent, not the number returned: with
        // 500 rows and take=50, count is 500 and lines holds 50.
        return Results.Ok(new { id, count = rows.Count, lines });
    }

    // ----- license -----

    private static async Task<IResult> GetLicense(LicenseService licenseService, CancellationToken ct)
    {
        // A straight projection of the license status; enum values are sent as names and SiteId as
        // a string.
        var s = await licenseService.GetStatusAsync(ct);
        return Results.Ok(new
        {
            tier = s.Tier.ToString(),
            licenseId = s.LicenseId,
            customer = s.Customer,
            seatLimit = s.SeatLimit,
            enforcementLimit = s.EnforcementLimit,
            activeAgentCount = s.ActiveAgentCount,
            isOverage = s.IsOverage,
            subscriptionExpiryUtc = s.SubscriptionExpiryUtc,
            graceEndsUtc = s.GraceEndsUtc,
            licenseFileError = s.LicenseFileError,
            overageAgentIds = s.OverageAgentIds.ToArray(),
            siteId = s.SiteId.ToString(),
            activationRequired = s.ActivationRequired,
            callHomeStatus = s.CallHomeStatus,                             // warned phase
            lastCallHomeUtc = s.LastCallHomeUtc,
            callHomePending = s.CallHomePending,                           // buffered install awaiting activation
            lastCallHomeAttemptUtc = s.LastCallHomeAttemptUtc,             // connectivity diagnostics
            lastCallHomeError = s.LastCallHomeError,
            clockTamperSuspected = s.ClockTamperSuspected,                 // OS clock moved BACKWARDS → Solo
            reason = s.Reason
        });
    }

    /// <summary>
    /// Installs a license, attempts an immediate call-home, then re-reads status so the response
    /// reflects anything the call-home changed.
    /// </summary>
    private static async Task<IResult> InstallLicense(
        InstallLicenseRequest req, LicenseService licenseService, CallHomeService callHomeService,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Only ArgumentException from the install is mapped to 400; other failures from
        // InstallLicenseAsync propagate.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        try
        {
            // "admin-api" is the source label passed to the license service for this install path.
            var status = await licenseService.InstallLicenseAsync(req.Token, "admin-api", ct);
            log.LogInformation("License installed via admin API (tier now {Tier})", status.Tier);
            // Best-effort immediate call-home: picks up any portal-revoke/replace and sizes the
            // buffered-install pending window. The worker retries on its own schedule if it fails.
            try { await callHomeService.SyncAsync(ct); }
            catch (Exception ex) { log.LogWarning(ex, "Post-install call-home failed — worker will retry"); }
            // Status is read again rather than reusing the install result, because a successful
            // call-home can change tier, expiry or the pending flag.
            status = await licenseService.GetStatusAsync(ct);
            return Results.Ok(new
            {
                tier = status.Tier.ToString(),
                customer = status.Customer,
                seatLimit = status.SeatLimit,
                subscriptionExpiryUtc = status.SubscriptionExpiryUtc,
                activationRequired = status.ActivationRequired,
                reason = status.Reason,
                siteId = status.SiteId.ToString(),
                callHomeStatus = status.CallHomeStatus,
                callHomePending = status.CallHomePending  // buffered install awaiting first call-home
            });
        }
        catch (ArgumentException ex)
        {
            // The validation message from the license service is returned as the 400 body.
            return Results.BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Runs a manual check-in and reports before/after differences; a failed call-home still
    /// returns 200 with the error text.
    /// </summary>
    private static async Task<IResult> CheckLicense(
        LicenseService licenseService, CallHomeService callHomeService,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        // The before snapshot must be taken ahead of SyncAsync, otherwise changed would compare
        // the new state with itself.
        var before = await licenseService.GetStatusAsync(ct);
        // Stays false when SyncAsync throws, so refreshed false with a non-null error marks a
        // failed check-in.
        var refreshed = false;
        string? error = null;
        try
        {
            refreshed = await callHomeService.SyncAsync(ct);
        }
        catch (Exception ex)
        {
            // Only the message reaches the client; the full exception goes to the log.
            error = ex.Message;
            log.LogWarning(ex, "Admin API: license check-in failed");
        }
        // Read after the sync attempt even when it failed, so the response always shows the
        // current stored status.
        var after = await licenseService.GetStatusAsync(ct);
        // Only seat limit, expiry and tier count as a change; for example a seat limit moving from
        // 25 to 50 gives changed true, while a change in enforcement limit alone gives false.
        var changed = after.SeatLimit != before.SeatLimit
                      || after.SubscriptionExpiryUtc != before.SubscriptionExpiryUtc
                      || after.Tier != before.Tier;
        return Results.Ok(new
        {
            refreshed,
            error,
            changed,
            tier = after.Tier.ToString(),
            seatLimit = after.SeatLimit,
            enforcementLimit = after.EnforcementLimit,
            subscriptionExpiryUtc = after.SubscriptionExpiryUtc,
            activationRequired = after.ActivationRequired,
            callHomeStatus = after.CallHomeStatus,
            lastCallHomeUtc = after.LastCallHomeUtc,
            callHomePending = after.CallHomePending,
            siteId = after.SiteId.ToString()
        });
    }

    // ----- console certificate (remote push) -----

    /// <summary>PUT /api/admin/console-certificate — install a PFX pushed over the admin API, with NO
    /// operator on the console host (the air-gap case). Admin-token-only and HTTPS-only (it carries a
    /// private key), and only while the console cert mode allows remote push. The body is either a PFX
    /// (<c>PfxBase64</c> + optional <c>Password</c>) or a standard cert/key pair (<c>CertPem</c> +
    /// <c>KeyPem</c> + optional <c>ChainPem</c>, which is packed into a PFX in-process so the one place
    /// that validates/swaps stays the provider).</summary>
    private static IResult InstallConsoleCertificate(
        HttpContext httpContext, InstallConsoleCertificateRequest req,
        ConsoleCertificateProvider provider, ConsoleCertificateHolder holder,
        ConsoleCertModeService certMode, ILoggerFactory loggerFactory)
    {
        // The two guards run in this order, so a plain-HTTP request gets 400 even when remote push
        // is also disabled.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        // IsHttps reflects the request scheme seen by the server, so a request arriving over plain
        // HTTP is refused before the body is used.
        if (!httpContext.Request.IsHttps)
            return Results.BadRequest("This endpoint requires HTTPS (it carries a private key). Use the 443 console listener.");
        // The current mode is echoed in the 409 message so the operator knows which setting blocks
        // the push.
        if (!certMode.AllowsRemotePush)
            return Results.Conflict(
                $"Remote certificate push is disabled — console cert mode is '{certMode.Mode}'. "
                + "Set the mode to Manual on Settings → Certificate (or Console:CertSource=Manual on the host).");

        byte[] pfx;
        // The request password is kept only for the PFX path; the PEM path clears it below.
        string? password = req.Password;
        try
        {
            // A supplied pfxBase64 takes precedence: if both a PFX and PEM fields are sent, the
            // PEM fields are ignored.
            if (!string.IsNullOrWhiteSpace(req.PfxBase64))
            {
                // FromBase64String throws FormatException on bad input, which the first catch
                // turns into a specific 400.
                pfx = Convert.FromBase64String(req.PfxBase64);
            }
            else if (!string.IsNullOrWhiteSpace(req.CertPem) && !string.IsNullOrWhiteSpace(req.KeyPem))
            {
                // The PEM pieces are packed into a PFX here so that InstallPushedCertificate
                // receives a PFX on both paths.
                pfx = ConsoleCertificateProvider.PfxFromPem(req.CertPem, req.KeyPem, req.ChainPem);
                // The packed PFX is built in-process, so the user-supplied password does not apply
                // to it and is cleared.
                password = null;
            }
            else
            {
                // Neither input form was complete; for example certPem without keyPem lands here.
                return Results.BadRequest("Provide either pfxBase64 (+ optional password) or certPem + keyPem.");
            }
        }
        catch (FormatException)
        {
            return Results.BadRequest("pfxBase64 is not valid base64.");
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            // Parse or packing failures from the PEM path are reported as 400 with the library
            // message rather than escaping as 500.
            return Results.BadRequest("Certificate rejected: " + ex.Message);
        }

        try
        {
            // The provider loads the PFX and returns the certificate bundle; on failure it throws
            // one of the exception types caught below and nothing is swapped.
            var loaded = provider.InstallPushedCertificate(pfx, password);
            // Swap runs only after a successful load, so a rejected push leaves the currently
            // served certificate in place.
            holder.Swap(loaded); // cached, not record-restarted
            var cert = loaded.Leaf;
            log.LogInformation(
                "Console TLS certificate installed via admin API from {Remote}: subject={Subject}, thumbprint={Thumb}, expires {Exp:u}, intermediates={Chain}",
                httpContext.Connection.RemoteIpAddress, cert.Subject, cert.Thumbprint, cert.NotAfter.ToUniversalTime(), loaded.IntermediateCount);
            // The response echoes the leaf's identity and validity window so the pusher can
            // confirm which certificate is now served.
            return Results.Ok(new
            {
                subject = cert.Subject,
                thumbprint = cert.Thumbprint,
                notBefore = cert.NotBefore,
                notAfter = cert.NotAfter,
                intermediateCount = loaded.IntermediateCount
            });
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            // Rejections are logged at Warning with the message only; the certificate bytes and
            // password are never logged.
            log.LogWarning("Rejected pushed console certificate: {Message}", ex.Message);
            return Results.BadRequest("Certificate rejected: " + ex.Message);
        }
    }

    /// <summary>
    /// Lists all agents with a flat projection; the group appears by name only.
    /// </summary>
    private static async Task<IResult> ListAgents(AutologonDbContext db, CancellationToken ct)
    {
        // Because of the Select projection, only the listed columns are read from the database.
        var agents = await db.Agents.Include(a => a.Group)
            .Select(a => new
            {
                id = a.Id,
                hostname = a.Hostname,
                thumbprint = a.CertThumbprint,
                certExpiry = a.CertExpiry,
                isAllowListed = a.IsAllowListed,
                enrollmentState = a.EnrollmentState,
                group = a.Group.Name,
                enrolledAt = a.EnrolledAt,
                lastSeenAt = a.LastSeenAt,
                lastKnownConfigVersion = a.LastKnownConfigVersion,   // 0 / null = never pulled config
                cloneSuspectedAt = a.CloneSuspectedAt,
                autoLogonFailedAt = a.AutoLogonFailedAt,             // agent-reported OS AutoLogon rejection (e.g. 0xC000006D preAuth)
                autoLogonFailureReason = a.AutoLogonFailureReason
            })
            .ToListAsync(ct);
        return Results.Ok(agents);
    }

    /// <summary>Agent detail read — carries the operational fields a page REFRESH must resync from the
    /// DB, including the agent's config version and hash.</summary>
    private static async Task<IResult> GetAgent(Guid id, AutologonDbContext db, CancellationToken ct)
    {
        // Group and Config are loaded eagerly because the response reads a.Group.Name and the
        // Config version and hash.
        var a = await db.Agents.Include(x => x.Group).Include(x => x.Config)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (a is null) return Results.NotFound();
        // Config is optional: an agent with no config row returns null for mmdSignVersion and
        // mmdConfigHash, whereas lastKnownConfigVersion and lastKnownConfigHash are read from the
        // agent record itself.
        return Results.Ok(new
        {
            id = a.Id,
            hostname = a.Hostname,
            thumbprint = a.CertThumbprint,
            certExpiry = a.CertExpiry,
            isAllowListed = a.IsAllowListed,
            enrollmentState = a.EnrollmentState,
            group = a.Group.Name,
            enrolledAt = a.EnrolledAt,
            lastSeenAt = a.LastSeenAt,
            lastKnownConfigVersion = a.LastKnownConfigVersion,
            lastKnownConfigHash = a.LastKnownConfigHash,
            machineFingerprint = a.MachineFingerprint,
            cloneSuspectedAt = a.CloneSuspectedAt,
            cloneConflictFingerprint = a.CloneConflictFingerprint,
            autoLogonFailedAt = a.AutoLogonFailedAt,
            autoLogonFailureReason = a.AutoLogonFailureReason,
            mmdSignVersion = a.Config?.ConfigVersion,
            mmdConfigHash = a.Config?.ConfigHash,
        });
    }

    /// <summary>Command types an admin may queue for an agent (case-insensitive).</summary>
    private static readonly HashSet<string> KnownCommandTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "rotate", "reset-password", "force-logoff", "force-logon", "refetch-config", "re-enroll", "update-agent"
    };

    /// <summary>Queue a command for an allow-listed agent. Admin-token protected. <c>Type</c> must be
    /// one of <see cref="KnownCommandTypes"/>.</summary>
    private static async Task<IResult> QueueCommand(
        Guid id, QueueCommandRequest req, AutologonDbContext db, ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Checks run in order: agent exists (404), agent allow-listed (400), then a known command
        // type (400).
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        var agent = await db.Agents.FindAsync([id], ct);
        if (agent is null) return Results.NotFound();
        // A revoked agent has IsAllowListed false, so it can no longer receive commands.
        if (!agent.IsAllowListed) return Results.BadRequest("Agent is not allow-listed");
        // Trimming means " rotate " is accepted and stored as "rotate"; a null Type stays null and
        // fails the next check.
        var type = req.Type?.Trim();
        if (string.IsNullOrEmpty(type) || !KnownCommandTypes.Contains(type))
            return Results.BadRequest("Unknown or missing command type. Allowed: " + string.Join(", ", KnownCommandTypes));

        // ParamsJson is stored exactly as sent, without validation here; the command starts in the
        // Queued state with the API as its issuer.
        var cmd = new Command
        {
            Id = Guid.NewGuid(), AgentId = id, Type = type, ParamsJson = req.ParamsJson,
            State = CommandState.Queued, CreatedAt = DateTimeOffset.UtcNow, IssuedBy = "admin-api"
        };
        db.Commands.Add(cmd);
        await db.SaveChangesAsync(ct);
        log.LogInformation("Queued command {CommandId} (type={Type}) for agent {AgentId}", cmd.Id, cmd.Type, id);
        // Returns the new command's Id so the caller can follow its state later.
        return Results.Ok(new { cmd.Id, cmd.Type, cmd.State, cmd.CreatedAt });
    }

    /// <summary>Set/clear the agent's rename+reboot schedule. The payload is
    /// validated + canonicalised; empty clears. Bumps the config version so the agent picks it up on
    /// its next poll.</summary>
    private static async Task<IResult> SetSchedule(
        Guid id, SetScheduleRequest req, AutologonDbContext db, AgentConfigService configService,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Order matters: the agent must exist before the schedule is validated, so an unknown
        // agent gets 404 even with an invalid payload.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        var agent = await db.Agents.FindAsync([id], ct);
        if (agent is null) return Results.NotFound();
        // Canonicalize returns a validity flag, the normalised JSON to store, and an error message
        // for the 400 case.
        var (valid, json, error) = ScheduleValidation.Canonicalize(req.ScheduleJson);
        if (!valid) return Results.BadRequest(error);
        var config = await db.AgentConfigs.FirstOrDefaultAsync(c => c.AgentId == id, ct);
        // The config row is created on first use, as in the other per-agent setters.
        if (config is null) { config = new AgentConfig { Id = Guid.NewGuid(), AgentId = id }; db.AgentConfigs.Add(config); }
        // The canonical form is stored, not the raw request text.
        config.ScheduleJson = json;
        await configService.BumpVersionAsync(agent, ct);
        await db.SaveChangesAsync(ct);
        // Describe turns the stored JSON into a readable summary, used both in the log and in the
        // response.
        log.LogInformation("Schedule set for agent {AgentId} ({Desc})", id, ScheduleValidation.Describe(json));
        return Results.Ok(new { id, schedule = ScheduleValidation.Describe(json) });
    }

    /// <summary>Set/clear the group-level schedule (2b.5). Bumps every member agent's config
    /// version.</summary>
    private static async Task<IResult> SetGroupSchedule(
        Guid id, SetScheduleRequest req, AutologonDbContext db, AgentConfigService configService,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Same validation flow as SetSchedule, applied to the group record instead of an agent
        // config.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        var group = await db.Groups.FindAsync([id], ct);
        if (group is null) return Results.NotFound();
        var (valid, json, error) = ScheduleValidation.Canonicalize(req.ScheduleJson);
        if (!valid) return Results.BadRequest(error);
        // Stored on the group only; members see the change through the version bumps that follow.
        group.ScheduleJson = json;
        // Members are found by GroupId; a group with no agents still saves the schedule and
        // reports membersBumped 0.
        var members = await db.Agents.Where(a => a.GroupId == id).ToListAsync(ct);
        // Bumps run one by one inside the same context, and the single save below commits the
        // schedule and all bumps together.
        foreach (var m in members) await configService.BumpVersionAsync(m, ct);
        await db.SaveChangesAsync(ct);
        log.LogInformation("Group {GroupId} schedule set ({Desc}); bumped {N} member agent(s)",
            id, ScheduleValidation.Describe(json), members.Count);
        return Results.Ok(new { id, schedule = ScheduleValidation.Describe(json), membersBumped = members.Count });
    }

    /// <summary>
    /// Assigns or replaces an agent's auto-logon credential; the password is stored encrypted, and
    /// autologon is switched on.
    /// </summary>
    private static async Task<IResult> SetCredential(
        HttpContext httpContext, Guid id, SetCredentialRequest req, AutologonDbContext db,
        AgentConfigService configService, ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Checks run as: HTTPS, type, username, password, agent existence, then the domain rules
        // for AD credentials.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        // This endpoint carries a PLAINTEXT service-account password over
        // the wire — refuse non-HTTPS so it can't be sent as cleartext. A reverse proxy terminating TLS
        // must set X-Forwarded-Proto: https.
        if (!httpContext.Request.IsHttps)
            return Results.BadRequest("This endpoint requires HTTPS (it carries a cleartext password). Use the 443 console listener.");
        // Parsing ignores case, so "activedirectory" maps to CredentialType.ActiveDirectory.
        if (!Enum.TryParse<CredentialType>(req.Type, ignoreCase: true, out var credType))
            return Results.BadRequest("Type must be 'LocalAccount' or 'ActiveDirectory'.");
        // A username of spaces is rejected, while the password check only rejects null or empty,
        // so a password of spaces is accepted.
        if (string.IsNullOrWhiteSpace(req.Username))
            return Results.BadRequest("Username is required.");
        if (string.IsNullOrEmpty(req.Password))
            return Results.BadRequest("Password is required.");

        // I3 ADMIN-TIME ENFORCEMENT: an AD service-account credential is assignable only where
        // CredentialAssignmentPolicy allows it for the agent's identity class and machine domain.
        // Local-account credentials are unrestricted.
        var agent = await db.Agents.FindAsync([id], ct);
        if (agent is null)
            return Results.NotFound();

        // Only AD credentials get the domain lookup and policy check; local-account credentials go
        // straight to storage.
        if (credType == CredentialType.ActiveDirectory)
        {
            if (string.IsNullOrWhiteSpace(req.Domain))
                return Results.BadRequest("Domain is required for an ActiveDirectory credential.");

            // The credential must target a domain the server knows (Settings → AD domains).
            var adDomain = await db.AdDomainConfigs.FirstOrDefaultAsync(
                d => d.Domain == req.Domain || d.NetbiosName == req.Domain, ct);
            if (adDomain is null)
                return Results.BadRequest($"Domain '{req.Domain}' is not configured under Settings → AD domains.");

            // The policy is checked against the configured DNS domain name, even when the caller
            // supplied the NetBIOS name.
            var (allowed, error) = CredentialAssignmentPolicy.Validate(agent.IdentityClass, agent.MachineDomain, credType, adDomain.Domain);
            if (!allowed)
            {
                // Refusals are logged with the policy's reason before the same text is returned to
                // the caller.
                log.LogWarning("Credential assignment to agent {AgentId} refused (I3): {Error}", id, error);
                return Results.BadRequest(error);
            }
        }

        // Credential is included so that an existing credential is updated in place rather than a
        // second one being added.
        var config = await db.AgentConfigs.Include(c => c.Credential).FirstOrDefaultAsync(c => c.AgentId == id, ct);
        if (config is null)
        {
            config = new AgentConfig { Id = Guid.NewGuid(), AgentId = id };
            db.AgentConfigs.Add(config);
        }
        if (config.Credential is null)
        {
            // CreatedAt is set only when the credential is first created; later updates change
            // only UpdatedAt.
            config.Credential = new Credential { Id = Guid.NewGuid(), CreatedAt = DateTimeOffset.UtcNow };
            db.Credentials.Add(config.Credential);
        }
        config.Credential.Type = credType;
        config.Credential.Username = req.Username;
        // Domain is stored as the caller sent it (DNS or NetBIOS form); for a local account it may
        // be null.
        config.Credential.Domain = req.Domain;
        // Only the encrypted form is stored; the plaintext from the request is not written to the
        // entity.
        config.Credential.EncryptedPassword = AgentConfigService.EncryptPassword(req.Password);
        config.Credential.UpdatedAt = DateTimeOffset.UtcNow;
        // Assigning a credential also turns autologon on for this agent's config.
        config.AutoLogon = true;
        await configService.BumpVersionAsync(agent, ct);
        await db.SaveChangesAsync(ct);
        log.LogInformation("Credential set for agent {AgentId} ({Username})", id, req.Username);
        // type echoes the caller's string, so a request with "activedirectory" gets that casing
        // back, not the enum name.
        return Results.Ok(new { agentId = id, username = req.Username, type = req.Type });
    }

    private static async Task<IResult> RevokeAgent(Guid id, AutologonDbContext db,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Revocation keeps the agent row and its history; only the allow-list flag and enrollment
        // state change.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        var agent = await db.Agents.FindAsync([id], ct);
        if (agent is null) return Results.NotFound();
        // Fail-closed: the agent is no longer allow-listed.
        agent.IsAllowListed = false;
        // Both fields are set together in one save, so an agent is never left revoked but still
        // allow-listed.
        agent.EnrollmentState = AgentEnrollmentState.Revoked;
        await db.SaveChangesAsync(ct);
        log.LogWarning("Agent {AgentId} ({Hostname}) revoked from allow-list", id, agent.Hostname);
        return Results.Ok();
    }

    // ----- enrollment tokens -----

    private static async Task<IResult> ListTokens(AutologonDbContext db, CancellationToken ct)
    {
        // Token hashes are left out of the projection; the list shows metadata, remaining uses and
        // revocation state only.
        var tokens = await db.EnrollmentTokens.Include(t => t.TargetGroup)
            .Select(t => new
            {
                t.Id,
                t.Description,
                t.Expiry,
                t.EnrollmentCountCap,
                t.RemainingCount,
                t.IsRevoked,
                Group = t.TargetGroup.Name
            })
            .ToListAsync(ct);
        return Results.Ok(tokens);
    }

    /// <summary>Create an enrollment token for a group. The plaintext token is returned once; only its
    /// SHA-256 hash is stored. Expiry defaults to two days from now.</summary>
    private static async Task<IResult> CreateToken(
        CreateTokenRequest req, AutologonDbContext db, ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Checks run as: group exists, count cap at least 1, and an explicit expiry is in the
        // future; a missing expiry skips that last check.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        var group = await db.Groups.FindAsync([req.GroupId], ct);
        if (group is null) return Results.BadRequest("Group not found");
        if (req.CountCap < 1) return Results.BadRequest("CountCap must be >= 1.");
        if (req.Expiry is { } expiry && expiry <= DateTimeOffset.UtcNow)
            return Results.BadRequest("Expiry must be in the future.");

        var bytes = new byte[32];
        // RandomNumberGenerator supplies 32 cryptographically random bytes for the token.
        RandomNumberGenerator.Fill(bytes);
        // 32 bytes encode to 44 base64 characters ending in one '='; swapping '+' and '/' and
        // trimming '=' yields a 43-character URL-safe token.
        var plainToken = Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
        // The hash is taken over the UTF-8 bytes of the URL-safe string, not the raw random bytes,
        // and is stored as 64 lowercase hex characters.
        var tokenHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(plainToken))).ToLowerInvariant();

        var token = new EnrollmentToken
        {
            Id = Guid.NewGuid(),
            TokenHash = tokenHash,
            Description = req.Description,
            CreatedAt = DateTimeOffset.UtcNow,
            Expiry = req.Expiry ?? DateTimeOffset.UtcNow.AddDays(2),
            EnrollmentCountCap = req.CountCap,
            RemainingCount = req.CountCap,
            RequireAdminApproval = req.RequireAdminApproval,
            TargetGroupId = req.GroupId
        };
        db.EnrollmentTokens.Add(token);
        await db.SaveChangesAsync(ct);
        log.LogInformation("Created enrollment token {TokenId} for group {Group}", token.Id, group.Name);
        // This is the only response that contains the plaintext token; it cannot be recovered from
        // the stored hash later.
        return Results.Ok(new
        {
            id = token.Id,
            token = plainToken,
            description = token.Description,
            expiry = token.Expiry,
            countCap = token.EnrollmentCountCap,
            group = group.Name
        });
    }

    private static async Task<IResult> RevokeToken(Guid id, AutologonDbContext db,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Revoking is a flag change, so revoking an already-revoked token succeeds again with 200.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        var token = await db.EnrollmentTokens.FindAsync([id], ct);
        if (token is null) return Results.NotFound();
        token.IsRevoked = true;
        await db.SaveChangesAsync(ct);
        log.LogWarning("Enrollment token {TokenId} revoked", id);
        return Results.Ok();
    }

    // ----- groups -----

    private static async Task<IResult> ListGroups(AutologonDbContext db, CancellationToken ct)
    {
        // Lists all groups with their polling and logon flags; the schedule JSON is not part of
        // the projection.
        var groups = await db.Groups
            .Select(g => new
            {
                g.Id,
                g.Name,
                g.IsDefault,
                g.PollIntervalSeconds,
                g.AutoLogon,
                g.AutoUnlock
            })
            .ToListAsync(ct);
        return Results.Ok(groups);
    }

    private static async Task<IResult> CreateGroup(
        CreateGroupRequest req, AutologonDbContext db, ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Checks run as: name present, poll interval at least 5 seconds, then name uniqueness.
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Admin");
        if (string.IsNullOrWhiteSpace(req.Name))
            return Results.BadRequest("Group name is required.");
        // A value of 4 is rejected and 5 is accepted.
        if (req.PollIntervalSeconds < 5)
            return Results.BadRequest("PollIntervalSeconds must be >= 5 (matches the console floor).");
        // Uniqueness compares the name as sent, so the result depends on how the database compares
        // strings; a duplicate gets 409.
        if (await db.Groups.AnyAsync(g => g.Name == req.Name, ct))
            return Results.Conflict("Group name already exists");

        // New groups are never marked default here; IsDefault keeps its default value.
        var group = new Group
        {
            Id = Guid.NewGuid(),
            Name = req.Name,
            PollIntervalSeconds = req.PollIntervalSeconds,
            AutoLogon = req.AutoLogon,
            AutoUnlock = req.AutoUnlock,
            CreatedAt = DateTimeOffset.UtcNow
        };
        db.Groups.Add(group);
        await db.SaveChangesAsync(ct);
        log.LogInformation("Created group {GroupId} '{Name}'", group.Id, group.Name);
        return Results.Ok(new { id = group.Id, name = group.Name });
    }
}
