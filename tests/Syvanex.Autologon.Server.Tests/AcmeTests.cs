/*
 * End-to-end ACME tests that run the real server against local pebble and moto_server, with
 * addresses read from an environment file. They drive the console's Settings → Server page through
 * a signed-in ConsoleSession. The Acme helper starts each server with those values plus a proxy on
 * a closed loopback port, and creates an admin user. It also holds the shared steps: save server
 * and ACME settings, request a certificate and poll until the run ends, and inspect the
 * certificate on the HTTPS port. HTTP-01 tests use a server on port 80. The DNS-01 test uses
 * DnsMirror to copy Route53 challenge records into pebble's DNS server during issuance.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Amazon;
using Amazon.Route53;
using Amazon.Route53.Model;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>HTTP-01 through pebble, which probes port 80, so these servers run one at a time.</summary>
[Collection("Port80")]
public class AcmeHttp01Tests(AcmePort80Server fx) : IClassFixture<AcmePort80Server>
{
    [Fact]
    public async Task RequestCertificate_RefusedOrderShowsTheCasReason_Http01IssuesAndServesTheCertificate()
    {
        // A class fixture, so both tests in this class run on one server and see each other's
        // saved settings.
        var server = fx.Server;
        using var s = await Acme.SignInAsync(server);
        await s.PostAsync("/Settings/Server?handler=SetMode", ("Mode", "Acme"));
        // The assertions below show this name is refused by the CA's policy.
        await Acme.SaveServerAsync(s, server, "blocked.acme.test", 80);
        await Acme.SaveHttp01Async(s);

        // succeeded: false waits for the run to end as a failure.
        var refused = await Acme.RequestAsync(s, succeeded: false);
        Assert.Contains("rejectedIdentifier", refused.Message);
        // The last error is also shown on the page in the element with id acmeLastError; the regex
        // captures its text up to the first '<'.
        Assert.Contains("issuance is forbidden by policy", Regex.Match(s.Html, "id=\"acmeLastError\">([^<]*)<").Groups[1].Value);

        // Same server with an allowed name, so a refused order does not block the next request.
        await Acme.SaveServerAsync(s, server, "console.acme.test", 80);
        await Acme.SaveHttp01Async(s);
        var issued = await Acme.RequestAsync(s, succeeded: true);
        Assert.Equal("Certificate issued and installed.", issued.Message);
        // A phase is seen only if a 250 ms status poll catches it while the run is still in
        // progress.
        Assert.Contains("Finalizing certificate with Let's Encrypt…", issued.Phases);   // progress shown while it runs
        await Acme.AssertServesPebbleCertificateAsync(server, "console.acme.test");
        // After a restart the certificate is still served, so it was stored and loaded at start.
        await server.RestartAsync();                                                      // stored: served again after a restart
        await Acme.AssertServesPebbleCertificateAsync(server, "console.acme.test");
    }

    [Fact]
    public async Task RenewalService_RenewsACertificateWithin30DaysOfExpiry_FromTheServersStart()
    {
        var server = fx.Server;
        using (var s = await Acme.SignInAsync(server))
        {
            await s.PostAsync("/Settings/Server?handler=SetMode", ("Mode", "Acme"));
            // Not the other test's name: pebble may still reuse a valid authorization of the account (see .ci/acme-services).
            await Acme.SaveServerAsync(s, server, "renew.acme.test", 80);
            await Acme.SaveHttp01Async(s);
        }
        // An expiry 10 days away, inside the 30-day window, makes the renewal service renew on its
        // first tick after the restart.
        await server.ExecuteSqlAsync("UPDATE \"AcmeSettings\" SET \"CertNotAfterUtc\" = @p0", DateTimeOffset.UtcNow.AddDays(10));

        await server.RestartAsync();
        // Waits up to 40 s for the tick, which comes 20 s after start, to log the expiry, then up
        // to 60 s for issuance to finish.
        await server.WaitForOutputAsync("ACME: certificate expires", TimeSpan.FromSeconds(40));
        await server.WaitForOutputAsync("ACME certificate issued + installed", TimeSpan.FromSeconds(60));
        // The stored expiry is now more than a year ahead, replacing the 10-day value written
        // above.
        Assert.True(await server.ScalarAsync<DateTime>("SELECT \"CertNotAfterUtc\" FROM \"AcmeSettings\"") > DateTime.UtcNow.AddYears(1));
        await Acme.AssertServesPebbleCertificateAsync(server, "renew.acme.test");
    }
}

/// <summary>DNS-01 through Route53 on moto_server; Test DNS provider for each provider. The console
/// stays in self-signed mode, so the renewal service's tick (20 s after the start) runs nothing here.</summary>
public class AcmeDnsTests(AcmeServer fx) : IClassFixture<AcmeServer>
{
    [Fact]
    public async Task Route53Dns01_TxtRecordIsCreatedUsedAndDeleted()
    {
        var server = fx.Server;
        using var s = await Acme.SignInAsync(server);
        // The server's own HTTP port suffices here, since DNS-01 does not need port 80.
        await Acme.SaveServerAsync(s, server, "dns.acme.test", server.HttpPort);
        await Acme.SaveRoute53Async(s, Acme.Env["ACME_TEST_ROUTE53_ZONE_ID"]);

        // Started before the request so that challenge records are copied as soon as they appear;
        // disposed at the end of the test.
        await using var mirror = new DnsMirror();
        var issued = await Acme.RequestAsync(s, succeeded: true);

        Assert.Equal("Certificate issued and installed.", issued.Message);
        // Exactly one name was ever mirrored, fully qualified with a trailing dot.
        Assert.Equal("_acme-challenge.dns.acme.test.", Assert.Single(mirror.Seen.Keys));   // created (and, as pebble validated, used)
        // No challenge record is left in the zone after issuance.
        Assert.Empty(await mirror.ChallengeRecordsAsync());                   // deleted
    }

    [Fact]
    public async Task TestDnsProvider_ReportsTheZone_OrTheProvidersError()
    {
        var server = fx.Server;
        using var s = await Acme.SignInAsync(server);
        await Acme.SaveServerAsync(s, server, "dns.acme.test", server.HttpPort);
        (Func<Task> Save, string Alert)[] cases =
        [
            (() => Acme.SaveRoute53Async(s, Acme.Env["ACME_TEST_ROUTE53_ZONE_ID"]),
                "DNS provider test passed — AWS Route 53 can read and write DNS records for dns.acme.test."),
            (() => Acme.SaveRoute53Async(s, "ZNOSUCHZONE"),
                "DNS provider test failed: Configured Route 53 hosted-zone id 'ZNOSUCHZONE' does not exist"),
            // Cloudflare's and Azure's fixed cloud hosts, reached through the unusable proxy the server is given.
            (() => Acme.SaveAcmeAsync(s, ("Acme_.ChallengeType", "Dns01"), ("Acme_.Provider", "Cloudflare"), ("Acme_.Secret", "cf-token")),
                "DNS provider test failed: Connection refused"),
            (() => Acme.SaveAcmeAsync(s, ("Acme_.ChallengeType", "Dns01"), ("Acme_.Provider", "AzureDns"), ("Acme_.Secret", "az-secret"),
                    ("Acme_.AzTenantId", "tenant-1"), ("Acme_.AzClientId", "client-1"), ("Acme_.AzSubscriptionId", "sub-1"),
                    ("Acme_.AzResourceGroup", "rg-1"), ("Acme_.AzZoneName", "acme.test")),
                "DNS provider test failed: Azure sign-in failed for tenant 'tenant-1' / client 'client-1'"),
        ];
        // The cases run in order on one session, and each save replaces the previous ACME settings
        // before the test button is posted.
        foreach (var (save, alert) in cases)
        {
            await save();
            await s.PostAsync("/Settings/Server?handler=TestDnsProvider");
            // Reloading the page shows the alert left by the test handler.
            await s.GetAsync("/Settings/Server");
            Assert.Contains(alert, s.Alerts);
        }
    }
}

/// <summary>One server for a test class, pointed at the ACME test services.</summary>
public class AcmeServer : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; null until then.
    /// </summary>
    public ServerFixture Server { get; protected set; } = null!;

    public virtual async Task InitializeAsync() => Server = await Acme.StartAsync();

    public async Task DisposeAsync()
    {
        // Skips disposal when InitializeAsync threw before assigning a server.
        if (Server is not null) await Server.DisposeAsync();
    }
}

/// <summary>The same on HTTP port 80, where pebble probes HTTP-01.</summary>
public sealed class AcmePort80Server : AcmeServer
{
    /// <summary>
    /// Replaces the default start with a server already set to HTTP port 80 for the given name.
    /// </summary>
    public override async Task InitializeAsync() => Server = await Acme.StartOnPort80Async("console.acme.test");
}

/// <summary>The ACME test services (.ci/acme-services) and the console steps the ACME tests share.</summary>
internal static class Acme
{
    /// <summary>
    /// The admin account created by StartAsync and used by every SignInAsync.
    /// </summary>
    private const string User = "acme-admin", Password = "Acme-Pass-1!";

    /// <summary>What .ci/acme-services wrote; without it the ACME tests fail.</summary>
    public static IReadOnlyDictionary<string, string> Env { get; } = File.Exists("/tmp/autologon-acme.env")
        ? File.ReadAllLines("/tmp/autologon-acme.env").Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1])
        : new Dictionary<string, string>();

    /// <summary>A server pointed at pebble and moto_server; other hosts only through a proxy on a closed loopback port.</summary>
    public static async Task<ServerFixture> StartAsync()
    {
        // Fails at once with a clear message if the env file is absent or lacks the ACME directory
        // URL.
        if (!Env.ContainsKey("ACME_DIRECTORY_URL"))
            throw new InvalidOperationException("/tmp/autologon-acme.env is missing: run .ci/acme-services first.");
        // Copied into the nullable-value dictionary that ServerFixture.StartAsync takes, so proxy
        // entries can be added.
        var env = Env.ToDictionary(kv => kv.Key, kv => (string?)kv.Value);
        // Outside hosts go through a proxy on a closed loopback port and fail with "Connection
        // refused", as the Cloudflare case expects; NO_PROXY keeps loopback calls direct.
        env["HTTPS_PROXY"] = env["HTTP_PROXY"] = "http://127.0.0.1:9";
        env["NO_PROXY"] = "127.0.0.1,localhost";
        var server = await ServerFixture.StartAsync(env);
        // Admin role, so the settings handlers used below are reachable.
        await ConsoleSession.CreateUserAsync(server, User, Password, AdminRole.Admin);
        return server;
    }

    /// <summary>Settings → Server: the FQDN and HTTP port 80 (HTTP-01), applied by a restart.</summary>
    public static async Task<ServerFixture> StartOnPort80Async(string fqdn)
    {
        var server = await StartAsync();
        try
        {
            // The session is disposed before the restart.
            using (var s = await SignInAsync(server)) await SaveServerAsync(s, server, fqdn, 80);
            // The restart applies the saved HTTP port.
            await server.RestartAsync();
            return server;
        }
        catch { await server.DisposeAsync(); throw; }
    }

    public static async Task<ConsoleSession> SignInAsync(ServerFixture server)
    {
        var s = new ConsoleSession(server);
        // A successful sign-in redirects to "/".
        Assert.Equal("/", ConsoleSession.Location(await s.SignInAsync(User, Password)));
        await s.GetAsync("/Settings/Server");
        return s;
    }

    public static async Task SaveServerAsync(ConsoleSession s, ServerFixture server, string fqdn, int httpPort)
    {
        // HSTS is set to 365 days, and the HTTPS port stays at the server's own.
        await s.PostAsync("/Settings/Server?handler=SaveServer", ("Fqdn", fqdn), ("HstsMaxAgeDays", "365"),
            ("HttpPort", httpPort.ToString()), ("HttpsPort", server.HttpsPort.ToString()));
        await s.GetAsync("/Settings/Server");
        // Reloads the page to read the confirmation alert left by the post.
        Assert.Contains("Server settings saved.", s.Alerts);
    }

    public static Task SaveHttp01Async(ConsoleSession s) => SaveAcmeAsync(s, ("Acme_.ChallengeType", "Http01"));

    public static Task SaveRoute53Async(ConsoleSession s, string zoneId) => SaveAcmeAsync(s, ("Acme_.ChallengeType", "Dns01"),
        ("Acme_.Provider", "Route53"), ("Acme_.AwsAccessKeyId", "test"), ("Acme_.AwsRegion", "us-east-1"),
        ("Acme_.AwsHostedZoneId", zoneId), ("Acme_.Secret", "test"));

    public static async Task SaveAcmeAsync(ConsoleSession s, params (string, string)[] fields)
    {
        // The contact email is sent ahead of the caller's fields on every save.
        await s.PostAsync("/Settings/Server?handler=SaveAcme", [("Acme_.Email", "ops@acme.test"), .. fields]);
        await s.GetAsync("/Settings/Server");
        Assert.Contains("ACME settings saved.", s.Alerts);
    }

    /// <summary>"Request certificate", then the page's status poll until the run ends as expected; the phases seen on the way.</summary>
    public static async Task<(string Message, List<string> Phases)> RequestAsync(ConsoleSession s, bool succeeded)
    {
        // A run of the renewal service (its first tick, 20 s after the start) may hold the single-flight gate.
        while (true)
        {
            await s.PostJsonAsync("/Settings/Server?handler=RequestAcme", "{}");
            // Breaks out once the handler reports ok: true; otherwise it retries every second,
            // with no overall time limit.
            if (JsonDocument.Parse(s.Body).RootElement.GetProperty("ok").GetBoolean()) break;
            await Task.Delay(1000);
        }
        // Each distinct phase in the order it was first seen.
        var phases = new List<string>();
        var until = DateTime.UtcNow.AddMinutes(2);
        while (true)
        {
            await s.GetAsync("/Settings/Server?handler=AcmeStatus");
            var status = JsonDocument.Parse(s.Html).RootElement;
            if (status.GetProperty("phase").GetString() is { } phase && !phases.Contains(phase)) phases.Add(phase);
            // Returns only when the run is no longer in progress and succeeded is non-null and
            // equal to the expected value; the opposite outcome keeps polling until the 2-minute
            // limit fails the test.
            if (!status.GetProperty("inProgress").GetBoolean() && status.GetProperty("succeeded").ValueKind != JsonValueKind.Null
                && status.GetProperty("succeeded").GetBoolean() == succeeded)
            {
                // Reloads the page so the caller's session HTML and alerts reflect the finished
                // run.
                await s.GetAsync("/Settings/Server");
                return (status.GetProperty("message").GetString()!, phases);
            }
            // The failure message includes the last status JSON.
            Assert.True(DateTime.UtcNow < until, "ACME run did not end as expected: " + status);
            await Task.Delay(250);
        }
    }

    /// <summary>The console port presents a certificate for the name, issued by pebble's intermediate.</summary>
    public static async Task AssertServesPebbleCertificateAsync(ServerFixture server, string name)
    {
        X509Certificate2? seen = null;
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                // Keeps a copy of the presented certificate and accepts any certificate, so the
                // request completes and the certificate can be inspected.
                seen = X509CertificateLoader.LoadCertificate(cert!.RawData);
                return true;
            },
        };
        using var http = new HttpClient(handler);
        (await http.GetAsync(new Uri(server.HttpsUri, "health"))).Dispose();
        // The subject must be exactly the CN of the requested name.
        Assert.Equal("CN=" + name, seen!.Subject);
        Assert.StartsWith("CN=Pebble Intermediate CA", seen.Issuer);
    }
}

/// <summary>DNS propagation for the test: copies the _acme-challenge TXT records of the Route53 zone on moto_server
/// into pebble-challtestsrv, the DNS server pebble asks, and notes each value seen.</summary>
internal sealed class DnsMirror : IAsyncDisposable
{
    private readonly AmazonRoute53Client _route53;
    /// <summary>
    /// Base address from the env file; set-txt and clear-txt are posted relative to it.
    /// </summary>
    private readonly HttpClient _challtestsrv = new() { BaseAddress = new Uri(Acme.Env["ACME_TEST_CHALLTESTSRV_URL"]) };
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public DnsMirror()
    {
        // Sets a process-wide variable that points the AWS SDK at moto_server; it is set before
        // the client is built.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", Acme.Env["AWS_ENDPOINT_URL"]);
        // Placeholder credentials and region for moto_server.
        _route53 = new AmazonRoute53Client("test", "test", RegionEndpoint.USEast1);
        // Mirroring starts in the constructor and runs until DisposeAsync.
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>
    /// The latest value mirrored for each record name; only set-txt adds entries.
    /// </summary>
    public ConcurrentDictionary<string, string> Seen { get; } = new();

    public async Task<List<(string Name, string Value)>> ChallengeRecordsAsync()
    {
        // Reads the record sets of the configured hosted zone with a single list call.
        var sets = (await _route53.ListResourceRecordSetsAsync(new ListResourceRecordSetsRequest { HostedZoneId = Acme.Env["ACME_TEST_ROUTE53_ZONE_ID"] })).ResourceRecordSets;
        // Quotes are trimmed from TXT values before they are compared and mirrored.
        return sets.Where(r => r.Type.Value == "TXT" && r.Name.StartsWith("_acme-challenge.", StringComparison.Ordinal))
            .SelectMany(r => r.ResourceRecords.Select(v => (r.Name, v.Value.Trim('"')))).ToList();
    }

    private async Task LoopAsync()
    {
        // The last snapshot copied, so that each pass sends only the differences.
        var mirrored = new HashSet<(string Name, string Value)>();
        while (!_stop.IsCancellationRequested)
        {
            var now = (await ChallengeRecordsAsync()).ToHashSet();
            // clear-txt works per host, so each name that lost a value is cleared once.
            foreach (var gone in mirrored.Except(now).Select(r => r.Name).Distinct())
                (await _challtestsrv.PostAsJsonAsync("clear-txt", new { host = gone })).EnsureSuccessStatusCode();
            foreach (var (name, value) in now.Except(mirrored))
            {
                (await _challtestsrv.PostAsJsonAsync("set-txt", new { host = name, value })).EnsureSuccessStatusCode();
                Seen[name] = value;
            }
            // The new snapshot becomes the baseline for the next pass.
            mirrored = now;
            // Polls every 300 ms; a failed request ends the loop with an exception, which the
            // await in DisposeAsync rethrows.
            await Task.Delay(300);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Waits for the current pass to finish before the clients are disposed.
        await _loop;
        // Clears every name ever seen, whether or not it is still present; these responses are not
        // checked.
        foreach (var name in Seen.Keys) await _challtestsrv.PostAsJsonAsync("clear-txt", new { host = name });
        _route53.Dispose();
        _challtestsrv.Dispose();
    }
}
