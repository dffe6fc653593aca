/*
 * Exercises the console's fleet pages through one shared signed-in admin session from
 * SignedInConsole, checking both the rendered HTML and, with raw SQL through the ServerFixture,
 * the database rows behind it. Tests seed data by SQL inserts or by enrolling real test agents
 * through the agent API, then page through, filter, edit or delete. Because ConsoleSession stores
 * every non-redirect body in Html and takes the next antiforgery token from it, most posts follow
 * a GET of the page they belong to. The MSI download check alone builds the Deploy page model
 * directly with a stub property reader instead of going through the server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>
/// Through the running server's console: tokens, deploy, groups, fleet,
/// commands and push.
/// </summary>
public class FleetConsoleTests(SignedInConsole console) : IClassFixture<SignedInConsole>
{
    /// <summary>
    /// All tests in the class share this server and session, including its cookies and last page.
    /// </summary>
    private ServerFixture Server => console.Server;
    private ConsoleSession S => console.Session;

    [Fact]
    public async Task Tokens_CreateShowsTheTokenOnce_RevealShowsItAgain_RevokeEndsIt()
    {
        await S.GetAsync("/Tokens");
        await S.PostAsync("/Tokens?handler=Create", ("Input.GroupId", (await console.DefaultGroupAsync()).ToString()),
            ("Input.Description", "job one"), ("Input.ExpiryDays", "2"), ("Input.CountCap", "3"));
        await S.GetAsync("/Tokens");
        // The plain token appears only in the page rendered after creation; the database keeps its
        // hash, so the row is found by hashing it the same way as Sha256Hex.
        var token = SignedInConsole.Text(S.Html, "newToken");
        var id = await Server.ScalarAsync<Guid>("SELECT \"Id\" FROM \"EnrollmentTokens\" WHERE \"TokenHash\" = @p0", Sha256Hex(token));
        await S.GetAsync("/Tokens");
        // A second load no longer shows it: the token is displayed once.
        Assert.DoesNotContain("id=\"newToken\"", S.Html);

        await S.PostAsync($"/Tokens?id={id}&handler=Reveal");
        // Reveal renders a page, not a redirect, so Html already holds the revealed token.
        Assert.Equal(token, SignedInConsole.Text(S.Html, "revealedToken"));

        await S.PostAsync($"/Tokens?id={id}&handler=Revoke");
        await S.GetAsync("/Tokens");
        Assert.Contains("Token revoked.", S.Alerts);
        Assert.True(await Server.ScalarAsync<bool>("SELECT \"IsRevoked\" FROM \"EnrollmentTokens\" WHERE \"Id\" = @p0", id));
    }

    [Fact]
    public async Task Deploy_WithoutPackageShowsTheNotice_XmlCarriesANewOrAPastedToken()
    {
        var group = await console.DefaultGroupAsync();
        var xml = await EnrollmentXmlAsync(("Input.TokenMode", "generate"), ("Input.GroupId", group.ToString()));
        // Generate mode makes a new token whose hash row points at the chosen group, tying the XML
        // to the stored token.
        var token = xml.Element("InstallToken")!.Value;
        Assert.Equal(group, await Server.ScalarAsync<Guid>(
            "SELECT \"TargetGroupId\" FROM \"EnrollmentTokens\" WHERE \"TokenHash\" = @p0", Sha256Hex(token)));
        Assert.Equal(Server.EnrollPort.ToString(), xml.Element("EnrollPort")!.Value);
        Assert.StartsWith("SHA256:", xml.Element("CaThumbprint")!.Value);

        // Paste mode puts the given text into the XML as it is.
        xml = await EnrollmentXmlAsync(("Input.TokenMode", "paste"), ("Input.PastedToken", "pasted-token-1"));
        Assert.Equal("pasted-token-1", xml.Element("InstallToken")!.Value);

        // Reloaded because the XML response replaced Html and holds no csrf-token for later posts.
        await S.GetAsync("/Deploy");
        Assert.Contains("id=\"noPackage\"", S.Html);
        // With no package configured, the MSI handler answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await S.GetAsync("/Deploy?handler=Msi")).StatusCode);
    }

    /// <summary>msi.dll is Windows-only: the page's package download is reached through the locator's reader seam.</summary>
    [Theory]
    [InlineData(AgentPackageLocator.AgentUpgradeCode, true)]
    [InlineData("{00000000-0000-0000-0000-000000000000}", false)]
    public void Deploy_ServesTheConfiguredMsiOnlyWhenItIsTheAgentInstaller(string upgradeCode, bool served)
    {
        // A unique temp file is the configured installer; the stub reader below supplies its
        // upgrade code, so the outcome depends only on that code.
        var msi = Path.Combine(Path.GetTempPath(), $"agent-{Guid.NewGuid():N}.msi");
        File.WriteAllBytes(msi, [0xD0, 0xCF]);
        try
        {
            var config = new ConfigurationBuilder().AddInMemoryCollection(
                new Dictionary<string, string?> { ["Agent:InstallerPath"] = msi }).Build();
            var locator = new AgentPackageLocator(config, NullLogger<AgentPackageLocator>.Instance,
                new MsiReader(upgradeCode), Path.Combine(Path.GetTempPath(), "no-agent-package"));
            // Only config, locator and logger are given; a PageContext around a bare
            // DefaultHttpContext lets the handler run outside the server.
            var page = new Pages.Deploy.IndexModel(null!, null!, config, locator, null!, NullLogger<Pages.Deploy.IndexModel>.Instance)
            {
                PageContext = new() { HttpContext = new DefaultHttpContext() },
            };
            var result = page.OnGetMsi();
            // The download name is the configured file's own name.
            if (served) Assert.Equal(Path.GetFileName(msi), Assert.IsType<PhysicalFileResult>(result).FileDownloadName);
            else Assert.IsType<NotFoundResult>(result);
        }
        finally { File.Delete(msi); }
    }

    [Fact]
    public async Task Groups_CreateListDetailsWithMembers_EditShowsItsStatusOnDetails()
    {
        await S.GetAsync("/Groups/Create");
        // A successful create redirects to the details page, whose query carries the new id after
        // "id=".
        var details = ConsoleSession.Location(await S.PostAsync("/Groups/Create",
            ("Form.Name", "Kiosks"), ("Form.AutoLogon", "true"), ("Form.PollIntervalSeconds", "45")))!;
        var id = Guid.Parse(details.Split("id=")[1]);
        // The same name with surrounding spaces counts as a duplicate, so names are compared after
        // trimming.
        await S.PostAsync("/Groups/Create", ("Form.Name", " Kiosks "), ("Form.PollIntervalSeconds", "45"));
        Assert.Contains("A group with that name already exists.", S.Alerts);
        await S.GetAsync("/Groups");
        Assert.Contains($"<a href=\"/Groups/Details?id={id}\">Kiosks</a>", S.Html);

        // One enrolled member makes the details list show it and the save message count 1 agent.
        using var member = await console.EnrolAsync("GROUP-MEMBER", id);
        await S.GetAsync(details);
        Assert.Contains(">GROUP-MEMBER</a>", S.Html);

        await S.GetAsync("/Groups/Edit?id=" + id);
        // Saving redirects back to details; the alert appears on the following GET. Weekdays holds
        // one window, hence "1 window(s)".
        var saved = await S.PostAsync("/Groups/Edit?id=" + id, ("Form.AutoLogon", "true"), ("Form.RotationEnabled", "true"),
            ("Form.RotationSchedule", "0 3 * * *"), ("Form.ScheduleJson", SignedInConsole.Weekdays), ("Form.PollIntervalSeconds", "30"));
        Assert.Equal(details, ConsoleSession.Location(saved));
        await S.GetAsync(details);
        Assert.Contains("Group policy saved. 1 member agent(s) will re-pull on next poll.", S.Alerts);
        Assert.Contains("1 window(s)", S.Html);
        // The cron text is stored as posted.
        Assert.Equal("0 3 * * *", await Server.ScalarAsync<string>("SELECT \"RotationSchedule\" FROM \"Groups\" WHERE \"Id\" = @p0", id));
    }

    [Theory]
    [InlineData("not a cron", "", "valid 5-field cron")]
    [InlineData("", "not json", "could not be parsed")]
    [InlineData("", """{"Enabled":true,"Windows":[{"Start":"25:00","End":"18:00","Days":[1]}]}""", "invalid time")]
    [InlineData("", """{"Enabled":true,"Windows":[{"Start":"08:00","End":"18:00","Days":[]}]}""", "at least one day")]
    public async Task GroupEditRefusesAnInvalidCronOrSchedule(string cron, string schedule, string error)
    {
        // Each case posts exactly one bad value, either the cron or the schedule JSON, to the
        // default group.
        var group = await console.DefaultGroupAsync();
        await S.GetAsync("/Groups/Edit?id=" + group);
        await S.PostAsync("/Groups/Edit?id=" + group, ("Form.AutoLogon", "true"), ("Form.RotationSchedule", cron),
            ("Form.ScheduleJson", schedule), ("Form.PollIntervalSeconds", "60"));
        Assert.Contains(error, S.Alerts);
        // coalesce gives null only when both columns are null, so neither field was saved by the
        // refused edit.
        Assert.Null(await Server.ScalarAsync<string>(
            "SELECT coalesce(\"RotationSchedule\", \"ScheduleJson\") FROM \"Groups\" WHERE \"Id\" = @p0", group));
    }

    [Fact]
    public async Task Fleet_FiltersAndPagesAcrossPages_AndDeletesAnAgent()
    {
        // 45 agents: every third one pending approval and not allow-listed.
        await Server.ExecuteSqlAsync("""
            INSERT INTO "Agents" ("Id", "CertThumbprint", "CertSerialNumber", "CertExpiry", "GroupId", "IsAllowListed",
                "EnrollmentState", "EnrolledAt", "IdentityClass", "LastKnownConfigHash", "LastKnownConfigVersion", "Hostname")
            SELECT gen_random_uuid(), 'FLEET' || i, 'S' || i, now() + interval '100 days', @p0, i % 3 <> 0,
                CASE WHEN i % 3 = 0 THEN 0 ELSE 1 END, now(), 0, '', 0, 'FLEET-' || lpad(i::text, 2, '0')
            FROM generate_series(1, 45) i
            """, await console.DefaultGroupAsync());

        await S.GetAsync("/Fleet?Q=FLEET-&State=Enrolled");
        // 30 enrolled agents in pages of 20 make page 1 show 1–20 and link to page 2.
        Assert.Contains("1–20 of 30", S.Html);
        Assert.Contains("href=\"/Fleet?Q=FLEET-&amp;State=Enrolled&amp;p=2&amp;size=20\"", S.Html);
        await S.GetAsync("/Fleet?Q=FLEET-&State=Enrolled&p=2&size=20");
        Assert.Contains("21–30 of 30", S.Html);
        // Enrolled agents come two in every three, so the first 20 end at FLEET-30 and page 2
        // starts with FLEET-31; FLEET-01 stays on page 1.
        Assert.Contains(">FLEET-31</a>", S.Html);
        Assert.DoesNotContain(">FLEET-01</a>", S.Html);
        await S.GetAsync("/Fleet?Q=FLEET-&AllowListed=no&size=50");
        // The 15 agents with i divisible by 3 are the ones not allow-listed.
        Assert.Contains("1–15 of 15", S.Html);
        await S.GetAsync("/Fleet?Q=FLEET-&Seat=na");
        Assert.Contains("1–15 of 15", S.Html);

        var id = await Server.ScalarAsync<Guid>("SELECT \"Id\" FROM \"Agents\" WHERE \"Hostname\" = 'FLEET-01'");
        // Delete redirects to the fleet list; the alert and the row count confirm it on reload.
        Assert.Equal("/Fleet", ConsoleSession.Location(await S.PostAsync($"/Fleet?id={id}&handler=Delete")));
        await S.GetAsync("/Fleet?Q=FLEET-");
        Assert.Contains("Agent FLEET-01 deleted", S.Alerts);
        Assert.Equal(0L, await Server.ScalarAsync<long>("SELECT count(*) FROM \"Agents\" WHERE \"Id\" = @p0", id));
    }

    [Fact]
    public async Task Commands_FiltersAndPagesAcrossPages()
    {
        // 25 commands for one agent: states cycle Queued, Delivered, Acknowledged; the acknowledged ones alternate
        // success and failure.
        using var agent = await console.EnrolAsync("CMDHOST");
        // Worked counts: State is i % 3, so i = 2, 5, 8, … 23 gives 8 acknowledged; their
        // ResultSuccess is i % 2 = 0, false for 5, 11, 17 and 23, while other states get null from
        // the CASE without ELSE.
        await Server.ExecuteSqlAsync("""
            INSERT INTO "Commands" ("Id", "AgentId", "Type", "State", "ResultSuccess", "CreatedAt", "IssuedBy")
            SELECT gen_random_uuid(), @p0, 'refetch-config', i % 3, CASE WHEN i % 3 = 2 THEN i % 2 = 0 END,
                now() - i * interval '1 minute', 'tester'
            FROM generate_series(1, 25) i
            """, agent.Id);

        await S.GetAsync("/Commands?Q=CMDHOST");
        // 25 commands in pages of 20 give 1–20, then 21–25 on page 2.
        Assert.Contains("1–20 of 25", S.Html);
        Assert.Contains("href=\"/Commands?Q=CMDHOST&amp;p=2&amp;size=20\"", S.Html);
        await S.GetAsync("/Commands?Q=CMDHOST&p=2&size=20");
        Assert.Contains("21–25 of 25", S.Html);
        await S.GetAsync("/Commands?Q=CMDHOST&State=Acknowledged");
        Assert.Contains("1–8 of 8", S.Html);
        await S.GetAsync("/Commands?Q=CMDHOST&Success=no");
        // Only the 4 false results count as "no"; the null results of unacknowledged commands do
        // not.
        Assert.Contains("1–4 of 4", S.Html);
    }

    [Fact]
    public async Task Push_PreflightShowsEachHostsFailure_DeployNeedsAPackage_SampleCsvDownloads()
    {
        // Two hosts separated by a newline, so preflight reports one row per host.
        var form = new[] { ("Hosts", "no-such-host.invalid\n127.0.0.1"), ("Username", @".\admin"), ("Password", "pw"),
            ("GroupId", (await console.DefaultGroupAsync()).ToString()) };
        await S.GetAsync("/Push");
        await S.PostAsync("/Push?handler=Preflight", form);
        Assert.Contains("Name not found", S.Html);
        // Both hosts fail, each with its own "no" badge.
        Assert.Equal(2, Regex.Matches(S.Html, "<span class=\"badge badge-bad\">no</span>").Count);

        await S.PostAsync("/Push?handler=Deploy", form);
        Assert.Contains("No agent installer is available on the server to push.", S.Alerts);

        var csv = await S.GetAsync("/Push?handler=SampleCsv");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        // The CSV body lands in Html because it is not a redirect, and the page's own parser reads
        // it back to three hosts.
        Assert.Equal(["pc01.corp.local", "pc02.corp.local", "10.0.0.51"], Pages.Push.IndexModel.ParseHostsCsv(S.Html));
    }

    private async Task<XElement> EnrollmentXmlAsync(params (string, string)[] fields)
    {
        // Loads /Deploy first so the post carries its antiforgery token; ServerAddress and
        // AgentPort are always sent, and the caller's fields are added after them.
        await S.GetAsync("/Deploy");
        var r = await S.PostAsync("/Deploy?handler=Xml",
            [("Input.ServerAddress", "server.test"), ("Input.AgentPort", "5300"), .. fields]);
        Assert.Equal("application/xml", r.Content.Headers.ContentType!.MediaType);
        // The XML response body is what Keep stored in Html.
        return XDocument.Parse(S.Html).Root!;
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 token, the form matched against TokenHash.
    /// </summary>
    private static string Sha256Hex(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    /// <summary>
    /// Reports every path as a package with the given upgrade code, so no real MSI is read.
    /// </summary>
    private sealed class MsiReader(string upgradeCode) : IMsiPropertyReader
    {
        public MsiProductInfo? Read(string path) => new(upgradeCode, "2.1.0.0");
    }
}

/// <summary>
/// The running server with one console admin signed in once (the server throttles sign-in posts per address),
/// and workgroup enrolment on so tests can enrol agents through the agent API.
/// </summary>
public sealed class SignedInConsole : IAsyncLifetime
{
    /// <summary>
    /// One enabled window, 08:00 to 18:00, on days 1 to 5.
    /// </summary>
    public const string Weekdays = """{"Enabled":true,"Windows":[{"Start":"08:00","End":"18:00","Days":[1,2,3,4,5]}]}""";

    public ServerFixture Server { get; } = new();
    public ConsoleSession Session { get; private set; } = null!;

    /// <summary>
    /// Order matters: the server must be up before workgroup enrolment is allowed and the admin is
    /// created, and the single sign-in must land on the root.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Server.InitializeAsync();
        await TestAgent.AllowWorkgroupEnrollmentAsync(Server);
        await ConsoleSession.CreateUserAsync(Server, "fleetadmin", "Fleet-Admin-Pass-1", AdminRole.Admin);
        Session = new ConsoleSession(Server);
        Assert.Equal("/", ConsoleSession.Location(await Session.SignInAsync("fleetadmin", "Fleet-Admin-Pass-1")));
    }

    public async Task DisposeAsync()
    {
        // Session stays null if setup failed before it was assigned.
        Session?.Dispose();
        await Server.DisposeAsync();
    }

    /// <summary>
    /// Assumes exactly one group is flagged as default.
    /// </summary>
    public Task<Guid> DefaultGroupAsync() => Server.ScalarAsync<Guid>("SELECT \"Id\" FROM \"Groups\" WHERE \"IsDefault\"");

    /// <summary>An agent enrolled through the agent API with an install token for <paramref name="group"/> (default group when null).</summary>
    internal async Task<TestAgent> EnrolAsync(string hostname, Guid? group = null, bool requireApproval = false)
    {
        // Each call mints a fresh token capped at one use, read from the "token" property of the
        // API's JSON answer, then enrols with it.
        using var admin = Server.CreateAdminClient();
        using var response = await admin.PostAsJsonAsync("api/admin/tokens",
            new { groupId = group ?? await DefaultGroupAsync(), countCap = 1, requireAdminApproval = requireApproval });
        var token = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
        return await TestAgent.EnrollAsync(Server, token, hostname);
    }

    /// <summary>The text of the element with this id.</summary>
    public static string Text(string html, string id) =>
        WebUtility.HtmlDecode(Regex.Match(html, $"id=\"{id}\"[^>]*>([^<]*)<").Groups[1].Value.Trim());
}
