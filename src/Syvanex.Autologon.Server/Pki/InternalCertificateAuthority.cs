using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Pki;

/// <summary>
/// CA state for agents. Built on first use rather than at startup.
///
/// State is a single immutable <see cref="CaSnapshot"/>, swapped atomically. A reader
/// never sees a half-built state.
///
/// Role files on disk:
///   ca.dpapi          the active CA (key included)
///   ca-next.dpapi     the successor CA during a rotation
///   ca-previous.dpapi the previous CA in the overlap phase, kept for trust
///   ca-rotation.dpapi rotation timestamps and actors
///   agent-server.dpapi the agent-facing server certificate, issued by the active CA
/// </summary>
public class InternalCertificateAuthority : IDisposable
{
    private readonly ILogger<InternalCertificateAuthority> _log;
    private readonly string _dataDir;
    private volatile CaSnapshot? _snap;

    private const string CaFileName = "ca.dpapi";
    private const string NextCaFileName = "ca-next.dpapi";
    private const string PreviousCaFileName = "ca-previous.dpapi";
    private const string RotationInfoFileName = "ca-rotation.dpapi";
    private const string AgentServerCertFileName = "agent-server.dpapi";

    private readonly System.Threading.Lock _initLock = new();
    private readonly Dictionary<string, string> _endorsements = [];

    public InternalCertificateAuthority(ILogger<InternalCertificateAuthority> log, IConfiguration config)
    {
        _log = log;
        _dataDir = config["Pki:DataDir"] ?? Path.Combine(AppContext.BaseDirectory, "pki-data");
    }

    public X509Certificate2 CaCert => Snapshot.Active;
    public X509Certificate2 AgentServerCert => Snapshot.AgentServerCert;
    public CaSnapshot Snapshot { get { EnsureInitialized(); return _snap!; } }
    public CaRotationPhase Phase => Snapshot.Phase;

    public void EnsureInitialized()
    {
        // Lock-free fast path. _snap is volatile and only ever assigned a fully built snapshot, so
        // a non-null read is safe to use without the lock.
        if (_snap is not null) return;
        using var scope = _initLock.EnterScope();
        if (_snap is not null) return; // another thread finished while we waited

        _snap = Initialize();
    }

    private CaSnapshot Initialize()
    {
        Directory.CreateDirectory(_dataDir);
        var caPath = Path.Combine(_dataDir, CaFileName);

        X509Certificate2 active;
        if (File.Exists(caPath))
        {
            _log.LogInformation("Loading existing CA from {Path}", caPath);
            active = LoadCa(caPath);
        }
        else
        {
            _log.LogInformation("Generating new root CA (10-year RSA-4096)");
            active = GenerateCa("CN=Syvanex Autologon Manager Internal CA, O=Syvanex");
            SaveProtected(active.Export(X509ContentType.Pfx), caPath);
            _log.LogWarning(
                "CA private key written to {Path}. PROTECT THIS FILE — it is the root of trust for all agents. Consider moving to TPM/HSM in production.",
                caPath);
        }

        // Must run after the active CA is known, because role files are judged against its
        // thumbprint.
        var (next, previous) = RecoverRoleFiles(active);

        _log.LogInformation("CA SHA-256 thumbprint (use in enrollment XML): SHA256:{Thumb}",
            CaEndorsement.Sha256Hex(active));
        if (next is not null)
            _log.LogWarning("CA rotation in flight (introduced): successor SHA256:{T}", CaEndorsement.Sha256Hex(next));
        if (previous is not null)
            _log.LogWarning("CA rotation in flight (overlap): previous CA SHA256:{T} is still trusted until retired",
                CaEndorsement.Sha256Hex(previous));

        var serverPath = Path.Combine(_dataDir, AgentServerCertFileName);
        X509Certificate2 serverCert;
        if (File.Exists(serverPath))
        {
            _log.LogInformation("Loading existing agent-server cert");
            serverCert = LoadProtected(serverPath);
            // Threshold is 30 days against a 2-year lifetime. The check only runs at
            // initialization, so a long-running process is not re-checked.
            var nearExpiry = serverCert.NotAfter.ToUniversalTime() < DateTime.UtcNow.AddDays(30);
            // Catches a crash between switching CA files and re-issuing the server cert during
            // Promote or Rollback.
            var wrongIssuer = !IsIssuedBy(serverCert, active);
            if (nearExpiry || wrongIssuer)
            {
                _log.LogWarning(wrongIssuer
                    ? "Agent-server cert was not issued by the active CA (interrupted CA rotation step?); re-issuing"
                    : "Agent-server cert is near expiry; re-issuing");
                serverCert.Dispose();
                serverCert = IssueAndSaveServerCert(active, serverPath);
            }
        }
        else
        {
            _log.LogInformation("Issuing agent-server cert (SAN=agent.autologon.internal)");
            serverCert = IssueAndSaveServerCert(active, serverPath);
        }

        return new CaSnapshot(active, next, previous, serverCert, LoadInfo());
    }

    // ---- transitions --------------------------------------------------------------

    /// <summary>
    /// Generates a fresh root and stores it as the successor, leaving the signing CA
    /// untouched.
    /// </summary>
    public CaSnapshot StartRotation(string actor)
    {
        using var scope = _initLock.EnterScope();
        // Transitions hold the same lock as first-use initialization. They serialize with each
        // other, and the phase check and the publish see one consistent snapshot.
        var cur = Snapshot;
        Require(cur.Phase == CaRotationPhase.Stable, "A rotation is already in progress.");

        // Three random bytes add six hex characters, so two rotations started on the same UTC day
        // still get distinct subjects.
        var next = GenerateCa(
            $"CN=Syvanex Autologon Manager Internal CA {DateTime.UtcNow:yyyy-MM-dd} {Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant()}, O=Syvanex");
        SaveProtected(next.Export(X509ContentType.Pfx), Path.Combine(_dataDir, NextCaFileName));

        var info = new CaRotationInfo { StartedAtUtc = DateTimeOffset.UtcNow, StartedBy = actor };
        SaveInfo(info);
        // Previous is null because StartRotation is only allowed from Stable.
        return Publish(new CaSnapshot(cur.Active, next, null, cur.AgentServerCert, info));
    }

    /// <summary>
    /// Makes the successor the signing CA; the old one stays trusted as the previous CA
    /// and the agent-server cert is re-issued by the new CA.
    /// </summary>
    public CaSnapshot Promote(string actor)
    {
        using var scope = _initLock.EnterScope();
        var cur = Snapshot;
        Require(cur.Phase == CaRotationPhase.Introduced, "Promote needs a rotation in the 'introduced' phase.");

        var oldCa = cur.Active;
        var newCa = cur.Next!;

        // Order matters for crash recovery. Writing ca-previous first means a crash here leaves it
        // holding a copy of the still-active CA. RecoverRoleFiles removes that copy and the
        // rotation comes back as 'introduced'.
        SaveProtected(oldCa.Export(X509ContentType.Pfx), Path.Combine(_dataDir, PreviousCaFileName));
        // A crash after this line leaves ca-next equal to the new active CA. Recovery deletes it
        // as a duplicate, and ca-previous alone puts the state in 'overlap'.
        SaveProtected(newCa.Export(X509ContentType.Pfx), Path.Combine(_dataDir, CaFileName));
        DeleteWiped(Path.Combine(_dataDir, NextCaFileName));

        // The server cert is re-issued only after the CA files are switched. If the process dies
        // before this, Initialize sees a cert not issued by the active CA and re-issues it.
        var refreshedServer = IssueAndSaveServerCert(newCa, Path.Combine(_dataDir, AgentServerCertFileName));

        var info = new CaRotationInfo
        {
            StartedAtUtc = cur.Info.StartedAtUtc,
            StartedBy = cur.Info.StartedBy,
            PromotedAtUtc = DateTimeOffset.UtcNow,
            PromotedBy = actor
        };
        SaveInfo(info);
        // The old CA moves into Previous, so it stays trusted and can endorse the new one during
        // overlap.
        return Publish(new CaSnapshot(newCa, null, oldCa, refreshedServer, info));
    }

    /// <summary>Exact inverse of Promote: the old CA signs again and the new one is just a successor.</summary>
    public CaSnapshot Rollback(string actor)
    {
        using var scope = _initLock.EnterScope();
        var cur = Snapshot;
        Require(cur.Phase == CaRotationPhase.Overlap, "Rollback needs a rotation in the 'overlap' phase.");

        var newCa = cur.Active;
        var oldCa = cur.Previous!;

        // Mirrors Promote in reverse. A crash here leaves ca-next equal to the active (new) CA,
        // which recovery removes, so the state stays in 'overlap'.
        SaveProtected(newCa.Export(X509ContentType.Pfx), Path.Combine(_dataDir, NextCaFileName));
        // After this line ca-previous duplicates the active (old) CA, so recovery drops it and
        // ca-next alone restores the 'introduced' phase.
        SaveProtected(oldCa.Export(X509ContentType.Pfx), Path.Combine(_dataDir, CaFileName));
        DeleteWiped(Path.Combine(_dataDir, PreviousCaFileName));

        var refreshedServer = IssueAndSaveServerCert(oldCa, Path.Combine(_dataDir, AgentServerCertFileName));

        // The promotion fields are dropped, so the info again describes an unpromoted rotation.
        var info = new CaRotationInfo { StartedAtUtc = cur.Info.StartedAtUtc, StartedBy = cur.Info.StartedBy };
        SaveInfo(info);
        return Publish(new CaSnapshot(oldCa, newCa, null, refreshedServer, info));
    }

    /// <summary>Backs out of an introduction that has not been promoted yet.</summary>
    public CaSnapshot CancelRotation(string actor)
    {
        using var scope = _initLock.EnterScope();
        var cur = Snapshot;
        Require(cur.Phase == CaRotationPhase.Introduced, "Cancel needs a rotation in the 'introduced' phase.");

        // The role file goes first. If deleting the info file then fails, only timestamps are left
        // behind, and LoadInfo tolerates that.
        DeleteWiped(Path.Combine(_dataDir, NextCaFileName));
        DeleteWiped(Path.Combine(_dataDir, RotationInfoFileName));
        // An empty info object matches the deleted info file on disk.
        return Publish(new CaSnapshot(cur.Active, null, null, cur.AgentServerCert, new CaRotationInfo()));
    }

    /// <summary>Closes the overlap window once no agent still depends on the old CA.</summary>
    public CaSnapshot Retire(string actor)
    {
        using var scope = _initLock.EnterScope();
        var cur = Snapshot;
        Require(cur.Phase == CaRotationPhase.Overlap, "Retire needs a rotation in the 'overlap' phase.");

        DeleteWiped(Path.Combine(_dataDir, PreviousCaFileName));
        DeleteWiped(Path.Combine(_dataDir, RotationInfoFileName));
        return Publish(new CaSnapshot(cur.Active, null, null, cur.AgentServerCert, new CaRotationInfo()));
    }

    private CaSnapshot Publish(CaSnapshot snap)
    {
        // Endorsements are keyed by thumbprints of CAs that may have just left their roles. The
        // cache is emptied before the new snapshot is visible, so no stale entry is served for it.
        lock (_endorsements) _endorsements.Clear();
        _snap = snap;
        return snap;
    }

    private static void Require(bool ok, string message)
    {
        if (!ok) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// What an agent that pins to <paramref name="pinnedThumbprint"/> should be told about
    /// a rotation in progress. Null unless a rotation is running and the agent's pin is the
    /// predecessor of that rotation.
    ///
    /// In <see cref="CaRotationPhase.Introduced"/> the active CA endorses the successor;
    /// in <see cref="CaRotationPhase.Overlap"/> the previous CA endorses the now active one.
    /// </summary>
    public CaSuccessor? GetSuccessorFor(string pinnedThumbprint)
    {
        var snap = Snapshot;
        // Maps the phase to a predecessor and successor pair. Stable, or any phase without both
        // certs, yields nulls and so no successor.
        var (predecessor, successor) = snap.Phase switch
        {
            CaRotationPhase.Introduced => (snap.Active, snap.Next),
            CaRotationPhase.Overlap => (snap.Previous, snap.Active),
            _ => (null, null),
        };
        if (predecessor is null || successor is null) return null;

        var preThumb = CaEndorsement.Sha256Hex(predecessor);
        // An endorsement means "this specific CA signed this specific CA"; it is only
        // offered to an agent that pins that predecessor.
        if (!string.Equals(preThumb, pinnedThumbprint, StringComparison.OrdinalIgnoreCase)) return null;

        // The key covers both ends, so the same predecessor endorsing a different successor never
        // reuses a cached signature.
        var cacheKey = preThumb + "|" + CaEndorsement.Sha256Hex(successor);
        string endorsement;
        // The signature is computed under the lock, so concurrent callers sign a given pair at
        // most once per snapshot.
        lock (_endorsements)
        {
            if (!_endorsements.TryGetValue(cacheKey, out endorsement!))
                _endorsements[cacheKey] = endorsement = CaEndorsement.Sign(predecessor, successor);
        }
        return new CaSuccessor
        {
            CertPem = successor.ExportCertificatePem(),
            PredecessorCertPem = predecessor.ExportCertificatePem(),
            PredecessorThumbprint = preThumb,
            Endorsement = endorsement
        };
    }

    /// <summary>What to advertise with no particular agent in mind; null when no rotation is running.</summary>
    public CaSuccessor? GetAdvertisedSuccessor()
    {
        var snap = Snapshot;
        var successor = snap.Phase switch
        {
            CaRotationPhase.Introduced => GetSuccessorFor(CaEndorsement.Sha256Hex(snap.Active)),
            CaRotationPhase.Overlap => GetSuccessorFor(CaEndorsement.Sha256Hex(snap.Previous!)),
            _ => null,
        };
        if (successor is null) return null;
        // The advertised form leaves out PredecessorCertPem and carries only the thumbprint of the
        // predecessor.
        return new CaSuccessor
        {
            CertPem = successor.CertPem,
            PredecessorThumbprint = successor.PredecessorThumbprint,
            Endorsement = successor.Endorsement
        };
    }

    /// <summary>
    /// Loads the successor and previous role files that survived a restart. A role file
    /// that duplicates the active CA is left over from an interrupted rotation step and is
    /// removed. If both files hold different CAs, the successor is ignored.
    /// </summary>
    private (X509Certificate2? next, X509Certificate2? previous) RecoverRoleFiles(X509Certificate2 active)
    {
        var activeThumb = CaEndorsement.Sha256Hex(active);
        var next = TryLoadRoleFile(NextCaFileName, activeThumb);
        var previous = TryLoadRoleFile(PreviousCaFileName, activeThumb);

        // A crash in any single Promote or Rollback step leaves at most one distinct role file
        // besides the active CA, so both cannot be explained that way. Previous is kept because it
        // may still anchor agents.
        if (next is not null && previous is not null)
        {
            _log.LogError("Both ca-next and ca-previous exist with different CAs; this cannot result from a crash. Ignoring the successor.");
            next.Dispose();
            next = null;
        }

        return (next, previous);
    }

    private static X509Certificate2 GenerateCa(string subject)
    {
        using var rsa = RSA.Create(4096);
        var req = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // pathLengthConstraint 0 means this CA may only issue end-entity certificates, never
        // intermediate CAs.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        // notBefore is one day in the past, so the certificate is already valid on a machine whose
        // clock runs somewhat behind. Example: created at 12:00 UTC, it is valid from 12:00 the
        // previous day for 10 years.
        return req.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
    }

    private static X509Certificate2 IssueAndSaveServerCert(X509Certificate2 issuer, string path)
    {
        var cert = IssueAgentServerCert(issuer);
        SaveProtected(cert.Export(X509ContentType.Pfx), path);
        // The argument is disposed inside ReloadForSchannel, so only the returned instance may be
        // used.
        return ReloadForSchannel(cert);
    }

    private static X509Certificate2 IssueAgentServerCert(X509Certificate2 issuer)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest(
            "CN=agent.autologon.internal, O=Syvanex",
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Only serverAuth is set. SignAgentCsr gives agents clientAuth only, so the two kinds of
        // certificate cannot stand in for each other.
        var eku = new OidCollection { new("1.3.6.1.5.5.7.3.1") }; // serverAuth
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(eku, false));

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("agent.autologon.internal");
        req.CertificateExtensions.Add(san.Build(false));

        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        AddAuthorityKeyId(req, issuer);

        // 16 random bytes (128 bits) make serial collisions between issued certs practically
        // impossible without keeping a counter.
        var serial = new byte[16];
        RandomNumberGenerator.Fill(serial);

        var now = DateTimeOffset.UtcNow;
        using var certOnlyPublicKey = req.Create(
            issuer.SubjectName,
            CaGenerator(issuer),
            now.AddDays(-1), now.AddYears(2), serial);
        // The request was signed with a public-only certificate, so the private key must be
        // attached here. The rsa object is disposed when this method returns.
        return certOnlyPublicKey.CopyWithPrivateKey(rsa);
    }

    /// <summary>
    /// Signs an agent-provided CSR, using the CA and extensions the server controls.
    /// Only the public key is taken from the CSR - its requested subject and extensions
    /// are ignored, so an agent can never choose its own identity or get TLS-server EKU.
    /// </summary>
    public X509Certificate2 SignAgentCsr(string csrPem, Guid agentId)
    {
        // The snapshot is read once, so a concurrent Promote cannot mix two CAs within one
        // signature.
        var ca = Snapshot.Active;
        var csr = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256);
        // GetRSAPublicKey returns null for non-RSA keys such as ECDSA, so those are rejected by
        // the same check.
        using (var pub = csr.PublicKey.GetRSAPublicKey())
        {
            if (pub is null || pub.KeySize < 2048)
                throw new CryptographicException("CSR key must be RSA of at least 2048 bits");
        }

        // The subject comes only from agentId, not from the CSR.
        var req = new CertificateRequest(
            new X500DistinguishedName($"CN=Syvanex Autologon Manager Agent {agentId}, O=Syvanex"),
            csr.PublicKey,
            HashAlgorithmName.SHA256);

        var eku = new OidCollection { new("1.3.6.1.5.5.7.3.2") }; // clientAuth
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(eku, false));
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        AddAuthorityKeyId(req, ca);

        var serial = new byte[16];
        RandomNumberGenerator.Fill(serial);
        var now = DateTimeOffset.UtcNow;
        return req.Create(ca.SubjectName, CaGenerator(ca), now.AddDays(-1), now.AddYears(2), serial);
    }

    private static void AddAuthorityKeyId(CertificateRequest req, X509Certificate2 issuer)
    {
        // An Authority Key Identifier can only be derived when the issuer carries a Subject Key
        // Identifier. CAs made by GenerateCa always do.
        if (issuer.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Any())
            req.CertificateExtensions.Add(
                X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
    }

    private static X509SignatureGenerator CaGenerator(X509Certificate2 ca)
    {
        var rsa = ca.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("CA certificate has no RSA private key");
        return X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Does the chain for <paramref name="cert"/> end at <paramref name="ca"/> itself?
    /// </summary>
    public static bool IsIssuedBy(X509Certificate2 cert, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        // CustomRootTrust with only the given CA means the machine's own trust store never takes
        // part in the decision.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert);
    }

    /// <summary>
    /// Which of <paramref name="trusted"/>, if any, anchors the chain of this certificate?
    /// Returns the SHA-256 thumbprint of the chain's root, or null if no chain builds.
    /// </summary>
    public static string? AnchorThumbprint(X509Certificate2 cert, IReadOnlyList<X509Certificate2> trusted)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        foreach (var t in trusted) chain.ChainPolicy.CustomTrustStore.Add(t);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // The last chain element is the root, which must be one of the trusted certs for Build to
        // succeed.
        if (!chain.Build(cert) || chain.ChainElements.Count == 0) return null;
        return CaEndorsement.Sha256Hex(chain.ChainElements[^1].Certificate);
    }

    public string GetCaCertPem() => CaCert.ExportCertificatePem();

    private static void SaveProtected(byte[] pfxBytes, string path)
    {
        // DPAPI on Windows (machine scope, no password); other platforms store the bytes as they are.
        var bytes = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ProtectedData.Protect(pfxBytes, null, DataProtectionScope.LocalMachine)
            : pfxBytes;
        // The temporary file sits in the same directory as the target, so the move is a rename on
        // the same volume.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // Rename over the target so a crash never leaves a truncated file in its place.
        File.Move(tmp, path, overwrite: true);
    }

    private CaRotationInfo LoadInfo()
    {
        var path = Path.Combine(_dataDir, RotationInfoFileName);
        try
        {
            if (!File.Exists(path)) return new CaRotationInfo();
            return JsonSerializer.Deserialize<CaRotationInfo>(ReadProtected(path)) ?? new CaRotationInfo();
        }
        catch (Exception ex)
        {
            // Informational only - a lost timestamp must never cost us the CAs themselves.
            _log.LogWarning(ex, "Could not read {File}; rotation timestamps unavailable", RotationInfoFileName);
            return new CaRotationInfo();
        }
    }

    private void SaveInfo(CaRotationInfo info)
        => SaveProtected(JsonSerializer.SerializeToUtf8Bytes(info), Path.Combine(_dataDir, RotationInfoFileName));

    /// <summary>
    /// Overwrites the file with random bytes before deleting it.
    /// </summary>
    private static void DeleteWiped(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var length = new FileInfo(path).Length;
            // Scrub length is capped at int.MaxValue bytes, so any larger file would only be
            // partly overwritten.
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes((int)Math.Min(length, int.MaxValue)));
        }
        catch
        {
            // Best-effort: a failure to scrub never blocks the deletion.
        }
        File.Delete(path); // still removed even if the scrub above could not happen
    }

    private static X509Certificate2 ReloadForSchannel(X509Certificate2 ephemeral)
    {
        // Round-trips through PFX so the key is re-imported into the machine key set and
        // persisted, rather than staying as the ephemeral in-memory key.
        var pfx = ephemeral.Export(X509ContentType.Pfx);
        ephemeral.Dispose();
        return X509CertificateLoader.LoadPkcs12(pfx, null,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
    }

    private static byte[] ReadProtected(string path)
    {
        var raw = File.ReadAllBytes(path);
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ProtectedData.Unprotect(raw, null, DataProtectionScope.LocalMachine)
            : raw;
    }

    private static X509Certificate2 LoadProtected(string path)
        => X509CertificateLoader.LoadPkcs12(ReadProtected(path), null,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

    /// <summary>
    /// CA keys load with EphemeralKeySet, so they are not written to a key container on disk.
    /// Exportable is needed because transitions re-export the CA as PFX.
    /// </summary>
    private static X509Certificate2 LoadCa(string path)
        => X509CertificateLoader.LoadPkcs12(ReadProtected(path), null,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);

    public void Dispose()
    {
        var snap = _snap;
        if (snap is null) return;
        snap.Active.Dispose();
        snap.Next?.Dispose();
        snap.Previous?.Dispose();
        snap.AgentServerCert.Dispose();
    }

    /// <summary>
    /// Loads a role file; a copy of the active CA is removed instead of returned
    /// (see <see cref="RecoverRoleFiles"/>).
    /// </summary>
    private X509Certificate2? TryLoadRoleFile(string name, string activeThumb)
    {
        var path = Path.Combine(_dataDir, name);
        if (!File.Exists(path)) return null;
        try
        {
            var cert = LoadCa(path);
            // Both sides come from Sha256Hex, so an ordinal comparison of the strings is enough.
            if (CaEndorsement.Sha256Hex(cert) != activeThumb) return cert;

            _log.LogWarning("Removing {File}: duplicate of the active CA left by an interrupted rotation step", name);
            cert.Dispose();
            // Only a copy of the active CA is removed here. A file that differs is returned, and
            // one that cannot be read is kept on disk but ignored.
            DeleteWiped(path);
            return null;
        }
        catch (Exception ex)
        {
            // A file we cannot read is simply not usable - and never a source of trust.
            _log.LogError(ex, "Could not load {File}; ignoring it (a CA we cannot read is never trusted)", name);
            return null;
        }
    }
}
