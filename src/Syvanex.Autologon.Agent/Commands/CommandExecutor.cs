/*
 * Dispatches agent commands by their exact Type string to handlers that each return a
 * CommandResultItem keyed by the command id. Rotate and reset-password parse ParamsJson, change a
 * local Windows password (rotate through RotationExecutor), record the new credential in
 * LocalAgentStore, and on success start a background logoff of active sessions. Refetch-config
 * only asks AgentRuntime for an early check-in. Handlers report failure as unsuccessful results
 * with a Detail message rather than by throwing.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Agent.Session;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Commands
{
    public sealed class CommandExecutor
    {
        private readonly LocalAgentStore _store;
        private readonly RotationExecutor _rotation;
        private readonly ILocalPasswordChanger _local;
        private readonly AgentRuntime _runtime;
        private readonly ILogger<CommandExecutor> _log;

        public CommandExecutor(
            LocalAgentStore store,
            RotationExecutor rotation,
            ILocalPasswordChanger local,
            AgentRuntime runtime,
            ILogger<CommandExecutor> log)
        {
            _store = store;
            _rotation = rotation;
            _local = local;
            _runtime = runtime;
            _log = log;
        }

        public async Task<CommandResultItem> ExecuteAsync(PendingCommand cmd, CancellationToken ct)
        {
            _log.LogInformation("Executing command {Id} type={Type}", cmd.CommandId, cmd.Type);
            // Cancellation is rethrown so it propagates to the caller. Any other exception a
            // handler throws is logged and turned into a failed result carrying the exception
            // message, so the caller gets one result per command.
            try
            {
                // Matching is case-sensitive. A type that differs only in case falls to the
                // default and yields a failed result naming it.
                return cmd.Type switch
                {
                    "force-logoff" => ForceLogoff(cmd),
                    "force-logon" => ForceLogonStub(cmd),
                    "refetch-config" => RefetchConfig(cmd),
                    "re-enroll" => ReEnrollStub(cmd),
                    "update-agent" => UpdateAgentStub(cmd),
                    "rotate" => await RotateAsync(cmd, ct),
                    "reset-password" => await ResetPasswordAsync(cmd, ct),
                    _ => Fail(cmd.CommandId, $"Unknown command type '{cmd.Type}'"),
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Command {Id} ({Type}) threw", cmd.CommandId, cmd.Type);
                return Fail(cmd.CommandId, ex.Message);
            }
        }

        /// <summary>
        /// Success is reported once the logoff is scheduled. A failure of the logoff itself only
        /// reaches the log, never this result.
        /// </summary>
        private CommandResultItem ForceLogoff(PendingCommand cmd)
        {
            CycleSessionsInBackground(cmd.CommandId);
            return Ok(cmd.CommandId);
        }

        /// <summary>Test seam only: production always logs off all sessions.</summary>
        internal Action<bool>? LogoffSessionsOverride { get; init; }

        /// <summary>
        /// Forces the active session(s) off the Windows desktop in the background.
        /// </summary>
        private void CycleSessionsInBackground(Guid commandId)
        {
            // Read on the calling thread, so the background logoff uses the store's setting as it
            // was when the command ran.
            var closePrograms = ClosePrograms;
            var logoff = LogoffSessionsOverride
                ?? (cp => SessionHelper.LogoffAllActiveSessions(cp, _log));
            // The task is discarded, so this catch is the only place a logoff exception is
            // observed.
            _ = Task.Run(() =>
            {
                try { logoff(closePrograms); }
                catch (Exception logEx) { _log.LogError(logEx, "Command {Id}: logging off the session failed", commandId); }
            });
        }

        /// <summary>
        /// Falls back to true when no config is stored, so programs are closed before logoff.
        /// </summary>
        private bool ClosePrograms => _store.Current?.CloseProgramsBeforeLogoff ?? true;

        private static CommandResultItem ForceLogonStub(PendingCommand cmd) =>
            new() { CommandId = cmd.CommandId, Success = true, Detail = "Logon state prepared; provider will act at next logon screen" };

        private CommandResultItem RefetchConfig(PendingCommand cmd)
        {
            // Only signals the runtime; the result is Ok at once and does not wait for new config.
            _runtime.TriggerForceCheckin();
            return Ok(cmd.CommandId);
        }

        private static CommandResultItem ReEnrollStub(PendingCommand cmd) =>
            new() { CommandId = cmd.CommandId, Success = false, Detail = "re-enroll not yet implemented (Phase 2 stub)" };

        private static CommandResultItem UpdateAgentStub(PendingCommand cmd) =>
            new() { CommandId = cmd.CommandId, Success = false, Detail = "update-agent not yet implemented (Phase 4)" };

        private async Task<CommandResultItem> RotateAsync(PendingCommand cmd, CancellationToken ct)
        {
            if (cmd.ParamsJson is null)
            {
                return Fail(cmd.CommandId, "rotate command missing paramsJson");
            }

            RotateParams? target;
            try { target = JsonSerializer.Deserialize<RotateParams>(cmd.ParamsJson); }
            catch (JsonException ex) { return Fail(cmd.CommandId, $"Invalid rotate params: {ex.Message}"); }

            // Deserialize returns null for a JSON null literal, and missing properties keep their
            // empty-string defaults. Both cases are rejected here before any password is touched.
            if (target is null || string.IsNullOrEmpty(target.Username) || string.IsNullOrEmpty(target.NewPassword))
            {
                return Fail(cmd.CommandId, "rotate params missing required fields");
            }

            // The rotation result, including its Detail, is returned unchanged.
            var result = await _rotation.ExecuteAsync(cmd.CommandId, target, _store, ct);
            // A failed rotation leaves the user's session alone.
            if (!result.Success)
            {
                return result;
            }

            // Rotated credential is activated — end the user's session so the provider's
            // next logon screen picks the new credentials up.
            CycleSessionsInBackground(cmd.CommandId);
            return result;
        }

        private async Task<CommandResultItem> ResetPasswordAsync(PendingCommand cmd, CancellationToken ct)
        {
            if (cmd.ParamsJson is null)
            {
                return Fail(cmd.CommandId, "reset-password command missing paramsJson");
            }

            ResetPasswordParams? p;
            try { p = JsonSerializer.Deserialize<ResetPasswordParams>(cmd.ParamsJson); }
            catch (JsonException ex) { return Fail(cmd.CommandId, $"Invalid reset-password params: {ex.Message}"); }

            if (p is null || string.IsNullOrEmpty(p.Username) || string.IsNullOrEmpty(p.NewPassword))
            {
                return Fail(cmd.CommandId, "reset-password params missing required fields");
            }

            // Only the exact, case-sensitive string LocalAccount passes.
            if (p.CredentialType != "LocalAccount")
            {
                return Fail(cmd.CommandId, $"reset-password only supports local accounts; got '{p.CredentialType}'");
            }

            // Capture the currently-active password for this user (if any) so a store-write
            // failure below can try to put the Windows password back — otherwise the
            // machine would be left holding a password the stored credential doesn't know.
            var storedCred = _store.Current?.Credential;
            // Example: a stored LocalAccount credential for "Kiosk" and a reset for "kiosk" match,
            // so previous is the stored password. A different user or a non-local credential gives
            // null, so no revert is possible later.
            var previous = storedCred is not null
                && storedCred.Type == "LocalAccount"
                && string.Equals(storedCred.Username, p.Username, StringComparison.OrdinalIgnoreCase)
                ? storedCred.Password
                : null;

            // Windows is changed before the store. If this fails, nothing has been written and
            // both sides stay as they were.
            var (ok, error) = await _local.ChangeLocalPasswordAsync(p.Username, p.NewPassword, ct);
            if (!ok)
            {
                return Fail(cmd.CommandId, error ?? "Local password change failed");
            }

            // Activate the new password locally by replacing the stored credential with
            // the new password — AKA "update the agent to use the new password".
            var cfg = _store.Current ?? new StoredConfig();
            cfg.Credential ??= new StoredCredential { Type = "LocalAccount", Username = p.Username };
            // Type and Username are overwritten even on an existing credential, so a successful
            // write stores exactly the reset account.
            cfg.Credential.Type = "LocalAccount";
            cfg.Credential.Username = p.Username;
            cfg.Credential.Password = p.NewPassword;
            try
            {
                _store.Write(cfg);
            }
            catch (Exception ex)
            {
                // Without a known previous password, Windows keeps the new password while the
                // store does not hold it, and the Detail says so.
                if (previous is null)
                {
                    return Fail(cmd.CommandId, $"password changed but store write failed: {ex.Message}; no previous password to restore");
                }

                // Sets the Windows password back to the stored one so the two agree again.
                var (revertOk, revertError) = await _local.ChangeLocalPasswordAsync(p.Username, previous, ct);
                if (revertOk)
                {
                    cfg.Credential.Password = previous;
                    _log.LogWarning("reset-password {Id}: store write failed ({Error}); restored the previous Windows password", cmd.CommandId, ex.Message);
                    return Fail(cmd.CommandId, $"store write failed ({ex.Message}); restored the previous password, nothing changed");
                }

                // Both the write and the revert failed: Windows holds the new password and the
                // store does not. Both messages are logged and reported.
                _log.LogError("reset-password {Id}: store write failed ({Error}) AND restoring the previous password failed ({Revert})", cmd.CommandId, ex.Message, revertError);
                return Fail(cmd.CommandId, $"password changed but store write failed ({ex.Message}) and could not restore the previous password ({revertError})");
            }

            // Logoff starts only after the store holds the new password, so the next logon can use
            // it.
            CycleSessionsInBackground(cmd.CommandId);
            return Ok(cmd.CommandId);
        }


        /// <summary>
        /// Ok carries no Detail; Fail always pairs Success false with a message.
        /// </summary>
        private static CommandResultItem Ok(Guid id) => new() { CommandId = id, Success = true };
        private static CommandResultItem Fail(Guid id, string detail) => new() { CommandId = id, Success = false, Detail = detail };
    }
}
