/*
 * Drives the agent console pages end to end through one signed-in session shared by the class
 * fixture, and checks both the rendered HTML and the database rows. Each test enrols its own agent
 * through the agent API under a distinct hostname, so tests do not see each other's agents on the
 * shared server. The steps follow a fixed rhythm: GET a page, POST a handler on it, then GET again
 * to read the alerts and state the handler left behind. For config saves, the ConfigVersion column
 * in AgentConfigs is the measure of whether a change was stored or refused.
 */
using System.Net;
using System.Net.Http.Json;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>
/// Through the running server's console, on agents enrolled through the agent API:
/// agent details, agent config and agent diagnostics.
/// </summary>
public class AgentsConsoleTests(SignedInConsole console) : IClassFixture<SignedInConsole>
{
    private ServerFixture Server => console.Server;
    /// <summary>
    /// Html and Alerts are read after each request and describe the most recently fetched response,
    /// so every assertion has to follow the request it checks.
    /// </summary>
    private ConsoleSession S => console.Session;

    [Fact]
    public async Task Details_ApprovesAPendingAgent_ShowsPolicy_IssuesEachCommand_RevokesAndDeletes()
    {
        // requireApproval makes the agent start in the pending state, which is why the page shows
        // the approval notice before Approve is posted.
        using var agent = await console.EnrolAsync("DETAILS-01", requireApproval: true);
        var page = "/Agents/Details?id=" + agent.Id;
        await S.GetAsync(page);
        Assert.Contains("This agent is awaiting approval.", S.Html);
        Assert.Contains("<td>Auto-logon</td>", S.Html);

        await S.PostAsync(page + "&handler=Approve");
        await S.GetAsync(page);
        Assert.Equal("Enrolled", SignedInConsole.Text(S.Html, "enrollmentState"));

        foreach (var (type, _) in Pages.Agents.DetailsModel.IssuableCommands)
            await S.PostAsync(page + "&handler=Issue", ("CommandType", type));
        // A type that is not in the issuable list is refused with an alert and writes no Commands
        // row.
        await S.PostAsync(page + "&handler=Issue", ("CommandType", "Force-Logoff"));
        await S.GetAsync(page);
        Assert.Contains("Unknown or missing command type.", S.Alerts);
        Assert.Contains("<td class=\"mono\">update-agent</td>", S.Html);
        // Counts only this agent's rows in state 0, so commands belonging to other tests' agents
        // do not affect the total.
        Assert.Equal(5L, await Server.ScalarAsync<long>("SELECT count(*) FROM \"Commands\" WHERE \"AgentId\" = @p0 AND \"State\" = 0", agent.Id));

        await S.PostAsync(page + "&handler=Revoke");
        await S.GetAsync(page);
        Assert.Equal("Revoked", SignedInConsole.Text(S.Html, "enrollmentState"));

        // Delete answers with a redirect to /Fleet, and the deletion alert is read there; after
        // that, the details page returns 404.
        Assert.Equal("/Fleet", ConsoleSession.Location(await S.PostAsync(page + "&handler=Delete")));
        await S.GetAsync("/Fleet");
        Assert.Contains("Agent DETAILS-01 deleted", S.Alerts);
        Assert.Equal(HttpStatusCode.NotFound, (await S.GetAsync(page)).StatusCode);
    }

    [Fact]
    public async Task Details_RevealsAndResetsTheLocalPassword_EachOnceAndAudited()
    {
        using var agent = await console.EnrolAsync("DETAILS-02");
        await S.GetAsync("/Agents/Config?id=" + agent.Id);
        // Reveal needs a stored local password, so a LocalAccount credential is saved on the
        // config page first.
        await S.PostAsync($"/Agents/Config?id={agent.Id}&handler=Credential",
            ("Cred.Type", "LocalAccount"), ("Cred.Username", "kiosk"), ("Cred.Password", "Kiosk-Pass-1"));

        var page = "/Agents/Details?id=" + agent.Id;
        await S.GetAsync(page);
        await S.PostAsync(page + "&handler=Reveal");
        await S.GetAsync(page);
        Assert.Equal("Kiosk-Pass-1", SignedInConsole.Text(S.Html, "revealedPassword"));

        await S.PostAsync(page + "&handler=ResetPassword");
        await S.GetAsync(page);
        Assert.Contains("Local password reset queued", S.Alerts);
        var reset = SignedInConsole.Text(S.Html, "resetPassword");
        Assert.NotEqual("", reset);
        Assert.Contains("<td>Reveal</td>", S.Html);
        Assert.Contains("<td>Reset</td>", S.Html);
        await S.GetAsync(page);
        Assert.DoesNotContain("id=\"resetPassword\"", S.Html);
        // The reveal and the reset each write one successful audit row, which gives 2.
        Assert.Equal(2L, await Server.ScalarAsync<long>(
            "SELECT count(*) FROM \"CredentialAudits\" WHERE \"AgentId\" = @p0 AND \"Success\"", agent.Id));
    }

    [Fact]
    public async Task Details_AcceptsASuspectedCloneAsTheSameMachine()
    {
        using var agent = await console.EnrolAsync("DETAILS-03");
        // Two polls that report different fingerprints make the agent a suspected clone.
        await agent.PollAsync(new PollRequest { MachineFingerprint = "machine-a" });
        await agent.PollAsync(new PollRequest { MachineFingerprint = "machine-b" });
        var page = "/Agents/Details?id=" + agent.Id;
        await S.GetAsync(page);
        Assert.Contains("Possible clone.", S.Html);

        // Accepting keeps the most recently reported fingerprint, machine-b, as the agent's stored
        // one.
        await S.PostAsync(page + "&handler=AcceptMachine");
        await S.GetAsync(page);
        Assert.Contains("Accepted as the same machine.", S.Alerts);
        Assert.DoesNotContain("Possible clone.", S.Html);
        Assert.Equal("machine-b", await Server.ScalarAsync<string>("SELECT \"MachineFingerprint\" FROM \"Agents\" WHERE \"Id\" = @p0", agent.Id));
    }

    [Fact]
    public async Task Config_SetsLocalThenAdCredential_OverridesAndSchedule_EachMovingTheConfigVersion()
    {
        using var agent = await console.EnrolAsync("CONFIG-01");
        var page = "/Agents/Config?id=" + agent.Id;
        var version = await VersionAsync(agent.Id);
        // Posts one handler, then reloads the page and returns its alerts, so each save can be
        // asserted by its message.
        async Task<string> SaveAsync(string handler, params (string, string)[] fields)
        {
            await S.PostAsync($"{page}&handler={handler}", fields);
            await S.GetAsync(page);
            return S.Alerts;
        }
        // Asserts that the version rose strictly since the last check, then makes the new value
        // the baseline, so every save must move it on its own.
        async Task MovedAsync()
        {
            var now = await VersionAsync(agent.Id);
            Assert.True(now > version, $"config version {now} did not move from {version}");
            version = now;
        }

        await S.GetAsync(page);
        Assert.Contains("Credential saved.", await SaveAsync("Credential",
            ("Cred.Type", "LocalAccount"), ("Cred.Username", "kiosk"), ("Cred.Password", "Kiosk-Pass-1")));
        // A LocalAccount credential is stored with no Domain, so the joined query returns null.
        Assert.Null(await Server.ScalarAsync<string>("SELECT c.\"Domain\" FROM \"Credentials\" c JOIN \"AgentConfigs\" a ON a.\"CredentialId\" = c.\"Id\" WHERE a.\"AgentId\" = @p0", agent.Id));
        await MovedAsync();

        // A domain agent (Kerberos enrolment is Windows-only, so the row is marked as one) needs a configured domain.
        await Server.ExecuteSqlAsync("UPDATE \"Agents\" SET \"IdentityClass\" = 1, \"MachineDomain\" = 'corp.test' WHERE \"Id\" = @p0", agent.Id);
        (string, string)[] ad = [("Cred.Type", "ActiveDirectory"), ("Cred.Username", "kiosk-ad"), ("Cred.Password", "pw"), ("Cred.Domain", "corp.test")];
        // With the agent marked as a domain agent, an AD credential is refused until at least one
        // AD domain exists in settings.
        Assert.Contains("No AD domains are configured.", await SaveAsync("Credential", ad));
        await S.GetAsync("/Settings/AdDomains");
        // Configures corp.test as the only AD domain that a credential may name.
        await S.PostAsync("/Settings/AdDomains?handler=Save", ("Input.Domain", "corp.test"), ("Input.LdapsHost", "dc1.corp.test"),
            ("Input.LdapsPort", "636"), ("Input.BindUsername", "svc"), ("Input.BindSecret", "pw"));
        await S.GetAsync(page);
        Assert.Contains("Select a configured AD domain", await SaveAsync("Credential",
            [.. ad[..3], ("Cred.Domain", "other.test")]));
        Assert.Contains("Credential saved.", await SaveAsync("Credential", ad));
        Assert.Contains("(ActiveDirectory)", S.Html);
        await MovedAsync();

        Assert.Contains("Overrides saved.", await SaveAsync("Overrides", ("Ovr.AutoUnlock", "on"), ("Ovr.LockAfterLogon", "off"),
            ("Ovr.RotationSchedule", "30 2 * * 0"), ("Ovr.ScheduleJson", SignedInConsole.Weekdays), ("Ovr.PollIntervalSeconds", "15")));
        await MovedAsync();
        await S.GetAsync("/Agents/Details?id=" + agent.Id);
        // HtmlDecode lets the plain-text window summary match however the page encoded its
        // characters.
        Assert.Contains("Window: Mon,Tue,Wed,Thu,Fri 08:00–18:00, close: Logoff", WebUtility.HtmlDecode(S.Html));
        Assert.Contains("<td class=\"mono\">15</td>", S.Html);
    }

    [Theory]
    [InlineData("Credential", "Cred.Username", "", "Username and password are required")]
    [InlineData("Credential", "Cred.Type", "ActiveDirectory", "Domain is required for an Active Directory account.")]
    [InlineData("Overrides", "Ovr.PollIntervalSeconds", "4", "at least 5 seconds")]
    [InlineData("Overrides", "Ovr.RotationSchedule", "61 * * * *", "valid 5-field cron")]
    [InlineData("Overrides", "Ovr.ScheduleJson", """{"Enabled":true,"Windows":[{"Start":"25:00","End":"17:00","Days":[1]}]}""", "invalid time")]
    public async Task Config_RefusesAnEmptyFieldOrAnInvalidOverride_LeavingTheVersion(string handler, string field, string value, string error)
    {
        // The suffix, taken from a new GUID, gives each theory row its own agent and hostname on
        // the shared server.
        using var agent = await console.EnrolAsync("CONFIG-RULE-" + Guid.NewGuid().ToString("N")[..6]);
        var page = "/Agents/Config?id=" + agent.Id;
        var version = await VersionAsync(agent.Id);
        // Starts from a valid LocalAccount form and overwrites one field, so a row fails on that
        // field alone. For example, Cred.Type=ActiveDirectory keeps the username and password but
        // has no domain.
        var fields = new Dictionary<string, string> { ["Cred.Type"] = "LocalAccount", ["Cred.Username"] = "kiosk", ["Cred.Password"] = "pw" };
        fields[field] = value;
        await S.GetAsync(page);
        await S.PostAsync($"{page}&handler={handler}", fields.Select(f => (f.Key, f.Value)).ToArray());
        await S.GetAsync(page);
        Assert.Contains(error, S.Alerts);
        // An unchanged version shows that the refused post stored nothing.
        Assert.Equal(version, await VersionAsync(agent.Id));
    }

    [Fact]
    public async Task Diagnostics_TogglesLogging_FiltersAndPagesUploadedLines_DownloadsAndClears()
    {
        using var agent = await console.EnrolAsync("DIAG-01");
        var page = "/Agents/Diagnostics?id=" + agent.Id;
        await S.GetAsync(page);
        await S.PostAsync(page + "&handler=Toggle", ("enable", "true"));
        await S.GetAsync(page);
        Assert.Equal("on", SignedInConsole.Text(S.Html, "diagnosticsState"));
        // The toggle is checked both on the page and in the Diagnostics column, so the UI state
        // and the stored config agree.
        Assert.True(await Server.ScalarAsync<bool>("SELECT \"Diagnostics\" FROM \"AgentConfigs\" WHERE \"AgentId\" = @p0", agent.Id));

        // 60 lines: even ones from "poll", every tenth carries "needle".
        var upload = new AgentLogUpload
        {
            Lines = Enumerable.Range(0, 60).Select(i => new AgentLogLine
            {
                TimestampUtc = DateTimeOffset.UtcNow.AddSeconds(i), Source = i % 2 == 0 ? "poll" : "session",
                Text = $"line {i}" + (i % 10 == 0 ? " needle" : ""),
            }).ToList(),
        };
        (await agent.Http.PostAsJsonAsync("api/agent/logs", upload)).EnsureSuccessStatusCode();

        await S.GetAsync(page);
        Assert.Contains("Log (60 of 60 lines)", S.Html);
        Assert.Contains("1–50 of 60", S.Html);
        await S.GetAsync(page + "&p=2&size=50");
        Assert.Contains("51–60 of 60", S.Html);
        // The filters combine: "needle" is on i = 0, 10, …, 50, which are six lines, all even and
        // so all from "poll". That gives 6 of 60.
        await S.GetAsync(page + "&Q=needle&Source=poll");
        Assert.Contains("Log (6 of 60 lines)", S.Html);

        // The download is plain text with one line per stored entry, which gives 60 non-empty
        // lines; S.Html holds the body here.
        var download = await S.GetAsync(page + "&handler=Download");
        Assert.Equal("text/plain", download.Content.Headers.ContentType!.MediaType);
        Assert.Equal(60, S.Html.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);

        await S.GetAsync(page);
        // Clear removes every uploaded line, and the alert reports how many were removed (60).
        await S.PostAsync(page + "&handler=Clear");
        await S.GetAsync(page);
        Assert.Contains("Cleared 60 log line(s).", S.Alerts);
        await S.PostAsync(page + "&handler=Toggle", ("enable", "false"));
        await S.GetAsync(page);
        Assert.Equal("off", SignedInConsole.Text(S.Html, "diagnosticsState"));
    }

    /// <summary>
    /// Reads the agent's ConfigVersion, the counter the config tests compare before and after a
    /// save.
    /// </summary>
    private Task<long> VersionAsync(Guid agentId) =>
        Server.ScalarAsync<long>("SELECT \"ConfigVersion\" FROM \"AgentConfigs\" WHERE \"AgentId\" = @p0", agentId);
}
