using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Agent.Enrollment;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Security;

/// <summary>
/// Acts on the rotation advert carried by a poll response (see <see cref="CaEndorsement"/> for
/// the scheme). Any failure is logged and the CAs already pinned stay in use:
///
/// <list type="bullet">
///   <item><b>Learn the successor.</b> The server advertises a new CA together with an endorsement
///     by a CA this agent already trusts. Once the endorsement and the certificate verify, the
///     successor is installed as a trusted root (machine store) and added to the pinned set.</item>
///   <item><b>Prune retired CAs.</b> When the CA that verified the latest server certificate is in
///     the advertised list, pinned CAs missing from that list are dropped. Otherwise nothing is
///     removed; connections are reset if the pinned set holds CAs the server no longer lists.</item>
///   <item><b>Renew the client certificate.</b> When the server asks for it and the active CA is
///     pinned, the client certificate is re-minted on a fresh key.</item>
/// </list>
/// </summary>
public sealed class CaRotationHandler
{
    private readonly CaTrustSet _trust;
    private readonly AgentPersistence _persistence;
    private readonly ICertRenewalChannel _poll;
    private readonly IAgentCertPlatform _platform;
    private readonly ILogger<CaRotationHandler> _log;
    private readonly Func<DateTimeOffset> _now;
    private bool _cleanedUp;
    private string? _followedActive;

    public CaRotationHandler(
        CaTrustSet trust,
        AgentPersistence persistence,
        ICertRenewalChannel poll,
        IAgentCertPlatform platform,
        ILogger<CaRotationHandler> log,
        Func<DateTimeOffset>? now = null)
    {
        _trust = trust;
        _persistence = persistence;
        _poll = poll;
        _platform = platform;
        _log = log;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The thumbprints of every CA this agent trusts.
    /// </summary>
    public List<string> TrustedThumbprints() => _trust.Thumbprints.ToList();

    /// <summary>
    /// Apply one rotation advert. Safe to call with a null advert (nothing to do).
    /// </summary>
    public async Task ApplyAsync(CaRotationAdvert? advert, Guid agentId, CancellationToken ct)
    {
        // Cleanup runs first and needs no advert, so a certificate superseded by the previous
        // poll's renewal is removed on this poll even when the server advertises nothing.
        try
        {
            // Independent of the advert: a client certificate superseded by a renewal is removed
            // whether or not a rotation is being advertised now.
            if (!_cleanedUp) CleanUpSupersededCerts(agentId);

            if (advert is null) return;
            LearnSuccessor(advert);
            Prune(advert);
            FollowActiveCa(advert.ActiveCaThumbprint);
            // Renewal is only asked for once the active CA is pinned, so the new certificate can
            // be checked against a CA this agent trusts; before then the request is skipped and
            // retried on a later poll.
            if (advert.RenewClientCert && _trust.Contains(advert.ActiveCaThumbprint))
                await RenewAsync(advert, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "CA rotation handling failed; continuing with the CAs already pinned");
        }
    }

    private void LearnSuccessor(CaRotationAdvert advert)
    {
        var succ = advert.Successor;
        if (succ is null) return;

        // Parse before anything else: a peer can advertise bytes that aren't a certificate at all.
        System.Security.Cryptography.X509Certificates.X509Certificate2 successor;
        try
        {
            successor = EnrollmentClient.PemToCert(succ.CertPem);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            _log.LogWarning("Ignoring a successor CA that could not be parsed: {Msg}", ex.Message);
            return;
        }
        // The SHA-256 of the raw certificate bytes, lower-case hex, so it compares with the pinned
        // set and with the server's thumbprints.
        var thumb = CaEndorsement.Sha256Hex(successor);

        // Already learned (the same advert rides every poll until the hand-over): nothing to do.
        if (_trust.Contains(thumb))
        {
            successor.Dispose();
            return;
        }

        // Verify BEFORE installing anything into the machine root store.
        var predecessor = _trust.Cas.FirstOrDefault(c =>
            string.Equals(CaEndorsement.Sha256Hex(c), succ.PredecessorThumbprint, StringComparison.OrdinalIgnoreCase));
        if (predecessor is null)
        {
            // Endorsed by a CA this agent never pinned. Either the agent is far behind and must
            // re-enrol, or this is someone else's CA.
            _log.LogWarning(
                "Ignoring successor CA {Thumb}: it is endorsed by {Pred}, which this agent has not pinned.",
                thumb, succ.PredecessorThumbprint);
            successor.Dispose();
            return;
        }
        if (!CaEndorsement.Verify(predecessor, successor, succ.Endorsement))
        {
            _log.LogWarning(
                "Ignoring successor CA {Thumb}: the endorsement signature from {Pred} does not verify.",
                thumb, succ.PredecessorThumbprint);
            successor.Dispose();
            return;
        }

        var why = CaEndorsement.CheckSuccessorCert(successor, _now());
        if (why is not null)
        {
            _log.LogWarning("Ignoring successor CA {Thumb}: {Why}.", thumb, why);
            successor.Dispose();
            return;
        }

        // The certificate goes into the machine root store before it joins the pinned set. If the
        // install throws, the set is unchanged and the successor is tried again on the next poll.
        _platform.InstallRoot(successor);
        _trust.Add(successor);
        // State is saved after every learned CA so a restart does not lose it; the active CA is
        // recorded only if it is now pinned.
        SaveState(advert.ActiveCaThumbprint);
        _log.LogWarning(
            "CA rotation: learned successor CA {Thumb}, endorsed by the pinned CA {Pred}. Pinned CAs: {All}",
            thumb, succ.PredecessorThumbprint, string.Join(", ", _trust.Thumbprints));
    }

    private void Prune(CaRotationAdvert advert)
    {
        var listed = advert.TrustedCaThumbprints;
        // The anchor is read once, so a handshake that finishes during the loop cannot change
        // which CA is protected from pruning.
        var anchor = _trust.LastAnchor;

        // No list advertised: nothing to prune.
        if (listed.Count == 0) return;

        // The listed set is only applied when the CA that verified the latest server certificate
        // is part of it; otherwise pruning could remove the CA the server is actually using.
        if (anchor is null || !listed.Contains(anchor, StringComparer.OrdinalIgnoreCase))
        {
            // The pinned set holds CAs the server no longer lists: reset the poll connections so
            // new ones are validated afresh.
            if (_trust.Thumbprints.Any(t => !listed.Contains(t, StringComparer.OrdinalIgnoreCase)))
                _poll.ResetConnections();
            return;
        }

        var anchorSha = anchor;
        foreach (var sha in _trust.Thumbprints.ToList())
        {
            // The anchor is never dropped, even if the list omits it in a later advert.
            if (string.Equals(sha, anchorSha, StringComparison.OrdinalIgnoreCase)) continue;
            if (listed.Contains(sha, StringComparer.OrdinalIgnoreCase)) continue;

            // The pinned set and saved state change before the root store. If RemoveRoot throws,
            // the CA is already untrusted here and only a leftover root store entry remains.
            _trust.Remove(sha);
            SaveState(advert.ActiveCaThumbprint);
            _platform.RemoveRoot(sha);
            _log.LogWarning(
                "CA rotation: dropped retired CA {Thumb}; the server no longer trusts it. Pinned CAs: {All}",
                sha, string.Join(", ", _trust.Thumbprints));
        }
    }

    private async Task RenewAsync(CaRotationAdvert advert, CancellationToken ct)
    {
        // The discard action deletes the newly created key. It runs in the finally block unless
        // the renewal completes, so a refused or rejected renewal leaves no orphaned key.
        var (key, discard) = _platform.CreateClientKey();
        var keepKey = false;
        try
        {
            var csr = EnrollmentClient.BuildCsrPem(key);
            var response = await _poll.RenewCertAsync(csr, ct);
            if (response is null) return;

            var cert = EnrollmentClient.PemToCert(response.ClientCertPem);
            // The returned certificate must carry the public key of the CSR just sent; otherwise
            // it cannot be paired with the private key held here.
            if (!cert.GetRSAPublicKey()!.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(
                    key.ExportSubjectPublicKeyInfo()))
            {
                _log.LogWarning("Renewed certificate is not for this agent's new key; discarding it.");
                return;
            }
            if (!_trust.Cas.Any(ca => ServerCertificateValidator.IsIssuedBy(cert, ca)))
            {
                _log.LogWarning("Renewed certificate was not issued by a pinned CA; discarding it.");
                return;
            }

            // The certificate is installed before the state records its thumbprint. A crash
            // between the two steps leaves the old thumbprint current, and cleanup then removes
            // the new certificate instead.
            var certWithKey = cert.CopyWithPrivateKey(key);
            _platform.InstallClientCert(certWithKey);

            var state = _persistence.TryLoad();
            // Without persisted state the new certificate stays installed but is not used; keepKey
            // stays false, so the finally block runs discard.
            if (state is null) return;
            state.ClientCertThumbprint = certWithKey.Thumbprint.ToLowerInvariant();
            _persistence.Save(state);

            // New connections use the new certificate; the old client is disposed after a delay.
            _poll.SetClientCertificate(certWithKey);
            keepKey = true; // the cert's private key is the agent's long-lived key now
            // Clearing the flag makes the next ApplyAsync remove the certificate this renewal
            // replaced.
            _cleanedUp = false; // a new renewal: the next apply removes the superseded certificate

            _log.LogWarning(
                "CA rotation: client certificate renewed from CA {Ca}; new thumbprint {T}. The old certificate is removed after the next successful poll.",
                response.IssuerCaThumbprint, state.ClientCertThumbprint);
        }
        finally
        {
            if (!keepKey) discard();
        }
    }

    /// <summary>
    /// Remove every client certificate for this agent other than the one recorded as current.
    /// A renewal leaves the superseded certificate in the store.
    /// </summary>
    private void CleanUpSupersededCerts(Guid agentId)
    {
        var state = _persistence.TryLoad();
        // An empty thumbprint would match nothing, so every certificate for this agent would be
        // removed; cleanup is skipped and retried on the next apply.
        if (state is null || state.ClientCertThumbprint.Length == 0) return;
        _platform.RemoveOtherClientCerts(agentId, state.ClientCertThumbprint);
        _cleanedUp = true;
    }

    /// <summary>
    /// Record the active CA in the persisted state once it is pinned. The other pinned CAs are kept.
    /// </summary>
    private void FollowActiveCa(string? activeCa)
    {
        if (string.IsNullOrEmpty(activeCa)) return;
        // This skips a disk write on every poll once the same active CA has been recorded.
        if (string.Equals(_followedActive, activeCa, StringComparison.OrdinalIgnoreCase)) return;
        if (!_trust.Contains(activeCa)) return; // not learned yet; the successor advert will deliver it

        SaveState(activeCa);
        _followedActive = activeCa;
    }

    private void SaveState(string? activeCa)
    {
        var state = _persistence.TryLoad();
        if (state is null) return;
        state.CaThumbprints = _trust.Thumbprints.ToList();
        // The active CA is recorded only if it is pinned. Otherwise the previous value is kept
        // while it is still pinned, and falls back to the first pinned CA once it has been pruned.
        if (activeCa is { Length: > 0 }
            && state.CaThumbprints.Contains(activeCa, StringComparer.OrdinalIgnoreCase))
            state.CaThumbprint = activeCa.ToLowerInvariant();
        else if (!state.CaThumbprints.Contains(state.CaThumbprint) && state.CaThumbprints.Count > 0)
            state.CaThumbprint = state.CaThumbprints[0];
        _persistence.Save(state);
    }
}
