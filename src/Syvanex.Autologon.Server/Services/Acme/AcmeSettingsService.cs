/*
 * Keeps one ACME settings row in the database and hands out its parts. Each method opens its own
 * DI scope and DbContext, so the service can live long while each context lives only for one call.
 * SaveAsync writes the admin form, UpdateStatusAsync records issuance results, GetViewAsync gives
 * a copy without secrets, and BuildDnsProvider turns a row into a DNS challenge provider. Secrets
 * go through Protect when written and Decrypt when read. Both pick their branch from the OS on
 * every call, so a row can only be read back on the same kind of platform that wrote it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// Persists the ACME configuration row. DNS-provider credentials and the ACME
/// account's signing key are DPAPI-protected on Windows at rest, with a plaintext
/// fallback off Windows.
/// </summary>
public sealed class AcmeSettingsService
{
    private readonly IServiceScopeFactory scopeFactory;
    /// <summary>
    /// Used only by BuildDnsProvider, for Cloudflare's HTTP client.
    /// </summary>
    private readonly IHttpClientFactory httpFactory;
    /// <summary>
    /// Used only by BuildDnsProvider, to create a logger for each provider.
    /// </summary>
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<AcmeSettingsService> log;

    public AcmeSettingsService(IServiceScopeFactory scopeFactory, IHttpClientFactory httpFactory,
        ILoggerFactory loggerFactory, ILogger<AcmeSettingsService> log)
    {
        this.scopeFactory = scopeFactory;
        this.httpFactory = httpFactory;
        this.loggerFactory = loggerFactory;
        this.log = log;
    }

    /// <summary>The raw settings row, or null if never saved.</summary>
    public async Task<AcmeSettings?> GetRowAsync(CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        // The row is not tracked because it is only returned to the caller, and the scope that
        // owns the context is disposed when the method returns.
        return await db.AcmeSettings.AsNoTracking().FirstOrDefaultAsync(r => r.Id == AcmeSettings.SingletonId, ct);
    }

    /// <summary>Non-secret config for the admin page / next-renewal read (no secrets, no account key).</summary>
    public async Task<AcmeConfigView?> GetViewAsync(CancellationToken ct = default)
    {
        var r = await GetRowAsync(ct);
        // HasSecret only checks whether protected bytes are present and never decrypts them. An
        // empty array gives false.
        return r is null ? null : new AcmeConfigView(
            r.Email, r.Domains, r.UseStaging, r.ChallengeType, r.Provider,
            r.CfZoneId, r.AwsAccessKeyId, r.AwsRegion, r.AwsHostedZoneId,
            r.AzTenantId, r.AzClientId, r.AzSubscriptionId, r.AzResourceGroup, r.AzZoneName,
            HasSecret: r.SecretProtected.Length != 0,
            r.LastIssuedAtUtc, r.CertNotAfterUtc, r.LastError);
    }

    /// <summary>Saves the admin page's form. A null Secret means "leave the stored secret unchanged".</summary>
    public async Task SaveAsync(AcmeConfigInput input, string? updatedBy, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        // This query is tracked, unlike GetRowAsync, so the changes below are saved by
        // SaveChangesAsync.
        var row = await db.AcmeSettings.FirstOrDefaultAsync(r => r.Id == AcmeSettings.SingletonId, ct);
        // The first save creates the singleton row, and later saves overwrite it.
        if (row is null)
        {
            row = new AcmeSettings { Id = AcmeSettings.SingletonId };
            db.AcmeSettings.Add(row);
        }

        row.Email = (input.Email ?? "").Trim();
        row.Domains = (input.Domains ?? "").Trim();
        row.UseStaging = input.UseStaging;
        row.ChallengeType = input.ChallengeType;
        row.Provider = input.Provider;
        // Blank stores cleared or whitespace-only fields as null. BuildDnsProvider's null checks
        // depend on this.
        row.CfZoneId = Blank(input.CfZoneId);
        row.AwsAccessKeyId = Blank(input.AwsAccessKeyId);
        row.AwsRegion = Blank(input.AwsRegion);
        row.AwsHostedZoneId = Blank(input.AwsHostedZoneId);
        row.AzTenantId = Blank(input.AzTenantId);
        row.AzClientId = Blank(input.AzClientId);
        row.AzSubscriptionId = Blank(input.AzSubscriptionId);
        row.AzResourceGroup = Blank(input.AzResourceGroup);
        row.AzZoneName = Blank(input.AzZoneName);
        // An empty string is treated the same as null, so this form keeps the stored secret and
        // cannot clear it.
        if (!string.IsNullOrEmpty(input.Secret))
            row.SecretProtected = Protect(Encoding.UTF8.GetBytes(input.Secret));
        row.UpdatedAt = DateTimeOffset.UtcNow;
        row.UpdatedBy = updatedBy;

        await db.SaveChangesAsync(ct);
        // Only settings that are not secret are logged.
        log.LogInformation("ACME settings saved by {User}: challenge={Challenge} provider={Provider} domains='{Domains}' staging={Staging}",
            updatedBy ?? "(unknown)", row.ChallengeType, row.Provider, row.Domains, row.UseStaging);
    }

    /// <summary>Records the outcome of an issuance attempt. Any non-null param overwrites; null leaves that field alone.</summary>
    public async Task UpdateStatusAsync(string? accountKeyPem = null, DateTimeOffset? certIssuedAtUtc = null,
        DateTimeOffset? certNotAfterUtc = null, string? lastError = null, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var row = await db.AcmeSettings.FirstOrDefaultAsync(r => r.Id == AcmeSettings.SingletonId, ct);
        // If SaveAsync has never created the row, the status is dropped without any error.
        if (row is null) return;
        if (accountKeyPem is not null)
            row.AccountKeyProtected = Protect(Encoding.UTF8.GetBytes(accountKeyPem));
        if (certIssuedAtUtc is not null) row.LastIssuedAtUtc = certIssuedAtUtc;
        if (certNotAfterUtc is not null) row.CertNotAfterUtc = certNotAfterUtc;
        row.LastError = lastError;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Decrypt helpers for the client-construction path.</summary>
    public string? DecryptSecret(AcmeSettings row) => Decrypt(row.SecretProtected);
    /// <summary>
    /// Returns null both when nothing is stored and when decryption fails, so callers cannot tell
    /// these cases apart.
    /// </summary>
    public string? DecryptAccountKey(AcmeSettings row) => Decrypt(row.AccountKeyProtected);

    /// <summary>Builds the configured DNS provider from a settings row (needed for both issuance and renewal).</summary>
    public IDnsChallengeProvider BuildDnsProvider(AcmeSettings row)
    {
        // A secret that failed to decrypt also reaches this throw, with the "not set" message.
        string secret = DecryptSecret(row) ?? throw new InvalidOperationException("DNS provider secret is not set.");
        // Cloudflare accepts a null zone id. Route53 requires the access key id, and Azure
        // requires all five of its identifiers. Any other enum value throws.
        return row.Provider switch
        {
            AcmeDnsProvider.Cloudflare => new CloudflareDnsProvider(httpFactory.CreateClient("acme-dns"), secret, row.CfZoneId,
                loggerFactory.CreateLogger<CloudflareDnsProvider>()),
            AcmeDnsProvider.Route53 => new Route53DnsProvider(
                row.AwsAccessKeyId ?? throw new InvalidOperationException("AWS access key id required"), secret,
                row.AwsRegion, row.AwsHostedZoneId, loggerFactory.CreateLogger<Route53DnsProvider>()),
            AcmeDnsProvider.AzureDns => new AzureDnsProvider(
                row.AzTenantId ?? throw new InvalidOperationException("Azure tenant id required"),
                row.AzClientId ?? throw new InvalidOperationException("Azure client id required"),
                secret,
                row.AzSubscriptionId ?? throw new InvalidOperationException("Azure subscription id required"),
                row.AzResourceGroup ?? throw new InvalidOperationException("Azure resource group required"),
                row.AzZoneName ?? throw new InvalidOperationException("Azure zone name required"),
                loggerFactory.CreateLogger<AzureDnsProvider>()),
            _ => throw new InvalidOperationException($"Unknown DNS provider {row.Provider}")
        };
    }

    /// <summary>
    /// For example, "  x " becomes "x", while "   " and null become null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private string? Decrypt(byte[]? data)
    {
        // An empty array counts as unset, which matches HasSecret in GetViewAsync.
        if (data is null || data.Length == 0) return null;
        try { return Encoding.UTF8.GetString(Unprotect(data)); }
        catch (CryptographicException ex)
        {
            // The failure is logged and the method returns null, so it looks to callers as if no
            // secret were stored.
            log.LogError(ex, "Could not decrypt an ACME secret");
            return null;
        }
    }

    // DPAPI on Windows; plaintext elsewhere.
    private static byte[] Protect(byte[] data)
        => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine) : data;
    /// <summary>
    /// The reverse of Protect. Off Windows, the stored bytes are the raw UTF-8 text.
    /// </summary>
    private static byte[] Unprotect(byte[] data)
        => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine) : data;
}
