using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Server.Services;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Endpoints;

/// <summary>
/// Lets an enrolled agent renew its client certificate. The renewal is only
/// granted when the renewal policy says the agent's current certificate needs
/// it (for example because it was issued by a different CA or is nearing
/// expiry). The CSR is signed by the active CA, checked for global uniqueness,
/// stored as the agent's pending certificate and returned; it becomes current
/// when the agent first connects with it.
/// </summary>
public static class CertRenewalEndpoint
{
    public static void Map(IEndpointRouteBuilder routes)
    {
        routes.MapPost("/api/agent/renew-cert", Handle)
            .WithName("AgentRenewCert");
    }

    public static async Task<IResult> Handle(
        HttpContext http,
        RenewCertRequest request,
        AutologonDbContext db,
        InternalCertificateAuthority ca,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        ILogger log = loggerFactory.CreateLogger("Syvanex.Autologon.CertRenewal");
        object? agentObj = http.Items["Agent"];
        if (agentObj is not Agent agent)
        {
            return Results.Unauthorized();
        }

        if (string.IsNullOrWhiteSpace(request.CsrPem))
        {
            return Results.BadRequest("CsrPem is required");
        }

        // The active CA is identified by the SHA-256 hex of its certificate. The same string is
        // compared by the policy, stored as the pending CA and returned, so all three stay in
        // step.
        string active = CaEndorsement.Sha256Hex(ca.CaCert);
        // A stored thumbprint list that is absent or unparsable is handed to the policy as
        // whatever Parse yields. The current time is in UTC, matching the stored expiry.
        if (!CaRenewalPolicy.ShouldRenew(
                agent.CertCaThumbprint,
                agent.CertExpiry,
                active,
                CaRenewalPolicy.Parse(agent.TrustedCaThumbprints),
                DateTimeOffset.UtcNow))
        {
            // 409 rather than 400 tells the agent the request was well formed, but its current
            // certificate does not call for renewal yet.
            return Results.Conflict("Certificate renewal is not required");
        }

        X509Certificate2 issued;
        try
        {
            // Only parse and crypto failures become 400. Any other exception from signing
            // propagates as a server error.
            issued = ca.SignAgentCsr(request.CsrPem, agent.Id);
        }
        catch (Exception ex) when (
            ex is System.Security.Cryptography.CryptographicException or ArgumentException or FormatException)
        {
            log.LogWarning(ex, "Renewal CSR from agent {AgentId} rejected", agent.Id);
            return Results.BadRequest("Invalid CSR");
        }

        // The certificate is disposed on every return path, including the 409 after signing.
        using (issued)
        {
            // The renewed certificate must stay globally unique: two live renewed
            // agents cannot claim the same certificate.
            bool thumbprintInUse = await db.Agents.AnyAsync(
                a => a.CertThumbprint == issued.Thumbprint ||
                     a.PendingCertThumbprint == issued.Thumbprint,
                ct);
            if (thumbprintInUse)
            {
                return Results.Conflict("A certificate with this thumbprint is already enrolled");
            }

            // Only the pending fields change here. The current certificate stays valid until the
            // agent connects with the new one.
            agent.PendingCertThumbprint = issued.Thumbprint;
            agent.PendingCertSerialNumber = issued.SerialNumber;
            // NotAfter is local time. Converting it first yields a DateTimeOffset with zero
            // offset.
            agent.PendingCertExpiry = new DateTimeOffset(issued.NotAfter.ToUniversalTime());
            agent.PendingCertCaThumbprint = active;
            db.ServerLogEntries.Add(new ServerLogEntry
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Category = ServerLogCategory.CaRotation,
                AgentId = agent.Id,
                Message = $"Issued a renewed client certificate to "
                          + $"{agent.Hostname ?? agent.Id.ToString()} from CA "
                          + $"SHA256:{active} "
                          + $"(was SHA256:{agent.CertCaThumbprint ?? "unknown"}, "
                          + $"expires {agent.CertExpiry:yyyy-MM-dd}). "
                          + "It becomes current when the agent first connects with it."
            });
            // The pending certificate and the log entry are written in one save, so neither
            // persists without the other.
            await db.SaveChangesAsync(ct);

            log.LogInformation(
                "Renewed client certificate issued to agent {AgentId} from CA {Ca}",
                agent.Id, active);

            return Results.Ok(new RenewCertResponse
            {
                ClientCertPem = issued.ExportCertificatePem(),
                IssuerCaThumbprint = active,
            });
        }
    }

}
