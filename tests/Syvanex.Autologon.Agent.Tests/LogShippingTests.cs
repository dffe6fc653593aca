/*
 * Checks log upload and secret masking. Lines logged through an AgentLogBuffer provider and lines
 * from a provider-diag.log file in the data directory are sent by LogShipper to a loopback server.
 * The test then decodes the single upload and checks that each line is tagged with its source and
 * that no secret value survives. A theory calls LogRedactor directly on single lines.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Agent.Diagnostics;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Tests;

public class LogShippingTests
{
    [Fact]
    public async Task Buffered_agent_lines_and_provider_lines_are_uploaded_with_secrets_masked()
    {
        // Only the logs endpoint answers, with an empty JSON object; any other path gets 404.
        await using var server = await LoopbackAgentServer.StartAsync(path => path == "/api/agent/logs" ? new { } : null);
        using var dir = new TempDataDir();
        var store = new LocalAgentStore(dir.Path);
        // The stored config has diagnostics on, since the shipper is given the store.
        store.Write(new StoredConfig { Diagnostics = true });
        // A provider-side log line read from the data directory, carrying a secret as a key=value
        // pair.
        File.WriteAllText(Path.Combine(dir.Path, "provider-diag.log"),
            "2026-05-18 10:21:33.371 [PID:42] submit InstallToken=tok-123456\r\n");

        var buffer = new AgentLogBuffer();
        // Disposing the factory right after logging leaves the warning in the buffer, ready for
        // the shipper to drain.
        using (var factory = LoggerFactory.Create(b => b.AddProvider(buffer)))
            factory.CreateLogger("Test").LogWarning("reset password={Password} sent Authorization: Negotiate {Blob}",
                "hunter2", "YIIGhgYGKwYBBQUCoIIGejCCBnag");

        using var client = server.NewPollClient();
        await new LogShipper(client, store, buffer, dir.Path, NullLogger<LogShipper>.Instance).ShipAsync(default);

        var upload = JsonSerializer.Deserialize<AgentLogUpload>(
            Assert.Single(server.Requests, r => r.Path == "/api/agent/logs").Body, JsonSerializerOptions.Web)!;
        var text = string.Join("\n", upload.Lines.Select(l => l.Source + "|" + l.Text));
        // Agent lines come out as "Level Category: message". Both the password value and the
        // Negotiate blob are masked as ***.
        Assert.Contains("agent|Warning Test: reset password=*** sent Authorization: Negotiate ***", text);
        Assert.Contains("provider|2026-05-18 10:21:33.371 [PID:42] submit InstallToken=***", text);
        Assert.DoesNotContain("hunter2", text);
        Assert.DoesNotContain("tok-123456", text);
        // The shipper drained the buffer, so a later upload would not send these lines again.
        Assert.Empty(buffer.Drain(10));
    }

    /// <summary>
    /// A quoted value is masked whole, spaces included, and its quote style is kept. Text without a
    /// secret key passes through unchanged.
    /// </summary>
    [Theory]
    [InlineData("{\"NewPassword\":\"a b c\",\"user\":\"kiosk\"}", "{\"NewPassword\":\"***\",\"user\":\"kiosk\"}")]
    [InlineData("client_secret='x y'", "client_secret='***'")]
    [InlineData("Local password changed for user 'kiosk'", "Local password changed for user 'kiosk'")]
    public void Redact_masks_secret_values_and_leaves_other_text(string line, string expected)
        => Assert.Equal(expected, LogRedactor.Redact(line));
}
