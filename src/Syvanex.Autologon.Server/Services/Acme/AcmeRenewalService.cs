using Syvanex.Autologon.Server.Pki;

namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// Background loop that renews the ACME-mode console certificate automatically. Ticks every <see cref="Interval"/>;
/// when ACME is the active mode and the stored certificate is missing or within <see cref="RenewWindow"/> of its
/// <c>notAfter</c> date, drives <see cref="AcmeService.IssueAsync"/> — no operator action needed. A no-op when ACME
/// isn't the active mode, or when ACME is enabled but not fully set up yet.</summary>
public sealed class AcmeRenewalService(
    ConsoleCertModeService certMode,
    AcmeSettingsService settings,
    AcmeService acme,
    TimeProvider clock,
    ILogger<AcmeRenewalService> log) : BackgroundService
{
    // Window-based: ACME certificates are short-lived, so renew once fewer than 30 days remain.
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Twelve hours against a thirty-day window leaves about sixty chances to renew before expiry,
    /// even if several ticks fail.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);
    private static readonly TimeSpan RenewWindow = TimeSpan.FromDays(30);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Cancellation during the startup delay means the host is stopping, so the loop is never
        // entered.
        try { await Task.Delay(StartupDelay, ct); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the next tick tries again twelve hours later, so
                // one bad run never stops renewals.
                log.LogError(ex, "ACME renewal tick failed");
            }

            try { await Task.Delay(Interval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        if (certMode.Mode != ConsoleCertMode.Acme) return;

        var row = await settings.GetRowAsync(ct);
        // An empty SecretProtected counts as "not set up" for DNS-01 (HTTP-01 needs no secret), so an
        // enabled but half-configured ACME mode stays quiet instead of failing every tick.
        if (row is null || string.IsNullOrWhiteSpace(row.Domains)
            || (row.ChallengeType == Data.Models.AcmeChallengeType.Dns01 && row.SecretProtected.Length == 0))
        {
            log.LogDebug("ACME mode is on but not fully configured — skipping renewal tick");
            return;
        }
        // Example: notAfter 45 days away leaves more than 30, so no renewal. At 29 days it renews.
        // A null date means no certificate yet, so it always issues.
        if (row.CertNotAfterUtc is not null && row.CertNotAfterUtc.Value - clock.GetUtcNow() > RenewWindow) return;

        log.LogInformation("ACME: certificate {State} — requesting issuance",
            row.CertNotAfterUtc is null ? "missing" : $"expires {row.CertNotAfterUtc:u}");
        // The return value is ignored; failures are already recorded in LastError and the progress
        // tracker inside IssueAsync.
        await acme.IssueAsync(ct);
    }
}
