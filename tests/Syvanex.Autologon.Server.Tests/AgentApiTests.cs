/*
 * Exercises the agent-facing API through the enrol and agent listeners, using TestAgent clients
 * that hold the certificate issued at enrolment. Results are checked through the admin API and
 * through direct SQL and EF queries on the shared server. InitializeAsync allows workgroup
 * enrolment before each test, because every enrolment here goes that way. The tests follow the
 * path from enrolment and its refusals to polls that carry config, commands, licence and rotation
 * verdicts, then on to log uploads and certificate renewal.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>The agent API through the running server's enrol and agent ports (the logo
/// route is covered with the console's Branding page in SettingsPagesTests).</summary>
public class AgentApiTests(ServerFixture server) : IClassFixture<ServerFixture>, IAsyncLifetime
{
    /// <summary>
    /// xUnit calls this before each test in the class, so workgroup enrolment is allowed even if
    /// another test on the shared server changed it.
    /// </summary>
    public Task InitializeAsync() => TestAgent.AllowWorkgroupEnrollmentAsync(server);
    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task WorkgroupEnrolmentSignsTheCsr_CaEndpointsAnswer()
    {
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "KIOSK-ENROL");

        using var http = server.CreateClient(server.EnrollUri);
        // The CA served by the enrol listener is the agent's first trust anchor and the issuer of
        // its client certificate.
        using var ca = X509Certificate2.CreateFromPem(await http.GetStringAsync("api/agent/enroll/ca"));
        Assert.Equal(ca.Thumbprint, agent.Trust[0].Thumbprint);
        Assert.Equal(ca.Subject, agent.Certificate.Issuer);
        // The issued certificate's subject contains the agent id, not just the hostname.
        Assert.Contains(agent.Id.ToString(), agent.Certificate.Subject);
        // No rotation in progress: no successor for the current CA.
        var successor = await http.GetAsync($"api/agent/enroll/ca-successor?from={CaEndorsement.Sha256Hex(ca)}");
        Assert.Equal(HttpStatusCode.NotFound, successor.StatusCode);
        Assert.Equal((int)AgentEnrollmentState.Enrolled,
            await server.ScalarAsync<int>("SELECT \"EnrollmentState\" FROM \"Agents\" WHERE \"Id\" = @p0", agent.Id));
        // An Enrolled agent's certificate is accepted for polling, in contrast with the pending
        // agent in the next test.
        Assert.Equal(HttpStatusCode.OK, (await agent.Http.PostAsJsonAsync("api/agent/poll", new PollRequest())).StatusCode);
    }

    [Fact]
    public async Task ApprovalTokenGivesAPendingAgent_ThatCannotPoll()
    {
        // An approval token still issues a certificate, but leaves the agent in PendingApproval.
        using var agent = await TestAgent.EnrollAsync(server,
            (await TestAgent.CreateTokenAsync(server, requireApproval: true)).Token, "KIOSK-PENDING");

        Assert.Equal((int)AgentEnrollmentState.PendingApproval,
            await server.ScalarAsync<int>("SELECT \"EnrollmentState\" FROM \"Agents\" WHERE \"Id\" = @p0", agent.Id));
        var poll = await agent.Http.PostAsJsonAsync("api/agent/poll", new PollRequest());
        // Polling is refused with 401 until the agent is approved.
        Assert.Equal(HttpStatusCode.Unauthorized, poll.StatusCode);
    }

    [Theory]
    [InlineData("expired-token", HttpStatusCode.Unauthorized)]
    [InlineData("used-up-token", HttpStatusCode.Unauthorized)]
    [InlineData("revoked-token", HttpStatusCode.Unauthorized)]
    [InlineData("duplicate-hostname", HttpStatusCode.Conflict)]
    [InlineData("ntlm-negotiate", HttpStatusCode.Unauthorized)]
    [InlineData("ecdsa-csr", HttpStatusCode.BadRequest)]
    public async Task EnrolmentIsRefused(string why, HttpStatusCode expected)
    {
        // A cap of 1 means a single earlier enrolment uses the token up, as in the used-up-token
        // case.
        var (tokenId, token) = await TestAgent.CreateTokenAsync(server, countCap: 1);
        var hostname = "KIOSK-" + why;
        using var rsa = RSA.Create(2048);
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Only the ecdsa-csr case signs its CSR with a P-256 key, and that gives 400. Every other
        // case sends an RSA 2048 CSR.
        var csr = TestAgent.Csr(why == "ecdsa-csr" ? ecdsa : rsa);
        string? authorization = null;
        switch (why)
        {
            case "expired-token":
                // The expiry is moved a minute into the past directly in the database.
                await server.ExecuteSqlAsync("UPDATE \"EnrollmentTokens\" SET \"Expiry\" = now() - interval '1 minute' WHERE \"Id\" = @p0", tokenId);
                break;
            case "used-up-token":
                (await TestAgent.EnrollAsync(server, token, hostname + "-FIRST")).Dispose();
                break;
            case "revoked-token":
                using (var admin = server.CreateAdminClient())
                    (await admin.DeleteAsync($"api/admin/tokens/{tokenId}")).EnsureSuccessStatusCode();
                break;
            case "duplicate-hostname":
                (await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, hostname)).Dispose();
                hostname = " " + hostname.ToLowerInvariant() + " ";
                break;
            case "ntlm-negotiate":
                // A Negotiate header carrying an NTLMSSP message, not a Kerberos ticket.
                authorization = "Negotiate " + Convert.ToBase64String("NTLMSSP\0\u0001\0\0\0\u0007\u0082\u0008\u00a2"u8);
                break;
        }

        using var response = await TestAgent.PostEnrollAsync(server, token, hostname, csr, authorization);

        Assert.Equal(expected, response.StatusCode);
        // A refused mechanism gets no Negotiate challenge and never falls back to the workgroup path.
        if (why == "ntlm-negotiate") Assert.Empty(response.Headers.WwwAuthenticate);
        // The count compares trimmed, lower-cased hostnames. It is 1 only for the duplicate case,
        // where the first agent exists. Every other case must have added no row at all.
        Assert.Equal(why == "duplicate-hostname" ? 1L : 0L, await server.ScalarAsync<long>(
            "SELECT count(*) FROM \"Agents\" WHERE lower(\"Hostname\") = lower(@p0)", hostname.Trim()));
    }

    [Fact]
    public async Task PollSendsConfigWhenBehind_DeliversCommands_RecordsResults_PromotesResetPassword()
    {
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "KIOSK-POLL");
        using var console = AdminApiPkiTests.ConsoleAdmin(server);
        (await console.PutAsJsonAsync($"api/admin/agents/{agent.Id}/credential",
            new { type = "LocalAccount", username = "kiosk", password = "Old-Pass-1" })).EnsureSuccessStatusCode();

        // A poll with no config version is behind, so the full config body with the credential
        // comes back.
        var behind = (await agent.PollAsync(new PollRequest())).ConfigVerdict;
        Assert.False(behind.Current);
        Assert.Equal("Old-Pass-1", behind.ConfigBody!.Credential!.Password);
        // Echoing the returned version and hash makes the next poll Current, and the body is then
        // left out.
        var held = new PollRequest { ConfigVersion = behind.ConfigVersion!.Value, ConfigHash = behind.ConfigHash! };
        var current = await agent.PollAsync(held);
        Assert.True(current.ConfigVerdict.Current);
        Assert.Null(current.ConfigVerdict.ConfigBody);

        using var admin = server.CreateAdminClient();
        // The command parameters travel as a JSON string in paramsJson.
        var reset = JsonSerializer.Serialize(new ResetPasswordParams { Username = "kiosk", NewPassword = "New-Pass-2" });
        (await admin.PostAsJsonAsync($"api/admin/agents/{agent.Id}/commands", new { type = "reset-password", paramsJson = reset }))
            .EnsureSuccessStatusCode();
        var command = Assert.Single((await agent.PollAsync(held)).PendingCommands);
        Assert.Equal(CommandTypes.ResetPassword, command.Type);

        // The same request object is reused. From here on it also reports the command result.
        held.CommandResults = [new CommandResultItem { CommandId = command.CommandId, Success = true, Detail = "applied" }];
        // Acknowledging the successful reset removes the command from the pending list. It also
        // makes the reset password part of the config, so the body is sent again with New-Pass-2.
        var acked = await agent.PollAsync(held);

        Assert.Empty(acked.PendingCommands);
        Assert.Equal("New-Pass-2", acked.ConfigVerdict.ConfigBody!.Credential!.Password);
        await using var db = server.NewDbContext();
        var row = await db.Commands.SingleAsync(c => c.Id == command.CommandId);
        // The stored row is Acknowledged with the reported result, and its ParamsJson is null
        // after acknowledgement.
        Assert.Equal((CommandState.Acknowledged, true, "applied", null), (row.State, row.ResultSuccess, row.ResultDetail, row.ParamsJson));
    }

    [Fact]
    public async Task FreeTierLicensesTheFirstFiveAgents()
    {
        // A server of its own starts with no agents, so the seat count here is not affected by
        // other tests.
        await using var fresh = await ServerFixture.StartAsync();
        await TestAgent.AllowWorkgroupEnrollmentAsync(fresh);
        var token = (await TestAgent.CreateTokenAsync(fresh, countCap: 6)).Token;
        var agents = new List<TestAgent>();
        // One token with a cap of 6 enrols KIOSK-0 to KIOSK-5 in order.
        for (var i = 0; i < 6; i++) agents.Add(await TestAgent.EnrollAsync(fresh, token, $"KIOSK-{i}"));

        var verdicts = new List<LicenseVerdict>();
        foreach (var agent in agents) verdicts.Add((await agent.PollAsync(new PollRequest())).License!);

        Assert.All(verdicts, v => Assert.Equal("Free", v.Tier));
        // The seat limit is 5, so when the agents poll in enrolment order, KIOSK-5 is the one not
        // licensed for auto-logon.
        Assert.Equal([true, true, true, true, true, false], verdicts.Select(v => v.LicensedForAutoLogon));
        // The agents are disposed only after the asserts pass.
        agents.ForEach(a => a.Dispose());
    }

    [Fact]
    public async Task ADifferentMachineFingerprintIsFlaggedAsAClone_AndWithheldConfigAndCommands()
    {
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "KIOSK-CLONE");
        // The first fingerprint reported is recorded for the agent.
        await agent.PollAsync(new PollRequest { MachineFingerprint = "fp-original" });
        using var admin = server.CreateAdminClient();
        (await admin.PostAsJsonAsync($"api/admin/agents/{agent.Id}/commands", new { type = "force-logoff" })).EnsureSuccessStatusCode();

        // A different fingerprint from the same certificate gets neither config nor the queued
        // force-logoff command.
        var clone = await agent.PollAsync(new PollRequest { MachineFingerprint = "fp-other" });

        Assert.False(clone.ConfigVerdict.Current);
        Assert.Null(clone.ConfigVerdict.ConfigBody);
        Assert.Empty(clone.PendingCommands);
        var detail = await admin.GetFromJsonAsync<JsonElement>($"api/admin/agents/{agent.Id}");
        Assert.NotEqual(JsonValueKind.Null, detail.GetProperty("cloneSuspectedAt").ValueKind);
        Assert.Equal("fp-other", detail.GetProperty("cloneConflictFingerprint").GetString());
        // Exactly one AgentIdentity entry is written to the server log for this agent.
        Assert.Equal(1L, await server.ScalarAsync<long>(
            "SELECT count(*) FROM \"ServerLogEntries\" WHERE \"AgentId\" = @p0 AND \"Category\" = @p1",
            agent.Id, (int)ServerLogCategory.AgentIdentity));
    }

    [Fact]
    public async Task AutoLogonFailureAndRecoveryAreWrittenToTheServerLog()
    {
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "KIOSK-LOGON");
        var failure = new AutoLogonFailureReport { Status = "0xC000006D", SubStatus = "0xC000006A" };
        await agent.PollAsync(new PollRequest { AutoLogonFailure = failure });
        // The same failure is reported twice, and then a poll with no failure follows.
        await agent.PollAsync(new PollRequest { AutoLogonFailure = failure });
        await agent.PollAsync(new PollRequest());

        await using var db = server.NewDbContext();
        var messages = await db.ServerLogEntries
            .Where(e => e.AgentId == agent.Id && e.Category == ServerLogCategory.AutoLogon)
            .OrderBy(e => e.Id).Select(e => e.Message).ToListAsync();
        // Assert.Collection requires exactly two entries: one for the failure and one for the
        // recovery. A repeated identical report therefore adds no entry.
        Assert.Collection(messages,
            m => Assert.StartsWith("Auto-logon failing on KIOSK-LOGON: wrong password.", m),
            m => Assert.StartsWith("Auto-logon on KIOSK-LOGON is no longer blocked (was: wrong password)", m));
    }

    [Fact]
    public async Task UnknownOrRevokedAgentIsRefused()
    {
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "KIOSK-REVOKED");
        using var admin = server.CreateAdminClient();
        (await admin.DeleteAsync($"api/admin/agents/{agent.Id}")).EnsureSuccessStatusCode();

        var revoked = await agent.Http.PostAsJsonAsync("api/agent/poll", new PollRequest());
        Assert.Equal(HttpStatusCode.Unauthorized, revoked.StatusCode);
        // After delete, the certificate still chains to the CA, but the allow-list check refuses
        // it with this exact body.
        Assert.Equal("Agent certificate not in allow-list", await revoked.Content.ReadAsStringAsync());

        // A certificate the server's CA never signed.
        using var key = RSA.Create(2048);
        using var stranger = new CertificateRequest("CN=stranger", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // UseCertificate switches the client certificate that the agent's HTTP client presents.
        agent.UseCertificate(stranger);
        var unknown = await agent.Http.PostAsJsonAsync("api/agent/poll", new PollRequest());
        Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
        // A self-signed certificate fails chain validation before the allow-list is consulted.
        Assert.StartsWith("Client certificate chain validation failed", await unknown.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LogUploadIsStoredForTheAdminApi()
    {
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "KIOSK-LOGS");
        var upload = new AgentLogUpload
        {
            Lines =
            [
                new AgentLogLine { TimestampUtc = DateTimeOffset.UtcNow, Source = "poll", Text = "first" },
                new AgentLogLine { TimestampUtc = DateTimeOffset.UtcNow, Source = " ", Text = "second" },
            ],
        };

        var response = await agent.Http.PostAsJsonAsync("api/agent/logs", upload);

        Assert.Equal(2, (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accepted").GetInt32());
        using var admin = server.CreateAdminClient();
        var logs = await admin.GetFromJsonAsync<JsonElement>($"api/admin/agents/{agent.Id}/logs");
        Assert.Equal(2, logs.GetProperty("count").GetInt32());
        // The assertion fixes the returned order as the second line before the first.
        Assert.Equal(["agent:second", "poll:first"], logs.GetProperty("lines").EnumerateArray()
            .Select(l => l.GetProperty("source").GetString() + ":" + l.GetProperty("text").GetString()));
    }

    [Fact]
    public async Task RenewCertIsRefusedUntilDue_ThenIssuesACertificateThatBecomesCurrent()
    {
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "KIOSK-RENEW");
        using var key = RSA.Create(2048);
        var renew = new RenewCertRequest { CsrPem = TestAgent.Csr(key) };
        // This is the SHA-256 hex of the trust anchor, which is the form the server uses for CA
        // thumbprints.
        var active = CaEndorsement.Sha256Hex(agent.Trust[0]);
        var trusting = new PollRequest { TrustedCaThumbprints = [active] };
        Assert.False((await agent.PollAsync(trusting)).CaRotation!.RenewClientCert);
        // A certificate that is not yet due is refused renewal with 409, matching RenewClientCert
        // being false.
        Assert.Equal(HttpStatusCode.Conflict, (await agent.Http.PostAsJsonAsync("api/agent/renew-cert", renew)).StatusCode);

        // Inside the 60-day expiry window.
        await server.ExecuteSqlAsync("UPDATE \"Agents\" SET \"CertExpiry\" = now() + interval '10 days' WHERE \"Id\" = @p0", agent.Id);
        // An expiry of now + 10 days is within the 60-day window, so the poll now asks for
        // renewal.
        Assert.True((await agent.PollAsync(trusting)).CaRotation!.RenewClientCert);
        var response = await agent.Http.PostAsJsonAsync("api/agent/renew-cert", renew);
        var renewed = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<RenewCertResponse>())!;
        // The renewed certificate is issued by the active CA, reported by its SHA-256 hex
        // thumbprint.
        Assert.Equal(active, renewed.IssuerCaThumbprint);

        using var cert = X509Certificate2.CreateFromPem(renewed.ClientCertPem);
        agent.UseCertificate(cert.CopyWithPrivateKey(key));
        // Polling with the new certificate makes it current. After that, the pending thumbprint is
        // cleared.
        await agent.PollAsync(trusting);
        await using var db = server.NewDbContext();
        var row = await db.Agents.SingleAsync(a => a.Id == agent.Id);
        Assert.Equal((cert.Thumbprint, null), (row.CertThumbprint, row.PendingCertThumbprint));
        // The new certificate is not near expiry, so the poll stops asking for renewal.
        Assert.False((await agent.PollAsync(trusting)).CaRotation!.RenewClientCert);
    }
}
