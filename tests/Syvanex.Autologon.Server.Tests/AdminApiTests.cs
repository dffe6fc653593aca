/*
 * Tests the /api/admin routes against one server shared by every test in this class. For that
 * reason each test creates its own group, token or agent with its own names. Effects of the
 * per-agent routes are read back through an enrolled agent's poll and through the admin detail and
 * logs routes. The class also covers the token gate on each listener, group creation and
 * schedules, token revocation, the refused certificate push in the default SelfSigned mode, and
 * the free licence tier with a refused install.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>The admin API under /api/admin with X-Admin-Token, on the running server.</summary>
public class AdminApiTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// A missing or wrong token gives 401 on the admin port. On the enrol port, even the correct
    /// token gives 404.
    /// </summary>
    [Theory]
    [InlineData(null, "admin", HttpStatusCode.Unauthorized)]
    [InlineData("wrong-token", "admin", HttpStatusCode.Unauthorized)]
    // The agent ports hide the admin routes even from a caller holding the token.
    [InlineData("right", "enrol", HttpStatusCode.NotFound)]
    public async Task AdminRoutesNeedTheToken(string? token, string port, HttpStatusCode expected)
    {
        using var http = server.CreateClient(port == "admin" ? server.AdminUri : server.EnrollUri);
        // "right" is swapped for the fixture's real admin token, and any other non-null value is
        // sent as given.
        if (token is not null) http.DefaultRequestHeaders.Add("X-Admin-Token", token == "right" ? server.AdminToken : token);
        Assert.Equal(expected, (await http.GetAsync("api/admin/agents")).StatusCode);
    }

    [Fact]
    public async Task GroupsAreListedCreatedAndScheduled()
    {
        using var admin = server.CreateAdminClient();
        // The anonymous type is reused below with `with` to vary single fields.
        var group = new { name = "Lobby kiosks", pollIntervalSeconds = 30, autoLogon = true, autoUnlock = false };
        var created = await (await admin.PostAsJsonAsync("api/admin/groups", group)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var id = created.GetProperty("id").GetGuid();

        // Posting the same name a second time gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("api/admin/groups", group)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("api/admin/groups", group with { name = "Fast", pollIntervalSeconds = 4 })).StatusCode);
        var groups = await admin.GetFromJsonAsync<JsonElement>("api/admin/groups");
        // Within this class only this test creates groups, so the list is exactly Default plus
        // this group. Order() makes the check independent of the server's ordering.
        Assert.Equal(["Default", "Lobby kiosks"], groups.EnumerateArray().Select(g => g.GetProperty("name").GetString()).Order());

        var schedule = await admin.PutAsJsonAsync($"api/admin/groups/{id}/schedule",
            new { scheduleJson = """{"Enabled":true,"Windows":[{"Start":"08:00","End":"18:00","Days":[1,2,3,4,5]}]}""" });
        // One entry in Windows is summarised as "1 window(s)".
        Assert.Equal("1 window(s)", (await schedule.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("schedule").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"api/admin/groups/{id}/schedule", new { scheduleJson = "{not json" })).StatusCode);
        // An unknown group id gives 404 even though the scheduleJson here is empty.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"api/admin/groups/{Guid.NewGuid()}/schedule", new { scheduleJson = "" })).StatusCode);
    }

    [Fact]
    public async Task TokensAreCreatedListedAndRevoked()
    {
        using var admin = server.CreateAdminClient();
        var (id, token) = await TestAgent.CreateTokenAsync(server, countCap: 3);
        // Only the length of the raw token string is checked.
        Assert.Equal(43, token.Length);
        // An unknown groupId is a 400, not a 404, on token creation.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("api/admin/tokens", new { groupId = Guid.NewGuid(), countCap = 1 })).StatusCode);

        (await admin.DeleteAsync($"api/admin/tokens/{id}")).EnsureSuccessStatusCode();

        // A revoked token is still listed. remainingCount stays at the cap of 3 because nothing
        // enrolled with it, and the group is Default because the helper was given no group.
        var listed = (await admin.GetFromJsonAsync<JsonElement>("api/admin/tokens")).EnumerateArray().Single(t => t.GetProperty("id").GetGuid() == id);
        Assert.Equal((3, 3, true, "Default"), (listed.GetProperty("enrollmentCountCap").GetInt32(), listed.GetProperty("remainingCount").GetInt32(),
            listed.GetProperty("isRevoked").GetBoolean(), listed.GetProperty("group").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"api/admin/tokens/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task AgentRoutes_ListDetailCredentialScheduleCommandsDiagnosticsLogsRevoke()
    {
        // Workgroup enrolment has to be allowed before TestAgent.EnrollAsync can succeed.
        await TestAgent.AllowWorkgroupEnrollmentAsync(server);
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "KIOSK-ADMIN");
        using var admin = server.CreateAdminClient();
        var url = $"api/admin/agents/{agent.Id}";
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement>("api/admin/agents")).EnumerateArray(), a => a.GetProperty("id").GetGuid() == agent.Id);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/admin/agents/{Guid.NewGuid()}")).StatusCode);

        // The credential carries a password, so only the HTTPS console listener takes it.
        var credential = new { type = "LocalAccount", username = "kiosk", password = "Kiosk-Pass-1" };
        // The same valid credential that the admin listener refuses with 400 is accepted on the
        // console listener just below.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync(url + "/credential", credential)).StatusCode);
        using var console = AdminApiPkiTests.ConsoleAdmin(server);
        (await console.PutAsJsonAsync(url + "/credential", credential)).EnsureSuccessStatusCode();
        // Only the type differs, so the 400 shows that "Kerberos" is not an accepted credential
        // type.
        Assert.Equal(HttpStatusCode.BadRequest, (await console.PutAsJsonAsync(url + "/credential", credential with { type = "Kerberos" })).StatusCode);

        (await admin.PutAsJsonAsync(url + "/schedule", new { scheduleJson = """{"Enabled":true,"Events":[{"Action":"Logoff","Time":"22:00","Days":[0,6]}]}""" })).EnsureSuccessStatusCode();
        (await admin.PutAsJsonAsync(url + "/diagnostics", new { enable = true })).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync(url + "/commands", new { type = " refetch-config " })).EnsureSuccessStatusCode();
        // A command type outside the known set gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(url + "/commands", new { type = "format-disk" })).StatusCode);

        // A single poll with no config version returns everything set above: credential, the
        // AutoLogon flag from Default's settings, diagnostics, schedule and the queued command.
        var poll = await agent.PollAsync(new PollRequest());
        var body = poll.ConfigVerdict.ConfigBody!;
        Assert.Equal(("kiosk", "Kiosk-Pass-1", true, true), (body.Credential!.Username, body.Credential.Password, body.AutoLogon, body.Diagnostics));
        Assert.Contains("\"22:00\"", body.ScheduleJson);
        Assert.Equal(CommandTypes.RefetchConfig, Assert.Single(poll.PendingCommands).Type);
        var detail = await admin.GetFromJsonAsync<JsonElement>(url);
        // The detail's mmdSignVersion equals the config version the agent just received.
        Assert.Equal(poll.ConfigVerdict.ConfigVersion, detail.GetProperty("mmdSignVersion").GetInt64());
        await agent.Http.PostAsJsonAsync("api/agent/logs", new AgentLogUpload { Lines = [new AgentLogLine { Source = "poll", Text = "line" }] });
        // Log lines uploaded while diagnostics are on are counted by the admin logs route.
        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonElement>(url + "/logs")).GetProperty("count").GetInt32());
        // Turning diagnostics off drops the collected lines.
        (await admin.PutAsJsonAsync(url + "/diagnostics", new { enable = false })).EnsureSuccessStatusCode();
        Assert.Equal(0, (await admin.GetFromJsonAsync<JsonElement>(url + "/logs")).GetProperty("count").GetInt32());

        (await admin.DeleteAsync(url)).EnsureSuccessStatusCode();
        // After delete, the agent row still exists and its enrollmentState reads 2.
        Assert.Equal(2, (await admin.GetFromJsonAsync<JsonElement>(url)).GetProperty("enrollmentState").GetInt32());
        // Once the agent is deleted, a new command is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(url + "/commands", new { type = "rotate" })).StatusCode);
    }

    [Fact]
    public async Task ConsoleCertificatePushIsRefusedOutsideManualMode()
    {
        // This fixture runs in SelfSigned mode, so the push is refused with 409 and a message that
        // names the current mode.
        using var console = AdminApiPkiTests.ConsoleAdmin(server);
        var response = await console.PutAsJsonAsync("api/admin/console-certificate", new { pfxBase64 = "AAAA" });
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Contains("console cert mode is 'SelfSigned'", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LicenceIsFreeTier_AndAnInstallIsRefusedWithTheVerifiersReason()
    {
        using var admin = server.CreateAdminClient();
        var status = await admin.GetFromJsonAsync<JsonElement>("api/admin/license");
        // With no licence installed, the server reports the Free tier with a seat limit of 5.
        Assert.Equal(("Free", 5), (status.GetProperty("tier").GetString(), status.GetProperty("seatLimit").GetInt32()));

        // This is base64url: padding is stripped and + and / become - and _, the encoding used for
        // JWT segments.
        static string B64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // A three-segment token with a JWT header and payload. It is refused before any signature
        // check, because no signing keys are pinned.
        var token = B64("""{"alg":"RS256","typ":"JWT"}""") + "." + B64("""{"sub":"x"}""") + ".c2ln";
        var install = await admin.PostAsJsonAsync("api/admin/license", new { token });

        Assert.Equal(HttpStatusCode.BadRequest, install.StatusCode);
        // The verifier's reason comes back as a JSON string body with status 400.
        Assert.Equal("No pinned signing keys are available", await install.Content.ReadFromJsonAsync<string>());
        // A licence check leaves the tier at Free and reports refreshed as false.
        var check = await (await admin.PostAsync("api/admin/license/check", null)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("Free", false), (check.GetProperty("tier").GetString(), check.GetProperty("refreshed").GetBoolean()));
    }
}
