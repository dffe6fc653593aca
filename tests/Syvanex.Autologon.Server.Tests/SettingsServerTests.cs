/*
 * Exercises the Server settings page through an admin console session: the FQDN, hostname pinning,
 * HSTS and ports, the checks that refuse bad values, the certificate modes, the admin API token
 * and the JSON script handlers. The test that pins a hostname and moves the ports starts a server
 * of its own, because both changes would lock other tests out of the class's shared server.
 * GetAsHostAsync sends one request with a chosen Host header and does not follow redirects.
 * ConsoleCertificateAsync opens a fresh connection to capture the certificate the console port
 * presents. Both helpers accept any server certificate.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>Settings → Server through the running server.</summary>
public class SettingsServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task FqdnPinningHsts_AndPortsUsedAfterRestart()
    {
        // A separate server, disposed at the end of the test, because pinning and the port change
        // would break other tests on the shared one.
        await using var fresh = await ServerFixture.StartAsync();
        using var s = await SettingsConsole.AdminAsync(fresh, "set-identity");
        // Two unused ports, the first for HTTP and the second for HTTPS.
        var ports = SettingsConsole.FreePorts(2);
        await s.GetAsync("/Settings/Server");
        // Pinning and the certificate change take effect at once, as the checks before the restart
        // show; the new ports and HSTS are checked only after it.
        await s.PostAsync("/Settings/Server?handler=SaveServer", ("Fqdn", "console.example.test"), ("PinToHostname", "true"),
            ("HstsEnabled", "true"), ("HstsMaxAgeDays", "30"), ("HttpPort", ports[0].ToString()), ("HttpsPort", ports[1].ToString()));

        // The session's own requests do not carry the pinned name as Host, so they get 421.
        Assert.Equal(HttpStatusCode.MisdirectedRequest, (await s.GetAsync("/Settings/Server")).StatusCode);   // pinned
        // The same port answers a request whose Host header is the pinned name.
        Assert.Equal(HttpStatusCode.OK, (await GetAsHostAsync(fresh.HttpsUri, "console.example.test")).StatusCode);
        Assert.Contains("CN=console.example.test", (await ConsoleCertificateAsync(fresh.HttpsUri)).Subject);  // re-issued for the FQDN

        await fresh.RestartAsync();
        // After the restart nothing listens on the old HTTPS port, so the connection fails rather
        // than returning a status.
        await Assert.ThrowsAsync<HttpRequestException>(() => GetAsHostAsync(fresh.HttpsUri, "console.example.test"));
        using var https = await GetAsHostAsync(new Uri($"https://127.0.0.1:{ports[1]}/"), "console.example.test");
        Assert.Equal(HttpStatusCode.OK, https.StatusCode);
        // 30 days times 86,400 seconds gives max-age=2592000.
        Assert.Equal("max-age=2592000", https.Headers.GetValues("Strict-Transport-Security").Single());
        using var http = await GetAsHostAsync(new Uri($"http://127.0.0.1:{ports[0]}/"), "console.example.test");
        // Redirects are not followed, so the HTTP port's Location is visible; it names the pinned
        // host and the new HTTPS port.
        Assert.StartsWith($"https://console.example.test:{ports[1]}/", http.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task SaveServer_RefusesBadHostnamesPinningAndPorts_SavingNothing()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-server-bad");
        await s.GetAsync("/Settings/Server");
        (string Fqdn, bool Pin, int Http, int Https, string Error)[] cases =
        [
            ("localhost", false, server.HttpPort, server.HttpsPort, "Enter a valid hostname"),
            ("", true, server.HttpPort, server.HttpsPort, "Set the Server FQDN before enabling hostname pinning"),
            ("*.example.test", true, server.HttpPort, server.HttpsPort, "Hostname pinning needs a specific hostname"),
            ("", false, 0, server.HttpsPort, "Ports must be between 1 and 65535."),
            ("", false, server.HttpsPort, server.HttpsPort, "The HTTP and HTTPS ports must be different."),
            ("", false, server.HttpPort, server.AgentPort, $"Port {server.AgentPort} is already used for the agent poll port"),
            ("", false, server.AdminPort, server.HttpsPort, $"Port {server.AdminPort} is already used for the admin API port"),
        ];
        // Each case breaks one rule: localhost is refused as a hostname, pinning needs a
        // non-empty, non-wildcard FQDN, port 0 is out of range, equal ports clash, and neither
        // console port may reuse the agent poll or admin API port.
        foreach (var c in cases)
        {
            await s.PostAsync("/Settings/Server?handler=SaveServer", ("Fqdn", c.Fqdn), ("PinToHostname", c.Pin.ToString()),
                ("HstsMaxAgeDays", "365"), ("HttpPort", c.Http.ToString()), ("HttpsPort", c.Https.ToString()));
            await s.GetAsync("/Settings/Server");
            Assert.Contains(c.Error, s.Alerts);
        }
        // Exactly one settings row still has the original HTTP port and an empty FQDN, so none of
        // the refused saves reached the database.
        Assert.Equal(1L, await server.ScalarAsync<long>("SELECT count(*) FROM \"ServerSettings\" WHERE \"HttpPort\" = @p0 AND \"Fqdn\" = ''", server.HttpPort));
    }

    [Fact]
    public async Task CertificateMode_SelfSignedRegenerated_ManualPfxUploadedAndServed_BackToSelfSigned()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-cert");
        await s.GetAsync("/Settings/Server");
        // Certificates read before and after Regenerate on the shared server; a new thumbprint
        // shows that the next connection is served a new self-signed certificate.
        var before = await ConsoleCertificateAsync(server.HttpsUri);
        await s.PostAsync("/Settings/Server?handler=Regenerate");
        var regenerated = await ConsoleCertificateAsync(server.HttpsUri);
        Assert.NotEqual(before.Thumbprint, regenerated.Thumbprint);

        using var key = RSA.Create(2048);
        // A certificate valid from yesterday for 30 days, exported below as password-protected
        // PKCS#12.
        using var manual = new CertificateRequest("CN=manual.example.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var pfx = manual.Export(X509ContentType.Pkcs12, "pfx-pass");
        await s.GetAsync("/Settings/Server");
        // In self-signed mode the upload is refused even though the file is valid.
        await SettingsConsole.PostFileAsync(s, "/Settings/Server?handler=UploadPfx", "PfxFile", "c.pfx", pfx, ("PfxPassword", "pfx-pass"));
        await s.GetAsync("/Settings/Server");
        Assert.Contains("Certificate upload is only available in Manual mode.", s.Alerts);

        await s.PostAsync("/Settings/Server?handler=SetMode", ("Mode", "Manual"));
        await s.GetAsync("/Settings/Server");
        Assert.Contains("Mode is now Manual", s.Alerts);
        // Bytes that are not PKCS#12, posted without a password, are rejected.
        await SettingsConsole.PostFileAsync(s, "/Settings/Server?handler=UploadPfx", "PfxFile", "c.pfx", "not a pfx"u8.ToArray());
        await s.GetAsync("/Settings/Server");
        Assert.Contains("Certificate rejected:", s.Alerts);
        await SettingsConsole.PostFileAsync(s, "/Settings/Server?handler=UploadPfx", "PfxFile", "c.pfx", pfx, ("PfxPassword", "pfx-pass"));
        await s.GetAsync("/Settings/Server");
        Assert.Contains("Certificate installed — CN=manual.example.test", s.Alerts);
        // The console port now presents the uploaded certificate.
        Assert.Equal(manual.Thumbprint, (await ConsoleCertificateAsync(server.HttpsUri)).Thumbprint);

        // Switching back serves the self-signed certificate regenerated earlier, so it was kept
        // while Manual mode was in force. No page load is needed before the next connection sees
        // it.
        await s.PostAsync("/Settings/Server?handler=SetMode", ("Mode", "SelfSigned"));
        Assert.Equal(regenerated.Thumbprint, (await ConsoleCertificateAsync(server.HttpsUri)).Thumbprint);
    }

    [Fact]
    public async Task AdminToken_RevealedThenRotated_OldTokenRefusedByTheAdminApi()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-token");
        await s.GetAsync("/Settings/Server");
        // Reveal renders the current token inside the revealedToken element.
        await s.PostAsync("/Settings/Server?handler=Reveal");
        Assert.Contains($"id=\"revealedToken\">{server.AdminToken}<", s.Html);

        await s.PostAsync("/Settings/Server?handler=Rotate");
        Assert.Contains("Admin API token rotated.", s.Alerts);
        // Rotate renders the new token in the same element, where it is read back here.
        var rotated = Regex.Match(s.Html, "id=\"revealedToken\">([^<]+)<").Groups[1].Value;
        Assert.NotEqual(server.AdminToken, rotated);
        // The fixture's admin client is refused, while a client sending the rotated token in
        // X-Admin-Token is let in.
        using var old = server.CreateAdminClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await old.GetAsync("api/admin/groups")).StatusCode);
        using var current = server.CreateClient();
        current.DefaultRequestHeaders.Add("X-Admin-Token", rotated);
        Assert.Equal(HttpStatusCode.OK, (await current.GetAsync("api/admin/groups")).StatusCode);
    }

    [Fact]
    public async Task ScriptHandlers_AnswerWithTheAntiforgeryHeader_RestartRefusedOffWindows()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-scripts");
        await s.GetAsync("/Settings/Server");
        Assert.Contains("Automatic restart is unavailable on this host", s.Html);   // no Restart button off Windows

        // A bare POST from the raw client is refused with an empty body, before any handler
        // message is written.
        using (var bare = await SettingsConsole.Http(s).PostAsync("/Settings/Server?handler=RestartService", null))
        {
            Assert.Equal(HttpStatusCode.BadRequest, bare.StatusCode);                // antiforgery refused
            Assert.Equal("", await bare.Content.ReadAsStringAsync());
        }
        // Posted as the session posts JSON, the request reaches the handler, which answers 400
        // with its reason in the JSON message.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.PostJsonAsync("/Settings/Server?handler=RestartService", "{}")).StatusCode);
        Assert.Contains("Automatic restart is unavailable on this host.", JsonDocument.Parse(s.Body).RootElement.GetProperty("message").GetString());

        // The DNS test answers 200 even when it fails; the outcome is only in the message.
        Assert.Equal(HttpStatusCode.OK, (await s.PostJsonAsync("/Settings/Server?handler=TestDnsProviderInline", "{}")).StatusCode);
        Assert.Equal("DNS provider test failed: ACME is not configured.", JsonDocument.Parse(s.Body).RootElement.GetProperty("message").GetString());
        // AcmeStatus is a GET handler that answers JSON, parsed here from the page text.
        await s.GetAsync("/Settings/Server?handler=AcmeStatus");
        Assert.False(JsonDocument.Parse(s.Html).RootElement.GetProperty("inProgress").GetBoolean());
    }

    /// <summary>GET / with the given Host header, accepting any server certificate.</summary>
    private static async Task<HttpResponseMessage> GetAsHostAsync(Uri baseUri, string host)
    {
        // Any certificate is accepted because the served one is self-signed or issued for the
        // pinned name, not for 127.0.0.1. Redirects are not followed so callers can read Location.
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
            AllowAutoRedirect = false,
        };
        // disposeHandler is false because the handler has its own using and is disposed after the
        // client.
        using var http = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) };
        // The Login page under the given base address.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "Account/Login"));
        // The connection goes to the base address while the server sees this Host, which is what
        // pinning checks.
        request.Headers.Host = host;
        // SendAsync buffers the whole response by default, so the caller can still read it after
        // the client and handler are disposed.
        return await http.SendAsync(request);
    }

    /// <summary>The certificate the console port presents on a new connection.</summary>
    private static async Task<X509Certificate2> ConsoleCertificateAsync(Uri httpsUri)
    {
        X509Certificate2? seen = null;
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                // The certificate is copied from its raw bytes so the result does not depend on
                // the object the handshake passed in. Every certificate is accepted.
                seen = X509CertificateLoader.LoadCertificate(cert!.RawData);
                return true;
            },
        };
        using var http = new HttpClient(handler);
        (await http.GetAsync(new Uri(httpsUri, "health"))).Dispose();
        // A new handler means a new connection, so the callback has run by the time GetAsync
        // returns and shows the certificate currently served.
        return seen!;
    }
}
