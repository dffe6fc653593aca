using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// ACME (Let's Encrypt) certificate-issuance workflow: create/load the ACME account, place an order, complete a
/// DNS-01 or HTTP-01 challenge, finalize, and install the resulting certificate on the console's HTTPS port. One call
/// does the whole thing end to end; when to call it is decided elsewhere.</summary>
public sealed class AcmeService(
    AcmeSettingsService settings,
    ServerSettingsService serverSettings,
    Http01ChallengeStore http01Store,
    ConsoleCertificateProvider certProvider,
    ConsoleCertificateHolder holder,
    AcmeProgressTracker progress,
    TimeProvider clock,
    ILogger<AcmeService> log)
{
    // Fixed delay between placing the DNS TXT record(s) and asking Let's Encrypt to validate.
    private static readonly TimeSpan PropagationWait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The budget covers all authorizations together, not each one, because the deadline is set
    /// once before the loop.
    /// </summary>
    private static readonly TimeSpan PollTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan FinalizePollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FinalizePollTimeout = TimeSpan.FromMinutes(3);

    // Single-flight guard: don't let the two ways to trigger issuance — the background renewal service and the
    // manual button — overlap.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Explicit confirmation (the "Test" button): can the configured credentials both READ and WRITE DNS
    /// records — create a throwaway TXT in each configured domain, then delete it again?</summary>
    public async Task<(bool ok, string message)> TestDnsProviderAsync(CancellationToken ct = default)
    {
        try
        {
            var row = await settings.GetRowAsync(ct) ?? throw new InvalidOperationException("ACME is not configured.");
            if (row.ChallengeType == AcmeChallengeType.Http01)
            {
                throw new InvalidOperationException("HTTP-01 doesn't use a DNS provider — there's nothing to test. Switch to DNS-01 to use this button.");
            }

            // The same separators as IssueCoreAsync, so the test checks exactly the names issuance
            // would use.
            var domains = row.Domains.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (domains.Length == 0) throw new InvalidOperationException("No domain is configured yet — set one and save first.");

            var provider = settings.BuildDnsProvider(row);
            foreach (var domain in domains)
            {
                await provider.VerifyZoneAsync(domain, ct);
                // A wildcard's TXT goes on its base name, matching where the DNS-01 challenge
                // record for "*.x" would live.
                var zone = domain.StartsWith("*.", StringComparison.Ordinal) ? domain[2..] : domain;
                var testName = "_acme-write-test." + zone;
                // A random value so the delete targets only this test's record and not a real
                // challenge record with the same name.
                var testValue = Guid.NewGuid().ToString("N");
                await provider.UpsertTxtAsync(testName, testValue, ct);
                try
                {
                    await provider.DeleteTxtAsync(testName, testValue, ct);
                }
                catch (Exception cleanupEx)
                {
                    // The write itself succeeded, which is this test's main point — a cleanup failure shouldn't
                    // make us report the credential/permission issue as broken.
                    log.LogWarning(cleanupEx, "ACME DNS provider test: failed to clean up throwaway TXT {Name}", testName);
                }
            }

            return (true, $"{provider.DisplayName} can read and write DNS records for {string.Join(", ", domains)}.");
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "ACME DNS provider test failed");
            // Every failure, including the configuration checks above, comes back as a message for
            // the button rather than an exception.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Issue a fresh certificate via ACME and install it on the console. Returns true on success; on failure records
    /// <see cref="AcmeSettings.LastError"/> and returns false. Returns false straight away when another issuance is
    /// already running. Status strings flow into <see cref="AcmeProgressTracker"/>.
    /// </summary>
    public async Task<bool> IssueAsync(CancellationToken ct = default)
    {
        // A zero wait means a second caller is turned away at once instead of queuing behind a run
        // that may take minutes.
        if (!await _gate.WaitAsync(0, ct))
        {
            log.LogInformation("ACME issuance already in progress — skipping");
            return false;
        }

        try
        {
            await settings.UpdateStatusAsync(lastError: null, ct: ct);
            progress.Start();
            var result = await IssueCoreAsync(ct);
            // Reached only when IssueCoreAsync returns; any failure goes through the catch below.
            progress.Complete(succeeded: true, message: "Certificate issued and installed.");
            return result;
        }
        catch (Exception ex)
        {
            log.LogError(ex, "ACME issuance failed");
            // Passing the token means a cancelled run may also fail to record its error, and that
            // would escape this catch.
            await settings.UpdateStatusAsync(lastError: ex.Message, ct: ct);
            progress.Complete(succeeded: false, message: ex.Message);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> IssueCoreAsync(CancellationToken ct)
    {
        var row = await settings.GetRowAsync(ct) ?? throw new InvalidOperationException("ACME is not configured.");
        // The first configured domain becomes the certificate's CommonName.
        var domains = row.Domains.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (domains.Length == 0) throw new InvalidOperationException("No domains configured for ACME.");

        // HTTP-01 needs no DNS provider, but it can't cover a wildcard name and Let's Encrypt always probes port 80.
        IDnsChallengeProvider? provider = null;
        if (row.ChallengeType == AcmeChallengeType.Http01)
        {
            if (domains.Any(d => d.StartsWith("*.", StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("HTTP-01 can't issue a wildcard certificate — switch to DNS-01, or remove the wildcard domain.");
            }
            var httpPort = serverSettings.Snapshot.HttpPort;
            // Checked before touching Let's Encrypt so a wrong port fails fast instead of burning
            // an order and a validation attempt.
            if (httpPort != 80)
            {
                throw new InvalidOperationException($"HTTP-01 requires Settings → Server's HTTP port to be 80 (it's currently {httpPort}) — "
                    + "Let's Encrypt always validates HTTP-01 on port 80. Change it there, or use DNS-01 instead.");
            }
        }
        else
        {
            provider = settings.BuildDnsProvider(row);
            progress.Report("Verifying DNS provider configuration…");
            foreach (var domain in domains)
            {
                // Every zone is checked before an order is placed, so a provider that can't reach
                // one domain fails before any challenge record is written.
                await provider.VerifyZoneAsync(domain, ct);
            }
        }

        var directory = row.UseStaging ? WellKnownServers.LetsEncryptStagingV2 : WellKnownServers.LetsEncryptV2;
        progress.Report("Contacting Let's Encrypt…");
        var accountKeyPem = settings.DecryptAccountKey(row);
        IAcmeContext acme;
        // Reusing the stored key keeps the same ACME account across renewals; a new account is
        // created only when no key is stored.
        if (accountKeyPem is not null)
        {
            acme = new AcmeContext(directory, KeyFactory.FromPem(accountKeyPem));
            await acme.Account();
        }
        else
        {
            acme = new AcmeContext(directory, KeyFactory.NewKey(KeyAlgorithm.ES256));
            // Terms of service are accepted automatically because the background renewal has no
            // operator to ask.
            await acme.NewAccount(row.Email, termsOfServiceAgreed: true);
        }

        var order = row.ChallengeType == AcmeChallengeType.Http01
            ? await PlaceAndValidateHttp01Async(acme, domains, ct)
            : await PlaceAndValidateDns01Async(acme, domains, provider!, ct);

        progress.Report("Finalizing certificate with Let's Encrypt…");
        // The certificate key is separate from the account key and fresh on each issuance; it is
        // never stored by this code.
        var certKey = KeyFactory.NewKey(KeyAlgorithm.RS256);
        var chain = await FinalizeAndDownloadAsync(order, domains[0], certKey, ct);
        var pfxBytes = BuildPfx(chain, certKey);

        progress.Report("Installing certificate…");
        var cert = certProvider.InstallAcmeCertificate(pfxBytes);
        // The new certificate is already installed before the status write, so if that write
        // fails, the certificate stays live while the error is recorded.
        holder.Swap(cert);

        var notAfterUtc = cert.Leaf.NotAfter.ToUniversalTime();
        // The account key is saved only after a full success, so a failed first run with a new
        // account saves nothing and the next run registers again.
        await settings.UpdateStatusAsync(
            accountKeyPem: acme.AccountKey.ToPem(),
            certIssuedAtUtc: clock.GetUtcNow(),
            certNotAfterUtc: notAfterUtc,
            lastError: null,
            ct: ct);
        log.LogInformation("ACME certificate issued + installed: subject={Subject}, expires {Exp:u}", cert.Leaf.Subject, notAfterUtc);
        return true;
    }

    /// <summary>Place one ACME DNS-01 order, write each authorization's TXT record, wait for propagation, ask Let's
    /// Encrypt to validate, and poll until it passes — retrying the whole place/validate/poll cycle exactly once with
    /// a fresh order if validation fails. Always deletes whatever TXT records it managed to write, even on failure, so
    /// a botched attempt can't leave a stray `_acme-challenge` record behind.</summary>
    /// <remarks>HTTP twin lives in <see cref="PlaceAndValidateHttp01Async"/>; both share
    /// <see cref="PollAuthorizationsAsync"/> — only the challenge-serving and cleanup steps differ.</remarks>
    private async Task<IOrderContext> PlaceAndValidateDns01Async(IAcmeContext acme, string[] domains, IDnsChallengeProvider provider, CancellationToken ct)
    {
        // Collected across every attempt, not just the last, so one finally cleans up everything that was placed.
        var placedOverall = new List<(string Fqdn, string Txt)>();

        try
        {
            // Two attempts means at most one retry, and only after an authorization failure;
            // timeouts and other errors fail at once.
            const int MaxAttempts = 2;
            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                var order = await acme.NewOrder(domains);
                var authzs = (await order.Authorizations()).ToList();

                progress.Report(attempt == 1 ? "Placing DNS challenge record(s)…" : "Placing DNS challenge record(s) (retry)…");
                var placedThisAttempt = new List<(string Fqdn, string Txt)>();
                foreach (var authz in authzs)
                {
                    var resource = await authz.Resource();
                    var challenge = await authz.Dns();
                    var txtValue = acme.AccountKey.DnsTxt(challenge.Token);
                    var fqdn = "_acme-challenge." + resource.Identifier.Value;
                    await provider.UpsertTxtAsync(fqdn, txtValue, ct);
                    placedThisAttempt.Add((fqdn, txtValue));
                }
                // Added before the wait and validation, so the finally removes these records even
                // if a later step throws.
                placedOverall.AddRange(placedThisAttempt);

                log.LogInformation("ACME: {Count} TXT record(s) placed; waiting {Wait}s for propagation", placedThisAttempt.Count, PropagationWait.TotalSeconds);
                progress.Report($"Waiting {PropagationWait.TotalSeconds:0}s for DNS propagation…");
                await Task.Delay(PropagationWait, ct);

                progress.Report("Asking Let's Encrypt to validate…");
                foreach (var authz in authzs)
                {
                    var challenge = await authz.Dns();
                    await challenge.Validate();
                }

                progress.Report("Waiting for DNS validation…");
                try
                {
                    await PollAuthorizationsAsync(authzs, "DNS-01", ct);
                    return order;
                }
                catch (AcmeAuthorizationFailedException ex) when (attempt < MaxAttempts)
                {
                    // A first validation failure is usually just Let's Encrypt's resolver not seeing the TXT record
                    // yet, so one automatic retry with a fresh order is worth it before giving up.
                    log.LogWarning(ex, "ACME: DNS-01 validation failed on the first attempt — retrying once with a fresh order (this is usually just propagation taking a little longer than expected)");
                    progress.Report("Validation failed — retrying once with a fresh order…");
                }
            }

            // Reached only if the last attempt finishes without returning; a failed last attempt
            // throws from the poll instead.
            throw new InvalidOperationException("DNS-01 validation did not complete.");
        }
        finally
        {
            // Uses the caller's token, so after cancellation each delete may fail fast and only
            // log a warning, leaving records behind.
            foreach (var (fqdn, txt) in placedOverall)
            {
                try { await provider.DeleteTxtAsync(fqdn, txt, ct); }
                catch (Exception ex) { log.LogWarning(ex, "ACME: failed to delete challenge TXT {Fqdn}", fqdn); }
            }
        }
    }

    /// <summary>Same shape as <see cref="PlaceAndValidateDns01Async"/>, but the challenge responses are served through
    /// <see cref="Http01ChallengeStore"/> and removed from it afterward. No propagation wait and no retry.</summary>
    private async Task<IOrderContext> PlaceAndValidateHttp01Async(IAcmeContext acme, string[] domains, CancellationToken ct)
    {
        var placedTokens = new List<string>();

        try
        {
            var order = await acme.NewOrder(domains);
            var authzs = (await order.Authorizations()).ToList();

            progress.Report("Serving HTTP-01 challenge response(s)…");
            var challenges = new List<IChallengeContext>();
            foreach (var authz in authzs)
            {
                var challenge = await authz.Http();
                var keyAuth = acme.AccountKey.KeyAuthorization(challenge.Token);
                http01Store.Add(challenge.Token, keyAuth);
                // The token is tracked right after it is added, so the finally removes it even if
                // a later challenge lookup throws.
                placedTokens.Add(challenge.Token);
                challenges.Add(challenge);
            }

            progress.Report("Asking Let's Encrypt to validate…");
            foreach (var challenge in challenges)
            {
                await challenge.Validate();
            }

            progress.Report("Waiting for HTTP-01 validation…");
            await PollAuthorizationsAsync(authzs, "HTTP-01", ct);
            return order;
        }
        finally
        {
            foreach (var token in placedTokens)
            {
                http01Store.Remove(token);
            }
        }
    }

    /// <summary>Finalize the order with our own freshly generated certificate key (RSA, not the account's ES256 key)
    /// and download the issued chain.</summary>
    private async Task<CertificateChain> FinalizeAndDownloadAsync(IOrderContext order, string commonName, IKey certKey, CancellationToken ct)
    {
        // The CSR carries only the first domain as CommonName; the order's identifiers decide
        // which names are in the certificate.
        var resource = await order.Finalize(new CsrInfo { CommonName = commonName }, certKey);
        var deadline = clock.GetUtcNow() + FinalizePollTimeout;
        // A null resource is treated as still processing, so the loop keeps polling until the
        // status is known.
        while (resource is null || resource.Status == OrderStatus.Processing)
        {
            if (clock.GetUtcNow() > deadline)
            {
                throw new TimeoutException("Timed out waiting for Let's Encrypt to finish issuing the certificate.");
            }
            // Example: a 3-minute limit with 5-second polls gives about 36 checks before the
            // timeout.
            await Task.Delay(FinalizePollInterval, ct);
            resource = await order.Resource();
        }

        if (resource.Status != OrderStatus.Valid)
        {
            throw new InvalidOperationException($"Certificate order did not become valid after finalizing (status: {resource.Status}).");
        }

        return await order.Download();
    }

    /// <summary>Combine the downloaded certificate chain and our certificate's own private key into a password-less
    /// PFX — what <see cref="ConsoleCertificateProvider.InstallAcmeCertificate"/> expects.</summary>
    private static byte[] BuildPfx(CertificateChain chain, IKey certKey)
    {
        using var rsa = System.Security.Cryptography.RSA.Create();
        // The key is copied into an RSA object through PEM so it can be attached to the leaf for
        // the PFX export.
        rsa.ImportFromPem(certKey.ToPem());

        using var leafPublic = X509Certificate2.CreateFromPem(chain.Certificate.ToPem());
        using var leafWithKey = leafPublic.CopyWithPrivateKey(rsa);

        var collection = new X509Certificate2Collection(leafWithKey);
        foreach (var issuer in chain.Issuers)
        {
            collection.Add(X509Certificate2.CreateFromPem(issuer.ToPem()));
        }

        // An empty password makes the PFX password-less, which InstallAcmeCertificate expects.
        return collection.Export(X509ContentType.Pfx, password: "");
    }

    private async Task PollAuthorizationsAsync(List<IAuthorizationContext> authzs, string challengeTypeLabel, CancellationToken ct)
    {
        var deadline = clock.GetUtcNow() + PollTimeout;
        foreach (var authz in authzs)
        {
            while (true)
            {
                var resource = await authz.Resource();
                // Pending and processing states fall through to the deadline check and a 3-second
                // wait.
                if (resource.Status == AuthorizationStatus.Valid)
                {
                    break;
                }

                if (resource.Status == AuthorizationStatus.Invalid)
                {
                    // Uses the first challenge that carries an error; "invalid" is used when Let's
                    // Encrypt gave no detail.
                    var detail = resource.Challenges?.FirstOrDefault(c => c.Error is not null)?.Error?.Detail;
                    throw new AcmeAuthorizationFailedException($"{challengeTypeLabel} validation failed for {resource.Identifier.Value}: {detail ?? "invalid"}");
                }

                if (clock.GetUtcNow() > deadline)
                {
                    throw new TimeoutException($"Timed out waiting for validation of {resource.Identifier.Value}.");
                }

                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
        }
    }
}

/// <summary>A challenge validation rejected by Let's Encrypt — the only failure worth an automatic retry, because
/// the others (bad credentials, a zone that can't be reached, a network hiccup) won't fix themselves.</summary>
public sealed class AcmeAuthorizationFailedException(string message) : InvalidOperationException(message);
