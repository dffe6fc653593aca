/*
 * Runs PollLoop against the loopback server until one poll response has been applied, then reloads
 * the store from disk and compares it setting by setting with the ConfigBody that was served. The
 * loop is built from the real executor, log shipper and logo sync, all sharing one store, runtime
 * and poll client. The stored licence fields and the clock watermark are checked against the
 * served verdict and server time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Agent.Commands;
using Syvanex.Autologon.Agent.Diagnostics;
using Syvanex.Autologon.Agent.Poll;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Tests;

public class PollLoopTests
{
    [Fact]
    public async Task A_config_from_the_server_becomes_the_stored_config_with_every_setting_and_the_licence_verdict()
    {
        // Every setting differs from its default, so a setting left uncopied shows.
        var body = new ConfigBody
        {
            Credential = new CredentialPayload { Type = CredentialType.ActiveDirectory, Username = "kiosk", Domain = "CORP", Password = "pw" },
            AutoLogon = true, AutoUnlock = true, ScheduledLogon = true, Diagnostics = true,
            LogonSchedule = "07:00", AutoRelogon = true, LockAfterLogon = true,
            CloseProgramsBeforeLogoff = false, SuppressNativeAutoLogon = false,
            HandleLegalNotice = true, HandleCtrlAltDel = true, RotationEnabled = true,
            RotationSchedule = "weekly", PollIntervalSeconds = 120, ScheduleJson = "{\"enabled\":false}",
            LastRotatedAt = new DateTimeOffset(2026, 4, 1, 8, 0, 0, TimeSpan.Zero),
        };
        // Both are kept so the test can compare them exactly with the stored watermark and
        // deadline.
        var serverTime = DateTimeOffset.UtcNow;
        var deadline = serverTime.AddDays(7);
        await using var server = await LoopbackAgentServer.StartAsync(path => path == "/api/agent/poll"
            ? new PollResponse
            {
                ServerTime = serverTime,
                License = new LicenseVerdict { Tier = "Free", LicensedForAutoLogon = false, LicenseCheckDeadlineUtc = deadline },
                ConfigVerdict = new ConfigVerdict { ConfigVersion = 7, ConfigHash = "h7", ConfigBody = body },
            }
            : null);

        using var dir = new TempDataDir();
        var store = new LocalAgentStore(dir.Path);
        var runtime = new AgentRuntime(store);
        using var client = server.NewPollClient();
        var changer = new LocalPasswordChanger(NullLogger<LocalPasswordChanger>.Instance);
        // Collaborators are real, with null loggers; the loop receives the same client and store
        // that the test inspects.
        var loop = new PollLoop(client, store,
            new CommandExecutor(store, new RotationExecutor(changer, NullLogger<RotationExecutor>.Instance), changer, runtime, NullLogger<CommandExecutor>.Instance),
            runtime,
            new LogShipper(client, store, new AgentLogBuffer(), dir.Path, NullLogger<LogShipper>.Instance),
            new LogoSync(client, dir.Path, NullLogger<LogoSync>.Instance),
            NullLogger<PollLoop>.Instance);

        // A thirty-second cap, so a loop that never stores the licence ends the wait instead of
        // hanging.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = loop.RunAsync(Guid.NewGuid(), cts.Token);
        // The licence deadline is null until a response has been applied, so its presence marks
        // the end of the first poll.
        while (store.Current?.LicenseCheckDeadlineUtc is null && !cts.IsCancellationRequested)
            await Task.Delay(50);
        cts.Cancel();
        // Cancelling is how the loop is stopped, so the cancellation exception is expected and
        // ignored.
        try { await run; } catch (OperationCanceledException) { }

        var reloaded = new LocalAgentStore(dir.Path);
        Assert.True(reloaded.TryLoad());
        var stored = reloaded.Current!;
        // Every ConfigBody property except Credential must appear on StoredConfig under the same
        // name with an equal JSON value. Credential is checked apart because the stored credential
        // is a different type.
        var expected = JsonSerializer.SerializeToNode(body)!.AsObject();
        expected.Remove(nameof(ConfigBody.Credential));
        var actual = JsonSerializer.SerializeToNode(stored)!.AsObject();
        foreach (var (setting, value) in expected)
            Assert.True(JsonNode.DeepEquals(value, actual[setting]), setting);
        Assert.Equal(("ActiveDirectory", "kiosk", "CORP", "pw"),
            (stored.Credential!.Type, stored.Credential.Username, stored.Credential.Domain, stored.Credential.Password));
        // MaxSeenUtc equals the server's time, so the watermark comes from the response and not
        // from the local clock.
        Assert.Equal((7L, "h7", false, deadline, serverTime),
            (stored.ConfigVersion, stored.ConfigHash, stored.LicensedForAutoLogon, stored.LicenseCheckDeadlineUtc, stored.MaxSeenUtc));
        // LicensedForAutoLogon is false, so the verdict is false even though the deadline lies a
        // week ahead.
        Assert.False(stored.LicenseAllowsAutoLogon(DateTimeOffset.UtcNow));
    }
}
