/*
 * Exercises the CLI from outside: Capture swaps both console writers for StringWriters, runs the
 * delegate and always restores the originals. Main reaches the non-public entry point by
 * reflection so tests see the real exit codes. One test stands up a single-instance named pipe and
 * runs the agent's private client handler on it, so the CLI talks to genuine server code.
 * AsAgentSends serialises responses with the server's own JSON options, letting the formatting
 * tests feed PrintResponse the exact wire form. TempDir gives each agent store its own disposable
 * folder.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Agent;
using Syvanex.Autologon.Agent.Ipc;
using Syvanex.Autologon.Agent.Session;
using Syvanex.Autologon.Agent.Store;

namespace Syvanex.Autologon.Cli.Tests;

public class CliTests
{
    static async Task<(int Exit, string Out, string Err)> Capture(Func<Task<int>> run)
    {
        // Console writers are process-wide, so the finally block must restore them even when the
        // run throws.
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        try { return (await run(), o.ToString(), e.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    /// <summary>The CLI's entry point, as the runtime calls it.</summary>
    static Task<int> Main(params string[] args)
        => (Task<int>)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    /// <summary>
    /// No arguments and "help" both print usage on stdout, but only "help" counts as success.
    /// </summary>
    [Theory]
    [InlineData(new string[0], 1)]
    [InlineData(new[] { "help" }, 0)]
    public async Task Usage_is_printed_with_no_verb_and_for_help(string[] args, int exit)
    {
        var r = await Capture(() => Main(args));
        Assert.Equal(exit, r.Exit);
        Assert.Contains("autologon-cli status", r.Out);
    }

    [Fact]
    public async Task A_pipe_verb_with_no_service_listening_times_out_with_exit_2()
    {
        // With no server, ConnectAsync waits until the 10-second token fires, so this test takes
        // about ten seconds.
        var r = await Capture(() => Main("checkin"));
        Assert.Equal(2, r.Exit);
        Assert.Contains("timed out connecting to SyvanexAutologonAgent service", r.Err);
    }

    [Fact]
    public async Task A_verb_the_agent_refuses_prints_its_error_and_exits_1()
    {
        using var dir = new TempDir();
        var ipc = new IpcServer(new AgentRuntime(new LocalAgentStore(dir.Path)), NullLogger<IpcServer>.Instance);
        // The server stream exists before Main runs, so the client's connect finds it immediately.
        var pipe = new NamedPipeServerStream(IpcServer.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var handle = typeof(IpcServer).GetMethod("HandleClientAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Unwrap makes serve complete when the handler finishes, not when the continuation merely
        // hands back its task.
        var serve = pipe.WaitForConnectionAsync().ContinueWith(_ => (Task)handle.Invoke(ipc, [pipe, CancellationToken.None])!).Unwrap();

        var r = await Capture(() => Main("test-logon"));
        // Awaiting the handler surfaces any exception it threw after replying.
        await serve;

        Assert.Equal(1, r.Exit);
        Assert.Contains("Service returned error: Not available until Phase 3", r.Err);
    }

    /// <summary>The response line exactly as the agent's IpcServer writes it (its own JSON options).</summary>
    static string AsAgentSends(object? data)
    {
        // The private JsonOpts field is read so property names and casing match what the server
        // emits rather than serializer defaults.
        var opts = (JsonSerializerOptions)typeof(IpcServer).GetField("JsonOpts", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        return JsonSerializer.Serialize(new IpcResponse { Ok = true, Data = data }, opts);
    }

    [Fact]
    public async Task Status_and_config_print_the_agents_own_fields()
    {
        using var dir = new TempDir();
        var store = new LocalAgentStore(dir.Path);
        // LicensedForAutoLogon false must win over every other flag and render as NO SEAT in the
        // config output.
        store.Write(new StoredConfig
        {
            ConfigVersion = 12, AutoLogon = true, PollIntervalSeconds = 90, LicensedForAutoLogon = false,
            Credential = new StoredCredential { Type = "ActiveDirectory", Username = "kiosk", Domain = "CORP", Password = "pw" },
        });
        var runtime = new AgentRuntime(store);
        runtime.SetEnrollmentProblem("no enrolment file yet");

        // PrintResponse is called directly without a pipe; the returned 0 only satisfies Capture.
        var status = await Capture(() => { Program.PrintResponse("status", AsAgentSends(runtime.GetStatus())); return Task.FromResult(0); });
        var config = await Capture(() => { Program.PrintResponse("config", AsAgentSends(runtime.GetConfigSummary())); return Task.FromResult(0); });

        Assert.Contains("Status          : enrollment-failed", status.Out);
        Assert.Contains("Config version  : 12", status.Out);
        Assert.Contains("Poll interval   : 90s", status.Out);
        Assert.Contains("Enrollment      : no enrolment file yet", status.Out);
        Assert.Contains("Auto-logon      : True", config.Out);
        Assert.Contains("License         : NO SEAT", config.Out);
        Assert.Contains("Credential      : ActiveDirectory / CORP\\kiosk / password: set", config.Out);
    }

    [Theory]
    [InlineData("{60b78e88-ead8-445c-9cfd-0b87f74ea6cd}, {5f9febe7-0e86-42d2-9467-cb814b38b3d4}", true)]
    [InlineData("{60b78e88-ead8-445c-9cfd-0b87f74ea6cd}", false)]
    [InlineData(null, false)]
    public void Excluded_providers_policy_decides_whether_our_CLSID_is_listed(string? value, bool listed)
        => Assert.Equal(listed, ExcludedProvidersPolicy.Lists(value, "{5F9FEBE7-0E86-42D2-9467-CB814B38B3D4}"));
}

sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("cli-test-").FullName;
    /// <summary>
    /// Only IOException is ignored, so a file still held open does not fail an otherwise passing
    /// test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
