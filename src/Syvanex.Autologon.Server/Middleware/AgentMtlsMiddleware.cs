using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Shared.Protocol;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.Autologon.Server.Middleware;

/// <summary>
/// Gate for the agent listeners: admin paths are hidden, enrollment passes through, and every other
/// request needs a client certificate that chains to the internal CA and matches an allow-listed
/// agent row.
/// </summary>
public class AgentMtlsMiddleware
{
    private readonly RequestDelegate _next;
    private const string EnrollPath = "/api/agent/enroll";
    private const string AdminPrefix = "/api/admin";

    private readonly HashSet<int> _agentPorts;

    public AgentMtlsMiddleware(RequestDelegate next, IConfiguration config)
    {
        _next = next;
        // A set, so one port configured for both values is stored once; defaults are 5300 and 5301
        // when the settings are absent.
        _agentPorts = new HashSet<int>
        {
            config.GetValue<int>("Agent:Port", 5300),
            config.GetValue<int>("Agent:EnrollPort", 5301),
        };
    }

    public async Task InvokeAsync(HttpContext context, InternalCertificateAuthority ca, AutologonDbContext db)
    {
        // Only enforce mTLS on the agent ports. Other listeners are unaffected.
        if (!_agentPorts.Contains(context.Connection.LocalPort))
        {
            await _next(context);
            return;
        }

        var path = context.Request.Path;

        if (path.StartsWithSegments(AdminPrefix))
        {
            // Answering 404 rather than 401 gives no sign on the agent ports that admin routes
            // exist.
            context.Response.StatusCode = 404;
            return;
        }

        if (path.StartsWithSegments(EnrollPath))
        {
            // /enroll is how a new agent registers, so it is neither CA-validated nor looked up
            // in the allow-list here.
            await _next(context);
            return;
        }

        var clientCert = await context.Connection.GetClientCertificateAsync();
        if (clientCert is null)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("mTLS client certificate required");
            return;
        }

        // Validate the chain against the current snapshot of the internal CA.
        var snapshot = ca.Snapshot;

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        foreach (var c in snapshot.Trusted) chain.ChainPolicy.CustomTrustStore.Add(c);
        // Revocation is not consulted; a certificate is refused only through the chain build or
        // the allow-list.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

        if (!chain.Build(clientCert))
        {
            var errors = string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation));
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("Client certificate chain validation failed: " + errors);
            return;
        }

        // The trust anchor this cert chained to.
        var chainElements = chain.ChainElements;
        // The last chain element is the root the chain ended at, hashed with SHA-256, unlike the
        // SHA-1 Thumbprint used for the allow-list lookup.
        var caThumbprint = CaEndorsement.Sha256Hex(chainElements[^1].Certificate);

        // The cert is CA-valid. It must additionally be in the allow-list.
        var thumbprint = clientCert.Thumbprint;
        // Match on either the active or the pending certificate thumbprint.
        var agent = await db.Agents.Include(a => a.Group)
            .FirstOrDefaultAsync(a =>
                (a.CertThumbprint == thumbprint || a.PendingCertThumbprint == thumbprint)
                && a.IsAllowListed);

        if (agent == null)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("Agent certificate not in allow-list");
            return;
        }

        // A successful mTLS handshake with the pending cert promotes it to the active one.
        var unsaved = false;
        // The second condition keeps an agent whose pending and active thumbprints match from
        // being promoted again on every request.
        if (agent.PendingCertThumbprint == thumbprint && agent.CertThumbprint != thumbprint)
        {
            agent.CertThumbprint = thumbprint;
            // Each pending value falls back to what the presented certificate or chain shows, so a
            // pending row with only a thumbprint still yields a full active record.
            agent.CertSerialNumber = agent.PendingCertSerialNumber ?? clientCert.SerialNumber;
            agent.CertExpiry = agent.PendingCertExpiry ?? new DateTimeOffset(clientCert.NotAfter.ToUniversalTime());
            agent.CertCaThumbprint = agent.PendingCertCaThumbprint ?? caThumbprint;
            agent.PendingCertThumbprint = null;
            agent.PendingCertSerialNumber = null;
            agent.PendingCertExpiry = null;
            agent.PendingCertCaThumbprint = null;
            unsaved = true;
        }

        // Record the trust anchor the active cert actually chained to.
        if (!string.Equals(agent.CertCaThumbprint, caThumbprint, StringComparison.OrdinalIgnoreCase)
            && agent.CertThumbprint == thumbprint)
        {
            agent.CertCaThumbprint = caThumbprint;
            unsaved = true;
        }

        // One save covers both the promotion and the trust-anchor update, so an unchanged agent
        // costs no write.
        if (unsaved)
        {
            await db.SaveChangesAsync();
        }

        // Downstream handlers read the authenticated agent from this key; it is set only after
        // every check above has passed.
        context.Items["Agent"] = agent;
        await _next(context);
    }
}
