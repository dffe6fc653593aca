using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Agent.Ipc;

/// <summary>
/// Named-pipe server for local admin-triggered verbs.
/// Pipe: \\.\pipe\SyvanexAutologonAgent
/// ACL: Administrators and LocalSystem only.
/// Each connection is handled on its own task; keep each session short-lived.
/// </summary>
public sealed class IpcServer
{
    public const string PipeName = "SyvanexAutologonAgent";

    private readonly AgentRuntime _runtime;
    private readonly ILogger<IpcServer> _log;

    public IpcServer(AgentRuntime runtime, ILogger<IpcServer> log)
    {
        _runtime = runtime;
        _log     = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _log.LogInformation("IPC server listening on pipe '{Pipe}'", PipeName);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await AcceptClientAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            // The pipe's ACL exists only on Windows; retrying could never succeed and would spin.
            catch (PlatformNotSupportedException ex)
            {
                _log.LogWarning(ex, "IPC is not available on this platform");
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "IPC accept error");
            }
        }

        _log.LogInformation("IPC server stopped");
    }

    private async Task AcceptClientAsync(CancellationToken ct)
    {
        // Each accept creates a fresh pipe instance; several can exist at once because the
        // instance limit is the maximum allowed.
        var pipe = CreatePipe();
        try
        {
            await pipe.WaitForConnectionAsync(ct);
            // Don't await handler in the accept loop—fire and forget with its own lifetime
            _ = Task.Run(() => HandleClientAsync(pipe, ct), CancellationToken.None);
        }
        catch
        {
            // Disposed here only when waiting or starting the handler failed, since no handler
            // owns the pipe then.
            await pipe.DisposeAsync();
            throw;
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // Disposing the pipe here ends the session once the single response is written.
        await using var _ = pipe;
        try
        {
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };

            // One request line per connection and one response line back; a client that closes
            // without sending gets no reply.
            var line = await reader.ReadLineAsync(ct);
            if (line is null) return;

            var req = JsonSerializer.Deserialize<IpcRequest>(line, JsonOpts);
            if (req is null) return;

            var resp = DispatchVerb(req);
            await writer.WriteLineAsync(JsonSerializer.Serialize(resp, JsonOpts));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "IPC client handler error");
        }
    }

    private IpcResponse DispatchVerb(IpcRequest req)
    {
        return req.Verb switch
        {
            "get-status"        => new IpcResponse { Ok = true, Data = _runtime.GetStatus() },
            "show-config"       => new IpcResponse { Ok = true, Data = _runtime.GetConfigSummary() },
            "force-checkin"     => ForceCheckin(),
            "trigger-test-logon"=> new IpcResponse { Ok = false, Error = "Not available until Phase 3 (credential provider required)" },
            _                   => new IpcResponse { Ok = false, Error = $"Unknown verb '{req.Verb}'" },
        };
    }

    private IpcResponse ForceCheckin()
    {
        _runtime.TriggerForceCheckin();
        return new IpcResponse { Ok = true };
    }

    private static NamedPipeServerStream CreatePipe()
    {
        var pipeSecurity = new PipeSecurity();
        var adminSid     = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var systemSid    = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        // Administrators get read and write; LocalSystem gets full control. Rules are rebuilt for
        // every pipe instance.
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            adminSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            systemSid, PipeAccessRights.FullControl, AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 4096,
            outBufferSize: 4096,
            pipeSecurity: pipeSecurity,
            inheritability: HandleInheritability.None,
            additionalAccessRights: 0);
    }

    /// <summary>
    /// Camel-case output, with case-insensitive input so "verb" or "Verb" both bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy       = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive= true,
    };
}

// ---------------------------------------------------------------------------
// IPC message contracts
// ---------------------------------------------------------------------------

public sealed class IpcRequest { public string Verb { get; set; } = ""; }

public sealed class IpcResponse
{
    public bool    Ok    { get; set; }
    public string? Error { get; set; }
    // System.Text.Json serializes the anonymous/runtime type of Data (all public properties)
    public object? Data  { get; set; }
}

public sealed class StatusData
{
    public string Status               { get; set; } = "";
    public string? AgentId             { get; set; }
    public string? ServerAddress       { get; set; }
    public int? AgentPort              { get; set; }
    public DateTimeOffset? LastPollAt  { get; set; }
    public bool? LastPollOk            { get; set; }
    public long? ConfigVersion         { get; set; }
    public int? PollIntervalSeconds    { get; set; }
    public string? EnrollmentProblem   { get; set; }   // null = fine
    // Last recorded auto-logon failure, if any. Null = none recorded.
    public string? AutoLogonFailure    { get; set; }
}

public sealed class ConfigData
{
    public long ConfigVersion          { get; set; }
    public bool AutoLogon              { get; set; }
    public bool AutoUnlock             { get; set; }
    public bool ScheduledLogon         { get; set; }
    public bool AutoRelogon            { get; set; }
    public bool LockAfterLogon         { get; set; }
    public bool RotationEnabled        { get; set; }
    public int  PollIntervalSeconds    { get; set; }
    // Licensing state of this seat.
    public bool LicensedForAutoLogon   { get; set; }
    public DateTimeOffset? LicenseCheckDeadlineUtc { get; set; }
    public bool LicenseGateOpen        { get; set; }
    // Hash of the exact config snapshot this agent is executing, so an operator can tell at a
    // glance whether a server-side change has been applied to the device.
    public string ConfigHash           { get; set; } = "";
    // Summary of the effective credential (type, username, domain, whether a password is held).
    public CredentialSummary? Credential { get; set; }
    // When the credential last rotated, if known.
    public DateTimeOffset? LastRotatedAt { get; set; }
}

/// <summary>
/// Summary of the agent's effective credential; only reports whether a password is held.
/// </summary>
public sealed class CredentialSummary
{
    public string? Type     { get; set; }
    public string? Username { get; set; }
    public string? Domain   { get; set; }
    public bool   HasPassword { get; set; }
}
