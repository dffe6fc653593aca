using System.Text.Json;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Commands;

/// <summary>
/// Body of a "rotate" command.
/// </summary>
public sealed class RotateParams
{
    /// <summary>Account name to rotate.</summary>
    public string Username { get; set; } = "";

    /// <summary>
    /// <c>"ActiveDirectory"</c> (domain) or <c>"LocalAccount"</c> (local SAM).
    /// Absent on commands queued before this field existed — treated as a domain account.
    /// </summary>
    public string CredentialType { get; set; } = "ActiveDirectory";

    /// <summary>The new password. Required.</summary>
    public string NewPassword { get; set; } = "";

    /// <summary>The account's domain; null for local accounts.</summary>
    public string? Domain { get; set; }

    /// <summary>The config version the rotation moves the agent to.</summary>
    public long TargetVersion { get; set; }
}

/// <summary>
/// Performs an agent-side rotation of a local account. AD passwords are changed
/// server-side, so domain rotations are refused. This class only:
///   1. Writes a staged credential for the target version
///   2. Changes the local password (NetUserSetInfo)
///   3. Activates the staged credential as the current credential and bumps
///      ConfigVersion only on success
///
/// Crash recovery: a staged credential for the same target version is reused, and
/// the next execution resumes from the password change.
/// </summary>
public sealed class RotationExecutor
{
    private readonly ILocalPasswordChanger _local;
    private readonly ILogger<RotationExecutor> _log;

    public RotationExecutor(ILocalPasswordChanger local, ILogger<RotationExecutor> log)
    {
        _local = local;
        _log = log;
    }

    /// <summary>
    /// Steps run in a fixed order: stage, change the password, activate. A crash between any two
    /// steps leaves a state the next run can resume from.
    /// </summary>
    public async Task<CommandResultItem> ExecuteAsync(
        Guid commandId, RotateParams target, LocalAgentStore store, CancellationToken ct)
    {
        _log.LogInformation("Rotation command {CmdId}: target version {V} for {Domain}\\{User}",
            commandId, target.TargetVersion, target.Domain ?? "(local)", target.Username);

        // AD passwords are changed server-side; the agent only handles local accounts.
        if (target.CredentialType == "ActiveDirectory")
        {
            return Fail(commandId, "AD rotation is performed server-side; the agent no longer changes AD passwords.");
        }

        // Idempotent: already on this version.
        var cur = store.Current;
        // Rerunning a version that is already active succeeds without changing the password again.
        if (cur?.ConfigVersion == target.TargetVersion)
        {
            _log.LogInformation("Rotation already complete (idempotent no-op)");
            return Ok(commandId);
        }

        // Stage (only if not already staged from a prior crashed attempt for the same version).
        if (!(cur?.StagedConfigVersion == target.TargetVersion && cur.StagedCredential is not null))
        {
            _log.LogDebug("Staging new credential (version {V})", target.TargetVersion);
            // Works on a serialized copy so the store's current object is not mutated before
            // Write.
            var staged = Clone(cur ?? new StoredConfig());
            staged.StagedCredential = new StoredCredential
            {
                Type = target.CredentialType,
                Username = target.Username,
                Domain = target.Domain,
                Password = target.NewPassword,
            };
            staged.StagedConfigVersion = target.TargetVersion;
            store.Write(staged);
        }
        else
        {
            _log.LogInformation("Resuming staged rotation (crash recovery)");
        }

        // Commit
        var (ok, error) = await _local.ChangeLocalPasswordAsync(target.Username, target.NewPassword, ct);
        if (!ok)
        {
            _log.LogError("Rotation failed at password commit: {Error}", error);
            return Fail(commandId, error ?? "Password change failed");
        }

        // Activate
        var active = Clone(store.Current ?? new StoredConfig());
        active.Credential = active.StagedCredential;
        active.ConfigVersion = target.TargetVersion;
        active.StagedCredential = null;
        // Zero marks "nothing staged"; a target version of 0 would therefore never be seen as
        // resumable.
        active.StagedConfigVersion = 0;
        store.Write(active);

        _log.LogInformation("Rotation activated. ConfigVersion={V}", target.TargetVersion);
        return Ok(commandId);
    }

    /// <summary>
    /// Deep copy by JSON round trip, so only serialized members survive the copy.
    /// </summary>
    private static StoredConfig Clone(StoredConfig src)
        => JsonSerializer.Deserialize<StoredConfig>(JsonSerializer.SerializeToUtf8Bytes(src))!;

    private static CommandResultItem Ok(Guid id) => new() { CommandId = id, Success = true };
    private static CommandResultItem Fail(Guid id, string detail) => new() { CommandId = id, Success = false, Detail = detail };
}
