using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using Syvanex.Autologon.Agent.Commands;
using Syvanex.Autologon.Agent.Diagnostics;
using Syvanex.Autologon.Agent.Enrollment;
using Syvanex.Autologon.Agent.Ipc;
using Syvanex.Autologon.Agent.Poll;
using Syvanex.Autologon.Agent.Security;
using Syvanex.Autologon.Agent.Session;
using Syvanex.Autologon.Agent.Store;

namespace Syvanex.Autologon.Agent;

/// <summary>
/// Hosted service that owns the agent's startup order: persisted state, IPC and session monitoring,
/// identity bootstrap, then the poll loop. Enrolment must finish before anything that needs the
/// client certificate is built.
/// </summary>
public sealed class AgentService(
    string dataDir, string enrollXmlPath,
    LocalAgentStore store, AgentRuntime runtime,
    IpcServer ipc, SessionMonitor sessionMonitor,
    EnrollmentClient enrollmentClient, ILocalPasswordChanger localChanger,
    AgentLogBuffer logBuffer,
    ILoggerFactory loggerFactory, ILogger<AgentService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Directory.CreateDirectory(dataDir);
        log.LogInformation("Syvanex Autologon Manager Agent starting. DataDir={Dir}", dataDir);

        // The same persistence file is shared by the OS-build drift check, the enrolment bootstrap
        // and CA rotation, so every writer must carry forward the fields it does not own.
        var persistence = new AgentPersistence(Path.Combine(dataDir, "agent-state.json"));
        // Runs before enrolment so the build baseline is recorded even on a machine that has not
        // enrolled yet.
        CheckOsBuildDrift(persistence);

        // IPC and the session monitor start before enrolment so they keep working while enrolment
        // is held or waiting for a file.
        var ipcTask = ipc.RunAsync(stoppingToken);
        var sessionTask = sessionMonitor.RunAsync(stoppingToken);

        // Identity bootstrap. The enrollment copy check runs at every start, not just first boot.
        PersistedAgentState state;
        X509Certificate2 clientCert;
        List<X509Certificate2> certs;
        // Loops because discarding an unusable identity leaves no valid state; the next pass
        // re-enrols and checks the new certificates again.
        while (true)
        {
            state = await EnsureEnrolledAsync(persistence, stoppingToken);
            clientCert = LoadCertByThumbprint(state.ClientCertThumbprint, StoreLocation.LocalMachine);
            // Pinned CAs that are no longer in LocalMachine\Root are dropped; the identity stays
            // usable as long as at least one remains.
            var pinned = state.PinnedCaThumbprints.Select(LoadCaCertBySha256Thumbprint).Where(c => c != null).Select(c => c!).ToList();
            if (clientCert != null && pinned.Count > 0)
            {
                certs = pinned;
                break;
            }
            // The client certificate or every pinned CA certificate is missing: discard the
            // identity and re-enrol (the stored kiosk credential is kept) instead of staying bricked.
            DiscardUnusableIdentity(persistence, state, clientCert == null
                ? "client certificate (LocalMachine\\My)"
                : "pinned server CA certificate (LocalMachine\\Root)");
        }
        runtime.SetEnrolledState(state);
        // Done after enrolment, because enrolment writes the initial store first.
        store.TryLoad(); // pull any cached credential into memory

        log.LogInformation("Agent enrolled as {Id}", state.AgentId);

        // The trust set is shared with the rotation handler, so rotating CAs changes what the poll
        // client accepts without rebuilding it.
        var caTrustSet = new CaTrustSet(certs);
        var pollClient = new AgentPollClient(state.ServerAddress, state.AgentPort, clientCert, caTrustSet, loggerFactory.CreateLogger<AgentPollClient>());
        var caRotationHandler = new CaRotationHandler(caTrustSet, persistence, pollClient, new WindowsAgentCertPlatform(), loggerFactory.CreateLogger<CaRotationHandler>());
        var executor = new CommandExecutor(
            store, new RotationExecutor(localChanger, loggerFactory.CreateLogger<RotationExecutor>()),
            localChanger, runtime,
            loggerFactory.CreateLogger<CommandExecutor>());
        var logShipper = new LogShipper(pollClient, store, logBuffer, dataDir, loggerFactory.CreateLogger<LogShipper>());
        var logoSync = new LogoSync(pollClient, dataDir, loggerFactory.CreateLogger<LogoSync>());
        var loop = new PollLoop(
            pollClient, store, executor, runtime, logShipper, logoSync,
            loggerFactory.CreateLogger<PollLoop>(),
            caRotationHandler);

        var pollTask = loop.RunAsync(state.AgentId, stoppingToken);

        // Wait for all subsystem loops.
        await Task.WhenAll(ipcTask, sessionTask, pollTask);

        // Reached only after all three loops finish, which normally happens on cancellation.
        pollClient.Dispose();
        log.LogInformation("Syvanex Autologon Manager Agent stopped");
    }

    private void CheckOsBuildDrift(AgentPersistence persistence)
    {
        try
        {
            // Any failure here, including reading or saving state, is only logged so that startup
            // continues.
            var current = ProviderRegistrationGuard.ReadCurrentOsBuild();
            var state = persistence.TryLoad();
            var last = state?.LastSeenOsBuild;

            if (last == null)
                log.LogInformation("OS build baseline recorded: {Build}", current);
            else if (!string.Equals(last, current, StringComparison.Ordinal))
                log.LogWarning("OS build changed since last agent start: {Old} -> {New}. " +
                    "Feature updates are known to reset third-party credential-provider registration; " +
                    "the session monitor's periodic check will verify and repair it within the next tick.",
                    last, current);

            // Saves only when the build differs, which includes the first start when no baseline
            // exists.
            if (!string.Equals(last, current, StringComparison.Ordinal))
            {
                // With no persisted state, a fresh unenrolled state is saved. It holds only the
                // build, and enrolment later copies that build across.
                var toSave = state ?? new PersistedAgentState();
                toSave.LastSeenOsBuild = current;
                persistence.Save(toSave);
            }
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "OS build drift check failed");
        }
    }

    private async Task<PersistedAgentState> EnsureEnrolledAsync(AgentPersistence persistence, CancellationToken ct)
    {
        var existing = persistence.TryLoad();
        // An empty AgentId marks a discarded or never-enrolled state, so it goes to enrolment.
        if (existing != null && existing.AgentId != Guid.Empty)
        {
            log.LogInformation("Loaded persisted enrollment state (AgentId={Id})", existing.AgentId);
            var sid = ImageReference.CurrentMachineSid();
            // Record means no SID was stored yet, so the current one is adopted and saved. Changed
            // means this disk was copied from an enrolled machine. Any other result keeps the
            // identity unchanged.
            switch (MachineIdentity.CheckEnrolledSid(existing.MachineSid, sid))
            {
                case MachineIdentity.EnrolledSidCheck.Record:
                    existing.MachineSid = sid;
                    persistence.Save(existing);
                    return existing;
                case MachineIdentity.EnrolledSidCheck.Changed:
                    // Generalised clone of an enrolled machine: the HKLM creds and the
                    // client certificate travelled with the image. Adopting would stream
                    // the enrolling machine's account onto this one.
                    DiscardCopiedIdentity(persistence, existing, sid!);
                    // Reloaded so the discard record just saved drives the problem message and the
                    // carried-over OS build below.
                    existing = persistence.TryLoad();
                    break; // fall through to enrolment
                default:
                    return existing;
            }
        }

        // Shown before the image-reference wait, which may replace or clear it.
        if (existing?.DiscardedCopyOfAgentId != null)
            runtime.SetEnrollmentProblem(DiscardedCopyMessage(existing));

        await WaitWhileImageReferenceAsync(ct);

        var enrolRes = await new EnrollmentLoop(
            enrollXmlPath, EnrollmentXml.Load, enrollmentClient.EnrollAsync,
            runtime, loggerFactory.CreateLogger<EnrollmentLoop>(),
            isDomainJoined: () => new WindowsMachineKerberosIdentity().IsDomainJoined).RunAsync(ct);

        store.Write(enrolRes.InitialStore);
        // The new state is built fresh by enrolment, so the build baseline and machine SID are
        // copied in here; without the SID, the next start could not detect a clone.
        enrolRes.State.LastSeenOsBuild = existing?.LastSeenOsBuild;
        enrolRes.State.MachineSid = ImageReference.CurrentMachineSid();
        persistence.Save(enrolRes.State);
        // The enrolment file holds a token, so it is removed once the state is saved. A failure is
        // only logged.
        try { File.Delete(enrollXmlPath); }
        catch (Exception ex) { log.LogWarning(ex, "Failed to delete enrollment XML; token may be reused"); }

        return enrolRes.State;
    }

    /// <summary>
    /// The machine this identity was enrolled on is no longer this one (the enrolling
    /// machine was sysprep generalised into this image). The HKLM credential and the
    /// client certificate travelled here with the disk copy, so they are removed and
    /// the identity is discarded, leaving this machine to enrol as itself.
    /// </summary>
    private void DiscardCopiedIdentity(AgentPersistence persistence, PersistedAgentState copied, string currentSid)
    {
        log.LogError("This machine was generalised after the agent enrolled (machine SID {Old} -> {New}), " +
            "so agent {AgentId} is a copy from another machine. Discarding the copied identity and " +
            "credential; drop a fresh enrolment file to enrol this machine.",
            copied.MachineSid, currentSid, copied.AgentId);
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            foreach (var c in store.Certificates.Find(X509FindType.FindByThumbprint, copied.ClientCertThumbprint, validOnly: false))
            {
                // The private key is deleted before the certificate is removed from the store,
                // because removing only unlinks the certificate. Keys that are not RSA CNG, and
                // key errors, are skipped.
                try { (c.GetRSAPrivateKey() as System.Security.Cryptography.RSACng)?.Key.Delete(); }
                catch (System.Security.Cryptography.CryptographicException) { }
                store.Remove(c);
            }
        }
        catch (Exception ex) { log.LogWarning(ex, "Could not remove the copied client certificate"); }
        // Clears the stored HKLM credential, unlike the unusable-identity path, which keeps it.
        store.Delete();
        // The saved state has an empty AgentId, so the next start enrols instead of loading it.
        persistence.Save(new PersistedAgentState
        {
            LastSeenOsBuild = copied.LastSeenOsBuild,
            DiscardedCopyOfAgentId = copied.AgentId,
            DiscardedAt = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>
    /// The client certificate or pinned CA this identity authenticates with is gone from
    /// the machine, so the identity can never reconnect: remove any remaining client
    /// certificate and discard the identity so enrolment runs again instead of staying
    /// bricked on an unusable identity.
    /// </summary>
    private void DiscardUnusableIdentity(AgentPersistence persistence, PersistedAgentState lost, string what)
    {
        log.LogError("Agent {AgentId}'s {What} is missing from this machine, so that identity " +
            "can no longer connect. Discarding it and waiting for a fresh enrolment file; " +
            "the stored kiosk credential is kept.", lost.AgentId, what);
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // The certificate is only unlinked and its private key stays, because the kiosk
            // credential and machine are still this machine's own.
            foreach (var c in store.Certificates.Find(X509FindType.FindByThumbprint, lost.ClientCertThumbprint, validOnly: false))
                store.Remove(c);
        }
        catch (Exception ex) { log.LogWarning(ex, "Could not remove the orphaned client certificate"); }
        persistence.Save(new PersistedAgentState
        {
            LastSeenOsBuild = lost.LastSeenOsBuild,
            DiscardedCopyOfAgentId = lost.AgentId,
            DiscardedAt = DateTimeOffset.UtcNow,
            // No machine-copy involvement here: name the actual cause in the message
            // instead of the default wording the sysprep case relies on.
            DiscardReason = $"Agent {lost.AgentId}'s {what} is missing from this machine, so that identity can no longer " +
                "connect and was discarded on {0:yyyy-MM-dd HH:mm} UTC. Auto-logon keeps using the last credential. " +
                "Drop a fresh enrolment file (console: Deploy, or push it again) to re-enrol this machine.",
        });
    }

    /// <summary>
    /// Message for an agent waiting for a new enrolment after an identity was discarded.
    /// The recorded reason wins when set and is formatted with the discard time;
    /// otherwise the machine-copy wording applies.
    /// </summary>
    private static string DiscardedCopyMessage(PersistedAgentState s)
        => s.DiscardReason == null
            ? $"This machine was generalised (sysprep) after the agent enrolled as {s.DiscardedCopyOfAgentId}, so that identity " +
              $"was a copy and was discarded on {s.DiscardedAt:yyyy-MM-dd HH:mm} UTC. Drop a fresh enrolment file (console: Deploy) " +
              "to enrol this machine."
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, s.DiscardReason, s.DiscardedAt);

    /// <summary>
    /// Holds enrolment while this machine is an image reference (installed with
    /// IMAGEPREP=1 for generalisation): the marker means this machine's identity will
    /// travel to clones, so it must not enrol now. Deleting the marker re-arms
    /// enrolment on the next tick. A marker with a content that is not this machine's
    /// SID means the machine was generalised: it is removed and enrolment proceeds.
    /// </summary>
    private async Task WaitWhileImageReferenceAsync(CancellationToken ct)
    {
        var marker = Path.Combine(dataDir, "image-reference.txt");
        var warned = false;
        while (true)
        {
            string? content = null;
            var exists = File.Exists(marker);
            if (exists)
            {
                // A marker that cannot be read leaves content null, and the result is left to
                // Evaluate, so the loop waits instead of enrolling.
                try { content = await File.ReadAllTextAsync(marker, ct); }
                catch (IOException) { } // treated as unreadable: wait rather than guess
                catch (UnauthorizedAccessException) { }
            }

            var sid = ImageReference.CurrentMachineSid();
            switch (ImageReference.Evaluate(exists, content, sid))
            {
                case ImageReference.Decision.NotImaging:
                    runtime.SetImageReference(false);
                    if (warned)
                    {
                        log.LogWarning("Image-reference marker removed; enrolling this machine.");
                        runtime.SetEnrollmentProblem(null);
                    }
                    return;

                case ImageReference.Decision.Generalized:
                    log.LogWarning("Generalised clone detected (machine SID {Old} -> {New}): removing the image-reference marker and enrolling as this machine.",
                        content?.Trim(), sid);
                    File.Delete(marker);
                    runtime.SetImageReference(false);
                    runtime.SetEnrollmentProblem(null);
                    return;
            }

            // Reached for every decision other than the two that return, so an unknown or new
            // decision keeps enrolment held.
            runtime.SetImageReference(true);
            runtime.SetEnrollmentProblem(
                "Image reference (installed with IMAGEPREP=1): enrolment is held until this machine is generalised with sysprep, " +
                "so the image carries an unenrolled agent. To enrol THIS machine instead, delete " + marker + ".");
            // Warns once per hold; the problem text is refreshed every minute.
            if (!warned)
            {
                log.LogWarning("Image reference: enrolment deferred (marker {Marker}, machine SID {Sid}).", marker, sid ?? "unknown");
                warned = true;
            }
            // Cancellation throws out of the wait and stops the whole bootstrap.
            await Task.Delay(TimeSpan.FromMinutes(1), ct);
            content = null;
        }
    }

    private static X509Certificate2? LoadCertByThumbprint(
        string sha1Thumbprint,
        StoreLocation location,
        StoreName storeName = StoreName.My)
    {
        using var store = new X509Store(storeName, location);
        store.Open(OpenFlags.ReadOnly);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, sha1Thumbprint, validOnly: false);
        // With several matches, the first certificate the store returns is used.
        return found.Count > 0 ? found[0] : null;
    }

    private static X509Certificate2? LoadCaCertBySha256Thumbprint(string sha256Thumbprint)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        foreach (var cert in store.Certificates)
        {
            // Lower-cased because the pinned thumbprints are compared ordinally, so they must be
            // stored in lower case.
            var hash = cert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).ToLowerInvariant();
            if (string.Equals(hash, sha256Thumbprint, StringComparison.Ordinal))
                return cert;
        }
        return null;
    }
}
