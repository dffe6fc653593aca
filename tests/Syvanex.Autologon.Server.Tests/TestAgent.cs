/*
 * Simulates one enrolled agent against the test server. EnrollAsync creates an RSA key, posts a
 * CSR with an install token to the enrol port, then joins the returned client certificate to that
 * key. The constructor then builds an agent-port HttpClient that presents this certificate. That
 * client accepts the server's certificate only if it chains to a root in Trust, which starts with
 * the CA from the enrolment response. The static helpers create install tokens through the admin
 * API and switch on workgroup enrolment in the database, so tests can set up enrolment before
 * calling EnrollAsync.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>
/// Plays an agent against the running server as the agent's EnrollmentClient and AgentPollClient do:
/// its own RSA key and CSR, <c>POST /api/agent/enroll</c> on the enrol port with an install token, then
/// the signed certificate for mTLS on the agent port, trusting only the CAs the server handed out.
/// </summary>
internal sealed class TestAgent : IDisposable
{
    private readonly ServerFixture _server;

    private TestAgent(ServerFixture server, EnrollmentResponse enrollment, X509Certificate2 certificate)
    {
        // _server must be assigned before UseCertificate, which reads _server.AgentUri for the
        // client's base address.
        _server = server;
        Enrollment = enrollment;
        // Trust is filled before the client exists. The validation callback reads Trust on each
        // handshake, so CAs added later also count for the existing client.
        Trust.Add(X509Certificate2.CreateFromPem(enrollment.CaCertPem));
        UseCertificate(certificate);
    }

    public EnrollmentResponse Enrollment { get; }
    public Guid Id => Enrollment.AgentId;
    public X509Certificate2 Certificate { get; private set; } = null!;
    /// <summary>CAs the agent accepts the agent port's server certificate from.</summary>
    public X509Certificate2Collection Trust { get; } = new();
    /// <summary>Agent port client presenting <see cref="Certificate"/>.</summary>
    public HttpClient Http { get; private set; } = null!;

    public static async Task<TestAgent> EnrollAsync(ServerFixture server, string installToken, string hostname)
    {
        // The key is not disposed here because it becomes the private key of the certificate copy
        // handed to the agent.
        var key = RSA.Create(2048);
        using var response = await PostEnrollAsync(server, installToken, hostname, Csr(key));
        var body = await response.Content.ReadAsStringAsync();
        // The body is read before the assertion so a failed enrolment reports both the status code
        // and the server's message.
        Assert.True(response.IsSuccessStatusCode, $"enrol {hostname}: {(int)response.StatusCode} {body}");
        var enrollment = JsonSerializer.Deserialize<EnrollmentResponse>(body, JsonSerializerOptions.Web)!;
        // The PEM holds only the public certificate. CopyWithPrivateKey returns a new certificate
        // joined to the key, so this key-less one can be disposed.
        using var cert = X509Certificate2.CreateFromPem(enrollment.ClientCertPem);
        return new TestAgent(server, enrollment, cert.CopyWithPrivateKey(key));
    }

    /// <summary>
    /// Exposed separately so tests can send any CSR text or Authorization header and inspect the
    /// raw response instead of asserting success.
    /// </summary>
    public static async Task<HttpResponseMessage> PostEnrollAsync(
        ServerFixture server, string installToken, string hostname, string csrPem, string? authorization = null)
    {
        using var http = server.CreateClient(server.EnrollUri);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/agent/enroll")
        {
            Content = JsonContent.Create(new EnrollmentRequest { InstallToken = installToken, CsrPem = csrPem, AgentHostname = hostname }),
        };
        // TryAddWithoutValidation sends the header value as given, even when it is not a
        // well-formed credential.
        if (authorization is not null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
        return await http.SendAsync(request);
    }

    /// <summary>
    /// The subject is always CN=test-agent. RSA keys are signed with PKCS#1 v1.5 padding, and any
    /// key that is neither RSA nor ECDsa throws ArgumentException naming its type.
    /// </summary>
    public static string Csr(AsymmetricAlgorithm key) => (key switch
    {
        RSA rsa => new CertificateRequest("CN=test-agent", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
        ECDsa ec => new CertificateRequest("CN=test-agent", ec, HashAlgorithmName.SHA256),
        _ => throw new ArgumentException(key.GetType().Name),
    }).CreateSigningRequestPem();

    /// <summary>An install token for the default group, made through the admin API.</summary>
    public static async Task<(Guid Id, string Token)> CreateTokenAsync(ServerFixture server, int countCap = 1, bool requireApproval = false)
    {
        using var admin = server.CreateAdminClient();
        var groups = await admin.GetFromJsonAsync<JsonElement>("api/admin/groups");
        // First throws if no group has isDefault set to true.
        var group = groups.EnumerateArray().First(g => g.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetGuid();
        using var response = await admin.PostAsJsonAsync("api/admin/tokens",
            new { groupId = group, countCap, requireAdminApproval = requireApproval });
        // EnsureSuccessStatusCode throws on a non-2xx status before the body is parsed.
        var created = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        return (created.GetProperty("id").GetGuid(), created.GetProperty("token").GetString()!);
    }

    /// <summary>Turns on workgroup enrolment (Settings → Security) in the server's database; it is read per request.</summary>
    public static async Task AllowWorkgroupEnrollmentAsync(ServerFixture server)
    {
        await using var db = server.NewDbContext();
        // If the settings table is empty, a new row is added and then updated, so the call works
        // on a fresh database.
        var row = db.SecuritySettings.FirstOrDefault() ?? db.SecuritySettings.Add(new()).Entity;
        row.AllowWorkgroupEnrollment = true;
        await db.SaveChangesAsync();
    }

    /// <summary>Presents <paramref name="certificate"/> on new agent-port connections.</summary>
    public void UseCertificate(X509Certificate2 certificate)
    {
        // Http is null on the first call from the constructor; on later calls the previous client
        // and its handler are disposed first.
        Http?.Dispose();
        Certificate = certificate;
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert is not null && Trusted(cert),
        };
        handler.ClientCertificates.Add(certificate);
        Http = new HttpClient(handler) { BaseAddress = _server.AgentUri, Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<PollResponse> PollAsync(PollRequest request)
    {
        using var response = await Http.PostAsJsonAsync("api/agent/poll", request);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"poll: {(int)response.StatusCode} {body}");
        return JsonSerializer.Deserialize<PollResponse>(body, JsonSerializerOptions.Web)!;
    }

    /// <summary>
    /// CustomRootTrust ignores the machine's root store, so only roots in Trust are accepted.
    /// Revocation checking is off, so no CRL or OCSP lookups are attempted.
    /// </summary>
    private bool Trusted(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(Trust);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert);
    }

    /// <summary>
    /// Only the HttpClient is disposed; Certificate is left to the caller.
    /// </summary>
    public void Dispose() => Http.Dispose();
}
