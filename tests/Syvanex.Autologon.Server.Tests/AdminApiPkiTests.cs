/*
 * Tests the console TLS certificate push and the CA rotation phases, each against a server started
 * just for that test, through the admin, console and enrol listeners. The push test shows that
 * only the HTTPS console listener accepts a Manual-mode push, and that the next TLS handshake
 * already presents the pushed certificate. The rotation test walks Stable, Introduced, Overlap and
 * back to Stable. Promote waits until an enrolled agent reports that it trusts the successor CA.
 * Retire waits until that agent polls with a certificate renewed under the new CA. ConsoleAdmin
 * builds the token-carrying console client that the other test classes reuse.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>The console certificate push and CA rotation routes, each on a server of its own.</summary>
public class AdminApiPkiTests
{
    [Fact]
    public async Task ConsoleCertificatePushedInManualModeIsServedAtOnce()
    {
        using var key = RSA.Create(2048);
        // The validity period starts a day in the past, so the certificate is already valid when
        // the server loads it and at the handshake.
        using var cert = new CertificateRequest("CN=console.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var push = new { certPem = cert.ExportCertificatePem(), keyPem = key.ExportPkcs8PrivateKeyPem() };

        // Manual mode has to be set for this server. The shared fixture in AdminApiTests runs in
        // SelfSigned mode, and there the same route answers 409.
        await using var server = await ServerFixture.StartAsync(new Dictionary<string, string?> { ["Console__CertSource"] = "Manual" });
        using var admin = server.CreateAdminClient();
        // The admin listener refuses the push with 400 even though the token is valid, because
        // this route carries a private key.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("api/admin/console-certificate", push)).StatusCode);
        using var console = ConsoleAdmin(server);
        // "%%" is not valid base64, so the PFX form of the push fails with 400 on the listener
        // that does accept pushes.
        Assert.Equal(HttpStatusCode.BadRequest, (await console.PutAsJsonAsync("api/admin/console-certificate", new { pfxBase64 = "%%" })).StatusCode);

        var installed = await (await console.PutAsJsonAsync("api/admin/console-certificate", push)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(cert.Thumbprint, installed.GetProperty("thumbprint").GetString());
        string? served = null;
        // The callback accepts any certificate and records its thumbprint, so the self-signed
        // certificate passes and the test can see which one the server presents.
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => { served = c!.Thumbprint; return true; } };
        using var fresh = new HttpClient(handler) { BaseAddress = server.HttpsUri };
        // The response itself is ignored. Only the handshake matters, and it shows that the new
        // certificate is served without a restart.
        await fresh.GetAsync("health");
        Assert.Equal(cert.Thumbprint, served);
    }

    [Fact]
    public async Task CaRotation_StartCancelPromoteRollbackRetire_WithTheAgentGates()
    {
        // Auto-rotation is off, so only the admin steps below move the rotation phase.
        await using var server = await ServerFixture.StartAsync(new Dictionary<string, string?> { ["Pki__AutoRotation"] = "false" });
        await TestAgent.AllowWorkgroupEnrollmentAsync(server);
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "KIOSK-CA");
        using var admin = server.CreateAdminClient();
        // Start generates a 4096-bit CA key, which is slow on a loaded machine.
        admin.Timeout = TimeSpan.FromMinutes(3);
        // Each step POSTs with no body. The assert message carries the action, the status and the
        // body. Only a 200 is parsed; any other expected status returns a default JsonElement.
        async Task<JsonElement> Step(string action, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var response = await admin.PostAsync($"api/admin/ca-rotation/{action}", null);
            Assert.True(expected == response.StatusCode, $"{action}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            return expected == HttpStatusCode.OK ? await response.Content.ReadFromJsonAsync<JsonElement>() : default;
        }
        var stable = await admin.GetFromJsonAsync<JsonElement>("api/admin/ca-rotation");
        var oldCa = stable.GetProperty("activeThumbprint").GetString()!;
        Assert.Equal("Stable", stable.GetProperty("phase").GetString());
        // Promote is refused with 409 while Stable. An unknown action name gives 404 rather than
        // 400.
        await Step("promote", HttpStatusCode.Conflict);
        await Step("bogus", HttpStatusCode.NotFound);

        Assert.Equal("Introduced", (await Step("start")).GetProperty("phase").GetString());
        // Cancel drops the first successor, so the second start below creates a new one, reported
        // as otherThumbprint.
        Assert.Equal("Stable", (await Step("cancel")).GetProperty("phase").GetString());
        var newCa = (await Step("start")).GetProperty("otherThumbprint").GetString()!;
        using var enroll = server.CreateClient(server.EnrollUri);
        // The successor is looked up on the enrol listener by the active CA's thumbprint. Its
        // endorsement must verify against the agent's original trust anchor, agent.Trust[0].
        var successor = (await enroll.GetFromJsonAsync<CaSuccessor>($"api/agent/enroll/ca-successor?from={oldCa}"))!;
        using var successorCert = X509Certificate2.CreateFromPem(successor.CertPem);
        Assert.True(CaEndorsement.Verify(agent.Trust[0], successorCert, successor.Endorsement));
        // The agent has not said it trusts the successor yet.
        await Step("promote", HttpStatusCode.Conflict);
        agent.Trust.Add(successorCert);
        // The poll reports both CA thumbprints, and this report is what lets the next promote
        // succeed.
        var trusting = new PollRequest { TrustedCaThumbprints = [oldCa, newCa] };
        await agent.PollAsync(trusting);

        // Promote moves to Overlap with the new CA active. Rollback makes the old CA active again,
        // and a second promote restores the new one.
        Assert.Equal("Overlap", (await Step("promote")).GetProperty("phase").GetString());
        Assert.Equal(oldCa, (await Step("rollback")).GetProperty("activeThumbprint").GetString());
        Assert.Equal(newCa, (await Step("promote")).GetProperty("activeThumbprint").GetString());
        // The agent still holds a certificate from the old CA.
        await Step("retire", HttpStatusCode.Conflict);
        // While an old-CA client certificate is in use, the poll's rotation block asks the agent
        // to renew it.
        Assert.True((await agent.PollAsync(trusting)).CaRotation!.RenewClientCert);
        using var key = RSA.Create(2048);
        // The CSR comes from a fresh key, and the returned certificate is joined to that key with
        // CopyWithPrivateKey before use.
        var renewed = await (await agent.Http.PostAsJsonAsync("api/agent/renew-cert", new RenewCertRequest { CsrPem = TestAgent.Csr(key) }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<RenewCertResponse>();
        using var cert = X509Certificate2.CreateFromPem(renewed!.ClientCertPem);
        agent.UseCertificate(cert.CopyWithPrivateKey(key));
        await agent.PollAsync(trusting);

        var retired = await Step("retire");
        // Retire ends at Stable with the new CA active, checked as a single tuple.
        Assert.Equal(("Stable", newCa), (retired.GetProperty("phase").GetString(), retired.GetProperty("activeThumbprint").GetString()));
    }

    /// <summary>The admin API on the HTTPS console listener, where the routes carrying secrets are served.</summary>
    internal static HttpClient ConsoleAdmin(ServerFixture server)
    {
        // HttpsUri is the console listener. The admin token is sent as a default header, so every
        // request from this client carries it.
        var http = server.CreateClient(server.HttpsUri);
        http.DefaultRequestHeaders.Add("X-Admin-Token", server.AdminToken);
        return http;
    }
}
