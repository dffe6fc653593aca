using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Auth;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Server.Services;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Endpoints;

/// <summary>
/// Agent enrollment endpoints. Domain machines are identified by their authenticated account SID
/// and directory hostname, workgroup machines by a hostname that must be unique among non-revoked
/// agents; both consume one use of an install token.
/// </summary>
public static class EnrollmentEndpoint
{
    public static void Map(IEndpointRouteBuilder routes)
    {
        routes.MapPost("/api/agent/enroll", Handle).WithName("AgentEnroll");
        routes.MapGet("/api/agent/enroll/ca", GetCaCertificate).WithName("AgentEnrollCaCertificate");
        // Only a 64-character thumbprint is looked up; anything else, or a thumbprint with no
        // successor, gets 404.
        routes.MapGet("/api/agent/enroll/ca-successor", (string? from, InternalCertificateAuthority ca) =>
            from is { Length: 64 } && ca.GetSuccessorFor(from) is { } succ
                ? Results.Ok(succ)
                : Results.NotFound()).WithName("AgentEnrollCaSuccessor");
    }

    private static IResult GetCaCertificate(InternalCertificateAuthority ca) =>
        Results.Text(ca.GetCaCertPem(), "application/x-pem-file");

    /// <summary>
    /// Body fields are checked before authentication, so a request missing the token or CSR gets
    /// 400 whatever its credentials.
    /// </summary>
    private static async Task<IResult> Handle(
        EnrollmentRequest request,
        HttpContext http,
        AutologonDbContext db,
        InternalCertificateAuthority ca,
        AgentConfigService configService,
        IMachineAuthenticator machineAuth,
        IAdMachineLookup adLookup,
        SecuritySettingsService security,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var log = loggerFactory.CreateLogger("Syvanex.Autologon.Enrollment");

        if (string.IsNullOrWhiteSpace(request.InstallToken)) return Results.BadRequest("InstallToken is required");
        if (string.IsNullOrWhiteSpace(request.CsrPem)) return Results.BadRequest("CsrPem is required");

        // The machine identity comes from the authenticated account, never
        // from the request body.
        var machine = await machineAuth.AuthenticateAsync(http, ct);

        // Only a request with no machine authentication at all may take the workgroup path; one
        // that attempted authentication and failed never falls back to it.
        switch (machine.Status)
        {
            case MachineAuthStatus.Authenticated:
                return await EnrollDomainAsync(request, machine, db, ca, configService,
                    adLookup, log, ct);

            case MachineAuthStatus.NoAttempt:
                return await EnrollWorkgroupAsync(request, http, db, ca, configService,
                    security, log, ct);

            default:
                // Authentication was attempted but not accepted; refuse.
                return RefuseUnauthenticated(machine, http, log);
        }
    }

    /// <summary>Domain agent: machine account under AD trust; identity is the SID + verified hostname.</summary>
    private static async Task<IResult> EnrollDomainAsync(
        EnrollmentRequest request, MachineAuthResult machine, AutologonDbContext db,
        InternalCertificateAuthority ca, AgentConfigService configService,
        IAdMachineLookup adLookup, ILogger log, CancellationToken ct)
    {
        // Authenticated status is taken to carry a SID; the body's claimed SID is only compared
        // for logging and never used.
        var sid = machine.Sid!;

        if (!string.IsNullOrWhiteSpace(request.ClaimedMachineSid) &&
            !string.Equals(request.ClaimedMachineSid, sid, StringComparison.OrdinalIgnoreCase))
        {
            log.LogWarning("Enrolling machine claimed SID {Claimed} but authenticated as {Authenticated}; using the authenticated one",
                request.ClaimedMachineSid, sid);
        }

        // The account name, or the SID when it is null, only labels the log entry.
        var (token, tokenError) = await ValidateTokenAsync(request, db, machine.AccountName ?? sid, log, ct);
        if (token is null) return tokenError!;

        var lookup = await adLookup.FindBySidAsync(sid, ct);
        if (lookup.Status is AdMachineLookupStatus.NotFound or AdMachineLookupStatus.Disabled)
        {
            // A definite answer from AD — the directory says this is not an
            // enabled machine account — so refuse authoritatively.
            log.LogWarning("Enrollment refused for SID {Sid}: directory says {Status}", sid, lookup.Status);
            return Results.Unauthorized();
        }
        // Any status other than Found, NotFound or Disabled lands here and is answered with 503 so
        // the agent can retry.
        if (lookup.Status is not AdMachineLookupStatus.Found)
        {
            // The directory could not be consulted. Fail CLOSED: refusing a
            // genuine machine for now, and letting it retry, is better than
            // enrolling on a hostname the machine merely claims.
            log.LogError("Enrollment refused for SID {Sid}: AD resolve unavailable ({Status}) — {Detail}",
                sid, lookup.Status, lookup.Detail);
            return Results.Problem(
                "The Active Directory connector required to verify this machine is unavailable. " +
                "Enrollment is refused rather than proceeding on an unverified identity.",
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        var adMachine = lookup.Machine!;
        // The verified directory hostname is authoritative and is stored as
        // returned.
        if (!string.Equals(adMachine.DnsHostName, request.AgentHostname, StringComparison.OrdinalIgnoreCase))
            log.LogInformation("Enrolling machine reported hostname '{Claimed}'; Active Directory says '{Actual}' — using AD",
                request.AgentHostname, adMachine.DnsHostName);

        // The directory's hostname and domain are stored, not the names the agent reported.
        return await IssueAgentAsync(request, token, ca, configService, db, log, ct,
            AgentIdentityClass.Domain, adMachine.DnsHostName, sid, adMachine.DomainName);
    }

    /// <summary>
    /// Workgroup agent: no directory context. Gated on the domain-only-enrollment
    /// setting. Identity is the agent's claimed hostname, which must be unique
    /// among active workgroup agents.
    /// </summary>
    private static async Task<IResult> EnrollWorkgroupAsync(
        EnrollmentRequest request, HttpContext http, AutologonDbContext db,
        InternalCertificateAuthority ca, AgentConfigService configService,
        SecuritySettingsService security, ILogger log, CancellationToken ct)
    {
        var settings = await security.GetAsync(ct);
        if (!settings.AllowWorkgroupEnrollment)
        {
            log.LogWarning("Enrollment refused: no Kerberos identity and workgroup enrollment is disabled (domain-only). Hostname claimed: '{Hostname}'",
                request.AgentHostname);
            // The Negotiate challenge invites a domain machine that skipped Kerberos to retry with
            // it.
            http.Response.Headers.WWWAuthenticate = "Negotiate";
            return Results.Unauthorized();
        }

        // Trimmed before both the emptiness check and the uniqueness query, so padded names cannot
        // dodge the duplicate check.
        var hostname = request.AgentHostname?.Trim();
        if (string.IsNullOrEmpty(hostname))
            return Results.BadRequest("AgentHostname is required for a workgroup (non-domain) enrollment.");

        // The token is validated before the uniqueness check, so a caller without a valid token
        // learns nothing about which hostnames are taken.
        var (token, tokenError) = await ValidateTokenAsync(request, db, hostname, log, ct);
        if (token is null) return tokenError!;

        // Workgroup hostnames must be unique among active agents. Explicit
        // re-enrollment (revoking the existing agent first) is the supported
        // path, so a duplicate is refused rather than silently steal an identity.
        var taken = await db.Agents.AnyAsync(a =>
            a.EnrollmentState != AgentEnrollmentState.Revoked
            && a.Hostname != null && a.Hostname.ToLower() == hostname.ToLower(), ct);
        // This check and the later insert are separate steps, so two simultaneous enrollments of
        // one hostname can both pass it.
        if (taken)
        {
            log.LogWarning("Workgroup enrollment refused: hostname '{Hostname}' is already in use by an active agent", hostname);
            return Results.Conflict(
                $"An active agent is already enrolled with hostname '{hostname}'. Workgroup hostnames must be unique; " +
                "if this is a re-enrollment, revoke the existing agent first.");
        }

        return await IssueAgentAsync(request, token, ca, configService, db, log, ct,
            AgentIdentityClass.Workgroup, hostname, machineSid: null, machineDomain: null);
    }

    /// <summary>
    /// Common tail for both paths: consume the token, sign the CSR, record the
    /// agent (allow-listed directly or pending approval per policy), supersede a
    /// stale row for the same machine, and return the agent's mTLS cert plus
    /// initial configuration.
    /// </summary>
    private static async Task<IResult> IssueAgentAsync(
        EnrollmentRequest request, EnrollmentToken token, InternalCertificateAuthority ca,
        AgentConfigService configService, AutologonDbContext db, ILogger log, CancellationToken ct,
        AgentIdentityClass cls, string hostname, string? machineSid, string? machineDomain)
    {
        // Atomically consume one use if any remain. Single conditional UPDATE so
        // two concurrent enrollments cannot both slip past the count check; the
        // row count tells us whether we won.
        var consumed = await db.EnrollmentTokens
            .Where(t => t.Id == token.Id && t.RemainingCount > 0)
            .ExecuteUpdateAsync(u => u
                .SetProperty(t => t.RemainingCount, t => t.RemainingCount - 1), ct);

        // The use is spent before the CSR is signed, so a bad CSR or a later conflict still costs
        // one use of the token.
        if (consumed == 0)
            // No uses left (or lost the race) — report as a generic 401.
            return Results.Unauthorized();

        // The agent id is fixed before signing because the CA embeds it in the certificate.
        var agentId = Guid.NewGuid();
        X509Certificate2 clientCert;
        try
        {
            clientCert = ca.SignAgentCsr(request.CsrPem, agentId);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "CSR signing failed for agent {AgentId}", agentId);
            // Signing failures of any kind are reported as an invalid CSR; details stay in the
            // server log.
            return Results.BadRequest("Invalid CSR");
        }

        // The certificate is disposed when the block ends, so everything needed from it is copied
        // into locals first.
        using (clientCert)
        {

            var thumbprint = clientCert.Thumbprint;
            var serial = clientCert.SerialNumber;
            var expiry = new DateTimeOffset(clientCert.NotAfter.ToUniversalTime());
            var certPem = clientCert.ExportCertificatePem();

            var dupCert = await db.Agents.AnyAsync(a => a.CertThumbprint == thumbprint, ct);
            if (dupCert)
                return Results.Conflict("A certificate with this thumbprint is already enrolled");

            // A machine holds one agent. Domain records are keyed by the immutable
            // AD SID. Revoking — not deleting — the stale row preserves audit
            // history and takes it out of the allow-list before the new agent is
            // added.
            if (machineSid is not null)
            {
                // Runs as its own statement, committed before the SaveChanges below; if that save
                // fails, the old row stays revoked with no replacement.
                var superseded = await db.Agents
                    .Where(a => a.MachineSid == machineSid
                             && a.EnrollmentState != AgentEnrollmentState.Revoked)
                    .ExecuteUpdateAsync(u => u
                        .SetProperty(a => a.EnrollmentState, AgentEnrollmentState.Revoked)
                        .SetProperty(a => a.IsAllowListed, false), ct);
                if (superseded > 0)
                    log.LogInformation("Superseded {Count} prior agent row(s) bound to SID {Sid} ({Hostname})",
                        superseded, machineSid, hostname);
            }

            // Approval-required tokens create a row that is not allow-listed until an
            // administrator approves it.
            var enrollmentState = token.RequireAdminApproval
                ? AgentEnrollmentState.PendingApproval
                : AgentEnrollmentState.Enrolled;

            var agent = new Agent
            {
                Id = agentId,
                CertThumbprint = thumbprint,
                CertSerialNumber = serial,
                CertExpiry = expiry,
                CertCaThumbprint = CaEndorsement.Sha256Hex(ca.CaCert),
                GroupId = token.TargetGroupId,
                Group = token.TargetGroup,
                IsAllowListed = enrollmentState == AgentEnrollmentState.Enrolled,
                EnrollmentState = enrollmentState,
                EnrolledAt = DateTimeOffset.UtcNow,
                Hostname = hostname,
                IdentityClass = cls,
                MachineSid = machineSid,
                MachineDomain = machineDomain
            };

            db.Agents.Add(agent);

            var agentConfig = new AgentConfig
            {
                Id = Guid.NewGuid(),
                AgentId = agentId,
                ConfigVersion = 1,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            // Computed before the config row is saved, from the same body shape the agent
            // receives.
            agentConfig.ConfigHash = await ComputeInitialHashAsync(agent, agentConfig, db, ct);

            db.AgentConfigs.Add(agentConfig);

            // The agent and its config row commit together in this single save.
            await db.SaveChangesAsync(ct);

            log.LogInformation(
                "Agent {AgentId} enrolled (class={Class}, sid={Sid}, hostname={Hostname}, group={Group}, state={State})",
                agentId, cls, machineSid ?? "(none)", hostname, token.TargetGroup.Name, enrollmentState);

            var initialConfig = await configService.BuildConfigBodyAsync(agent, ct);
            return Results.Ok(new EnrollmentResponse
            {
                AgentId = agentId,
                ClientCertPem = certPem,
                CaCertPem = ca.GetCaCertPem(),
                InitialConfig = initialConfig,
                PollIntervalSeconds = token.TargetGroup.PollIntervalSeconds
            });
        }
    }

    /// <summary>
    /// Resolves the install token to a live token. Returns (null, result) and logs
    /// the refusal when it is missing, revoked, or expired. <paramref name="who"/>
    /// identifies the caller in the log (SID or hostname).
    /// </summary>
    private static async Task<(EnrollmentToken? Token, IResult? Error)> ValidateTokenAsync(
        EnrollmentRequest request, AutologonDbContext db, string who, ILogger log, CancellationToken ct)
    {
        var tokenHash = HashToken(request.InstallToken);
        var token = await db.EnrollmentTokens
            .Include(t => t.TargetGroup)
            .FirstOrDefaultAsync(t => t.TokenHash == tokenHash, ct);

        // Expiry is compared to the current UTC time; a token expiring exactly now still passes.
        if (token is null || token.IsRevoked || token.Expiry < DateTimeOffset.UtcNow)
        {
            log.LogWarning("Enrollment refused for {Who}: install token invalid, revoked or expired", who);
            return (null, Results.Unauthorized());
        }
        return (token, null);
    }

    private static IResult RefuseUnauthenticated(MachineAuthResult machine, HttpContext http, ILogger log)
    {
        // A non-Kerberos mechanism gets no Negotiate challenge, since retrying the same
        // credentials cannot succeed.
        if (machine.Status == MachineAuthStatus.WrongMechanism)
        {
            log.LogWarning("Enrollment refused: {Mechanism} is not accepted — this endpoint requires Kerberos machine authentication",
                machine.Mechanism);
            return Results.Unauthorized();
        }

        log.LogWarning("Enrollment refused: Kerberos authentication failed ({Detail})", machine.Detail);
        http.Response.Headers.WWWAuthenticate = "Negotiate";
        return Results.Unauthorized();
    }

    private static async Task<string> ComputeInitialHashAsync(
        Agent agent, AgentConfig agentConfig, AutologonDbContext db, CancellationToken ct)
    {
        // Falls back to a lookup when the navigation was not loaded; a missing group leaves a null
        // interval.
        var group = agent.Group ?? await db.Groups.FindAsync([agent.GroupId], ct);

        // The interval falls back from the config row to the group, then to 60 seconds; the hash
        // is over this serialized body, so a change to the fallback changes every initial hash.
        var body = new ConfigBody
        {
            PollIntervalSeconds = agentConfig.PollIntervalSeconds ?? group?.PollIntervalSeconds
                                  ?? 60
        };
        var json = JsonSerializer.Serialize(body);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    /// <summary>
    /// Only the lowercase hex SHA-256 of the token is stored and compared, so the raw token never
    /// reaches the database.
    /// </summary>
    private static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
}
