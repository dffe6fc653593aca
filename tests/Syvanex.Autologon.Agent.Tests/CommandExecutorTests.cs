/*
 * Drives CommandExecutor end to end against a real LocalAgentStore in a temporary directory, with
 * the password change and the session logoff replaced by recorders. Each test builds a
 * PendingCommand, runs ExecuteAsync, then checks the result together with what the fakes recorded
 * and what the store now holds. The store, AgentRuntime and the fake changer are shared by the
 * executor and by RotationExecutor, so a change made through one shows in the assertions on the
 * others.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Agent.Commands;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Tests;

public sealed class CommandExecutorTests : IDisposable
{
    /// <summary>The code's own password seam: records each change and succeeds.</summary>
    sealed class FakeChanger : ILocalPasswordChanger
    {
        /// <summary>
        /// Calls in order, so a test can tell a change apart from a later change that puts the old
        /// password back.
        /// </summary>
        public List<(string User, string Password)> Calls { get; } = new();
        public Task<(bool Success, string? Error)> ChangeLocalPasswordAsync(string username, string newPassword, CancellationToken ct)
        {
            Calls.Add((username, newPassword));
            return Task.FromResult<(bool, string?)>((true, null));
        }
    }

    readonly TempDataDir _dir = new();
    readonly LocalAgentStore _store;
    readonly AgentRuntime _runtime;
    readonly FakeChanger _changer = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps a test's awaiting code from running inline on the
    /// executor's thread when the override completes the task. TrySetResult ignores a second logoff
    /// rather than throwing.
    /// </summary>
    readonly TaskCompletionSource<bool> _logoff = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly CommandExecutor _executor;

    public CommandExecutorTests()
    {
        _store = new LocalAgentStore(_dir.Path);
        _runtime = new AgentRuntime(_store);
        // The same fake serves as the seam for RotationExecutor and for the executor itself.
        // LogoffSessionsOverride captures the closePrograms flag instead of logging anyone off.
        _executor = new CommandExecutor(_store, new RotationExecutor(_changer, NullLogger<RotationExecutor>.Instance),
            _changer, _runtime, NullLogger<CommandExecutor>.Instance)
        {
            LogoffSessionsOverride = closePrograms => _logoff.TrySetResult(closePrograms),
        };
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// A command without parameters gets null ParamsJson, not a serialised null.
    /// </summary>
    static PendingCommand Cmd(string type, object? p = null) => new()
    {
        CommandId = Guid.NewGuid(),
        Type = type,
        ParamsJson = p is null ? null : JsonSerializer.Serialize(p),
    };

    /// <summary>
    /// Version 3 sits below the rotate test's target of 4. CloseProgramsBeforeLogoff is false here,
    /// so a logoff that receives false shows it read the stored setting rather than the default of
    /// true that the force-logoff test sees.
    /// </summary>
    void StoreLocal(string password) => _store.Write(new StoredConfig
    {
        ConfigVersion = 3,
        CloseProgramsBeforeLogoff = false,
        Credential = new StoredCredential { Type = "LocalAccount", Username = "kiosk", Password = password },
    });

    [Fact]
    public async Task Rotate_changes_the_password_activates_the_new_version_and_logs_off()
    {
        StoreLocal("old");
        var result = await _executor.ExecuteAsync(Cmd("rotate",
            new RotateParams { Username = "kiosk", CredentialType = "LocalAccount", NewPassword = "rotated", TargetVersion = 4 }), default);

        Assert.True(result.Success, result.Detail);
        Assert.Equal([("kiosk", "rotated")], _changer.Calls);
        // After activation the credential carries the new password, the version is the target, and
        // nothing is left staged.
        Assert.Equal((4L, "rotated", (StoredCredential?)null), (_store.Current!.ConfigVersion, _store.Current.Credential!.Password, _store.Current.StagedCredential));
        Assert.False(await _logoff.Task.WaitAsync(TimeSpan.FromSeconds(10))); // the stored CloseProgramsBeforeLogoff
    }

    [Fact]
    public async Task Rotate_of_a_domain_account_is_refused_without_touching_the_password()
    {
        var result = await _executor.ExecuteAsync(Cmd("rotate",
            new RotateParams { Username = "kiosk", CredentialType = "ActiveDirectory", NewPassword = "x", TargetVersion = 4 }), default);

        Assert.False(result.Success);
        // The refusal comes before any password change, so the fake records nothing.
        Assert.Empty(_changer.Calls);
    }

    [Fact]
    public async Task Reset_password_stores_the_new_password()
    {
        StoreLocal("old");
        var result = await _executor.ExecuteAsync(Cmd("reset-password",
            new ResetPasswordParams { Username = "kiosk", CredentialType = "LocalAccount", NewPassword = "fresh" }), default);

        Assert.True(result.Success, result.Detail);
        // A fresh store reading the same directory shows the password reached disk, not just
        // memory.
        var reloaded = new LocalAgentStore(_dir.Path);
        Assert.True(reloaded.TryLoad());
        Assert.Equal("fresh", reloaded.Current!.Credential!.Password);
    }

    [Fact]
    public async Task Reset_password_restores_the_previous_password_when_the_store_cannot_be_written()
    {
        StoreLocal("old");
        // A directory where the store writes its temp file makes the write fail.
        Directory.CreateDirectory(Path.Combine(_dir.Path, LocalAgentStore.FileName + ".tmp"));

        var result = await _executor.ExecuteAsync(Cmd("reset-password",
            new ResetPasswordParams { Username = "kiosk", CredentialType = "LocalAccount", NewPassword = "fresh" }), default);

        Assert.False(result.Success);
        Assert.Contains("restored the previous password", result.Detail);
        // The first change sets the new password. When the write fails, a second change restores
        // the old one, and the in-memory config keeps "old".
        Assert.Equal([("kiosk", "fresh"), ("kiosk", "old")], _changer.Calls);
        Assert.Equal("old", _store.Current!.Credential!.Password);
    }

    [Fact]
    public async Task Refetch_config_wakes_the_poll_loop()
    {
        var result = await _executor.ExecuteAsync(Cmd("refetch-config"), default);

        Assert.True(result.Success);
        // Completes only if refetch-config signalled the runtime; otherwise WaitAsync throws after
        // five seconds.
        await _runtime.WaitForceCheckinAsync(default).WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Force_logoff_logs_off_closing_programs_when_no_config_says_otherwise()
    {
        var result = await _executor.ExecuteAsync(Cmd("force-logoff"), default);

        Assert.True(result.Success);
        // With no stored config the executor passes true for closing programs.
        Assert.True(await _logoff.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Unknown_command_type_fails()
    {
        // The type differs from force-logoff only in case, so command types are matched
        // case-sensitively.
        var result = await _executor.ExecuteAsync(Cmd("Force-Logoff"), default);

        Assert.False(result.Success);
        Assert.Equal("Unknown command type 'Force-Logoff'", result.Detail);
    }
}
