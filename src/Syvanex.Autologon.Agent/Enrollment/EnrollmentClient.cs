using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Agent.Security;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Enrollment;

/// <summary>
/// One-shot first-contact with the management server: generate a machine RSA
/// key, ask the server to sign a CSR using the install token, then install the
/// returned CA cert + client cert.
///
/// The server's CA is fetched first and checked against the thumbprint pinned
/// in the XML; the connection that carries the token is then TLS-validated
/// against that CA, so the token is never sent to an impostor.
/// </summary>
public sealed class EnrollmentClient
{
    private readonly ILogger<EnrollmentClient> _log;
    private readonly MachineAuthorizationProvider _machineAuth;

    public EnrollmentClient(ILogger<EnrollmentClient> log, MachineAuthorizationProvider machineAuth)
    {
        _log = log;
        _machineAuth = machineAuth;
    }

    public async Task<EnrollmentResult> EnrollAsync(EnrollmentXml xml, CancellationToken ct)
    {
        _log.LogInformation("Starting enrollment with {Server}:{EnrollPort} (will poll on :{AgentPort} after)", xml.ServerAddress, xml.EnrollPort, xml.AgentPort);

        (RSACng rsa, string keyName) = CreateMachineKey();
        _log.LogDebug("Generated machine RSA-2048 key '{KeyName}'", keyName);

        // If anything below fails, drop the half-made key so a retry starts
        // clean rather than accumulating orphans in the keystore.
        try
        {
            MachineAuthorization machineAuth = _machineAuth.Prepare(xml.ServerAddress);

            string csrPem = BuildCsrPem(rsa);

            var request = new EnrollmentRequest
            {
                InstallToken = xml.InstallToken,
                CsrPem = csrPem,
                AgentHostname = Environment.MachineName,
                ClaimedMachineSid = machineAuth.ClaimedMachineSid,
            };

            using X509Certificate2 caCert = await FetchAndPinCaAsync(xml, ct);

            EnrollmentResponse response = await CallEnrollEndpointAsync(xml, caCert, request, machineAuth, ct);

            _log.LogInformation("Enrollment accepted. AgentId={Id}", response.AgentId);

            using X509Certificate2 returnedCa = PemToCert(response.CaCertPem);
            // The CA in the response must be the same one that was pinned and used to validate
            // this TLS connection; the thumbprint is compared as an exact string, so both sides
            // come from the same Sha256Thumbprint helper.
            string returnedFingerprint = ServerCertificateValidator.Sha256Thumbprint(returnedCa);
            string existingFingerprint = ServerCertificateValidator.Sha256Thumbprint(caCert);
            if (!string.Equals(returnedFingerprint, existingFingerprint, StringComparison.Ordinal))
            {
                throw new SecurityException($"CA cert thumbprint mismatch: expected {existingFingerprint}, got {returnedFingerprint}");
            }

            InstallCaCert(returnedCa);

            // CopyWithPrivateKey returns a new certificate that carries the machine key, and that
            // is the one installed and handed back; the parsed copy without the key is never
            // disposed here.
            X509Certificate2 clientCert = PemToCert(response.ClientCertPem).CopyWithPrivateKey(rsa);
            InstallClientCert(clientCert);

            var state = new PersistedAgentState
            {
                AgentId = response.AgentId,
                ServerAddress = xml.ServerAddress,
                AgentPort = xml.AgentPort,
                ClientCertThumbprint = clientCert.Thumbprint.ToLowerInvariant(),
                CaThumbprint = existingFingerprint,
                CaThumbprints = [existingFingerprint],
                EnrolledAt = DateTimeOffset.UtcNow,
            };

            StoredConfig initialStore = BuildInitialStore(response);

            _log.LogInformation("Enrollment complete. Client cert thumbprint: {T}", state.ClientCertThumbprint);
            return new EnrollmentResult { State = state, ClientCert = clientCert, InitialStore = initialStore };
        }
        catch
        {
            // Only the CNG key is removed; if the failure came after InstallCaCert or
            // InstallClientCert, those store entries stay where they are.
            TryDeleteKey(keyName);
            throw;
        }
    }

    /// <summary>
    /// Fetches the PEM CA cert from the unauthenticated trust endpoint and
    /// confirms it matches the thumbprint pinned in the XML (or is endorsed by
    /// the pinned CA) before any other use of it. The fetch itself cannot
    /// validate TLS yet; the pin check is what makes its result trustworthy,
    /// and nothing secret is sent over this connection.
    /// </summary>
    private async Task<X509Certificate2> FetchAndPinCaAsync(EnrollmentXml xml, CancellationToken ct)
    {
        var bootstrapHandler = new HttpClientHandler();
        // Accepting any certificate is limited to this client, which only fetches public CA
        // material; the install token is never sent through it.
        bootstrapHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        using HttpClient http = NewClient(bootstrapHandler, xml);

        using HttpResponseMessage caResponse = await http.GetAsync("/api/agent/enroll/ca", ct);
        // A 404 means the server predates this endpoint, not that enrollment
        // can proceed. Don't fall back to trust-on-first-use: an attacker on
        // the path could downgrade enrollment just by returning 404 themselves.
        if (caResponse.StatusCode == HttpStatusCode.NotFound)
        {
            throw new SecurityException(
                $"The server at {xml.ServerAddress}:{xml.EnrollPort} does not serve " +
                $"/api/agent/enroll/ca, so this agent cannot verify who it is talking to " +
                $"before sending the install token. Upgrade the management server, then " +
                $"re-run enrollment. (Enrollment deliberately fails rather than falling " +
                $"back to an unvalidated connection — an attacker on the path could " +
                $"otherwise force that fallback by returning 404 themselves.)");
        }
        caResponse.EnsureSuccessStatusCode();

        string caPem = await caResponse.Content.ReadAsStringAsync(ct);

        X509Certificate2 caCert;
        try
        {
            caCert = PemToCert(caPem);
        }
        catch (Exception ex)
        {
            throw new SecurityException("The enrollment trust endpoint did not return a parsable certificate.", ex);
        }

        string thumbprint = ServerCertificateValidator.Sha256Thumbprint(caCert);
        // An ordinal comparison means the pinned value in the XML must match Sha256Thumbprint's
        // output exactly, including letter case and separators.
        if (!string.Equals(thumbprint, xml.CaThumbprint, StringComparison.Ordinal))
        {
            // The served root isn't the pinned one — but the pinned one may
            // have rotated since this XML was generated. A bounded lookup
            // (does the CA I pinned endorse a newer CA, i.e. is the newer one
            // correctly signed by my own pinned CA) can rescue a legitimate
            // rotation without weakening first-contact pinning: the XML's
            // host still can't forge that signature, since only a genuine
            // server holds the pinned CA's key.
            X509Certificate2? successor = await TryEndorsedSuccessorAsync(http, xml, ct);
            // The served root is disposed whether or not a successor is found, so from here on
            // caCert refers either to the successor or to nothing.
            caCert.Dispose();
            if (successor is null)
            {
                throw new SecurityException(
                    $"CA cert thumbprint mismatch: the enrollment XML pins {xml.CaThumbprint} but " +
                    $"{xml.ServerAddress}:{xml.EnrollPort} presented {thumbprint}. No install token was " +
                    $"sent. Either the enrollment package is for a different server, or something " +
                    $"is intercepting the connection (or the CA was rotated and the old one retired: generate a new enrollment package).");
            }

            caCert = successor;
            thumbprint = ServerCertificateValidator.Sha256Thumbprint(caCert);
            _log.LogInformation("The server rotated its CA; the pinned CA {Old} endorses the new one ({New}).", xml.CaThumbprint, thumbprint);
        }

        _log.LogInformation("Server CA pinned (SHA-256 {Thumb}); enrolling over a validated connection", thumbprint);
        return caCert;
    }

    /// <summary>
    /// Asks the server whether the CA thumbprint pinned in <paramref name="xml"/>
    /// endorses a newer one (see <see cref="CaEndorsement"/>). Only a successor
    /// correctly signed by the pinned CA's own key — the very key the XML
    /// vouched for — and valid as of now is accepted; otherwise null.
    /// </summary>
    private async Task<X509Certificate2?> TryEndorsedSuccessorAsync(HttpClient http, EnrollmentXml xml, CancellationToken ct)
    {
        // Only the listed exception types become null, which the caller reports as a pin mismatch;
        // any other exception, including cancellation, propagates.
        try
        {
            using HttpResponseMessage response = await http.GetAsync(
                $"/api/agent/enroll/ca-successor?from={xml.CaThumbprint}", ct);

            // Every non-success status is handled the same way, so a server with no successor and
            // a server without this lookup give the same result.
            if (!response.IsSuccessStatusCode)
            {
                // No successor on record, or the server doesn't offer the
                // lookup: the caller reports the mismatch.
                return null;
            }

            CaSuccessor? successor = await response.Content.ReadFromJsonAsync<CaSuccessor>(ct);
            if (successor is null)
            {
                return null;
            }

            // The successor is accepted only if TryVerifyForPin passes against the pinned
            // thumbprint at the current time; the unverified JSON is never returned.
            return CaEndorsement.TryVerifyForPin(successor, xml.CaThumbprint, DateTimeOffset.UtcNow, out X509Certificate2 verified)
                ? verified
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or FormatException
                                         or CryptographicException or System.Text.Json.JsonException)
        {
            _log.LogWarning(ex, "Could not obtain an endorsed successor CA");
            return null;
        }
    }

    private static async Task<EnrollmentResponse> CallEnrollEndpointAsync(
        EnrollmentXml xml, X509Certificate2 caCert, EnrollmentRequest request,
        MachineAuthorization machineAuth, CancellationToken ct)
    {
        // Validate the server against the freshly pinned CA.
        var handler = new HttpClientHandler();
        // From here on, the server is trusted only through the pinned or endorsed CA, so this
        // connection is the one that may carry the install token and the Authorization header.
        handler.ServerCertificateCustomValidationCallback =
            (_message, cert, _chain, _errors) => Security.ServerCertificateValidator.IsTrustedServerCert(cert, caCert);

        using HttpClient http = NewClient(handler, xml);

        using var message = new HttpRequestMessage(HttpMethod.Post, "/api/agent/enroll")
        {
            Content = JsonContent.Create(request),
        };

        // The header is sent only when Prepare produced one; if it is null, the request goes out
        // with the token alone.
        string? authorization = machineAuth.AuthorizationHeader;
        if (authorization is not null)
        {
            message.Headers.TryAddWithoutValidation("Authorization", authorization);
        }

        using HttpResponseMessage response = await http.SendAsync(message, ct);
        response.EnsureSuccessStatusCode();

        // A body that deserialises to null, such as the JSON literal null, becomes
        // InvalidDataException, which the loop treats as transient.
        return await response.Content.ReadFromJsonAsync<EnrollmentResponse>(cancellationToken: ct)
            ?? throw new InvalidDataException("Empty enrollment response");
    }

    private static HttpClient NewClient(HttpClientHandler handler, EnrollmentXml xml)
    {
        return new HttpClient(handler)
        {
            BaseAddress = new Uri($"https://{xml.ServerAddress}:{xml.EnrollPort}"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    internal static (RSACng Rsa, string KeyName) CreateMachineKey()
    {
        // A new GUID per attempt gives each key a unique name, so a retry never collides with a
        // key left behind by an earlier one.
        string keyName = $"SyvanexAutologonAgent-{Guid.NewGuid():N}";
        var creation = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyUsage = CngKeyUsages.AllUsages,
            ExportPolicy = CngExportPolicies.None,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
        };
        // CNG reads the Length property as a 4-byte integer in native byte order, so this asks for
        // 2048-bit RSA.
        creation.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));

        CngKey key = CngKey.Create(CngAlgorithm.Rsa, keyName, creation);
        return (new RSACng(key), keyName);
    }

    internal static void TryDeleteKey(string keyName)
    {
        try
        {
            // MachineKey must match the option used in CreateMachineKey; otherwise the key would
            // be looked up in the per-user store and not be found.
            if (CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
            {
                using CngKey key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);
                key.Delete();
            }
        }
        catch
        {
            // best-effort orphan cleanup; the caller's original exception is what matters
        }
    }

    internal static string BuildCsrPem(RSA rsa)
    {
        var csr = new CertificateRequest(
            $"CN={Environment.MachineName}",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        byte[] der = csr.CreateSigningRequest();
        string b64 = Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks);
        return $"-----BEGIN CERTIFICATE REQUEST-----\n{b64}\n-----END CERTIFICATE REQUEST-----";
    }

    /// <summary>Parses a PEM cert into an <see cref="X509Certificate2"/>.</summary>
    internal static X509Certificate2 PemToCert(string pem)
    {
        // Header and footer lines are dropped by their leading dashes, and the base64 lines are
        // joined. A trailing '\r' from CRLF text stays inside a line, where FromBase64String
        // ignores it as whitespace. Only the first certificate in the PEM is used.
        string der64 = string.Concat(pem.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(l => !l.StartsWith("-----")));
        return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(der64));
    }

    internal static void InstallCaCert(X509Certificate2 cert)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        // Contains compares certificates, so re-enrolling with the same CA does not add a
        // duplicate to the machine Root store.
        if (!store.Certificates.Contains(cert))
        {
            store.Add(cert);
        }
    }

    internal static void InstallClientCert(X509Certificate2 cert)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        // Adding the client certificate again is not guarded; each successful enrollment adds its
        // own certificate with its own key.
        store.Add(cert);
    }

    internal static StoredConfig BuildInitialStore(EnrollmentResponse response)
    {
        ConfigBody? b = response.InitialConfig;
        if (b is null)
        {
            // Without an initial configuration, only the poll interval is stored and every other
            // setting stays at its default.
            return new StoredConfig { PollIntervalSeconds = response.PollIntervalSeconds };
        }

        return new StoredConfig
        {
            PollIntervalSeconds = response.PollIntervalSeconds,
            Credential = b.Credential is null ? null : new StoredCredential
            {
                Type = b.Credential.Type.ToString(),
                Username = b.Credential.Username,
                Domain = b.Credential.Domain,
                Password = b.Credential.Password,
            },
            AutoLogon = b.AutoLogon,
            AutoUnlock = b.AutoUnlock,
            ScheduledLogon = b.ScheduledLogon,
            LogonSchedule = b.LogonSchedule,
            AutoRelogon = b.AutoRelogon,
            LockAfterLogon = b.LockAfterLogon,
            CloseProgramsBeforeLogoff = b.CloseProgramsBeforeLogoff,
            SuppressNativeAutoLogon = b.SuppressNativeAutoLogon,
            HandleLegalNotice = b.HandleLegalNotice,
            HandleCtrlAltDel = b.HandleCtrlAltDel,
            RotationEnabled = b.RotationEnabled,
            RotationSchedule = b.RotationSchedule,
            ScheduleJson = b.ScheduleJson,
            Diagnostics = b.Diagnostics,
            LastRotatedAt = b.LastRotatedAt,
        };
    }
}
