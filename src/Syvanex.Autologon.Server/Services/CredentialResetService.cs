/*
 * Resets or reveals the stored password of one agent's credential, and writes an audit row for
 * each attempt that reaches a credential. Both public methods find the agent and then the
 * credential through its AgentConfig, and they return an outcome record rather than throwing when
 * either is missing. The private helpers only add entities to the shared context. Each path ends
 * in one SaveChangesAsync call, which commits the audit row together with any credential, version
 * or command changes.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Resets an agent's credential. Active Directory accounts are reset
/// server-side and the new password is stored encrypted; the agent's config
/// version is bumped and a force-logoff is queued. Local accounts queue a
/// <c>reset-password</c> command for the agent. Every reset and every revealed
/// password is audited.
/// </summary>
public sealed class CredentialResetService
{
    /// <summary>
    /// Shared unit of work: QueueForceLogoff and WriteAuditAsync only add entities here, and they
    /// are stored only when the public method calls SaveChangesAsync.
    /// </summary>
    private readonly AutologonDbContext db;
    private readonly AgentConfigService configService;
    private readonly AdResetService adReset;
    private readonly PasswordGenerator passwordGenerator;
    private readonly ILogger<CredentialResetService> log;

    public CredentialResetService(
        AutologonDbContext db,
        AgentConfigService configService,
        AdResetService adReset,
        PasswordGenerator passwordGenerator,
        ILogger<CredentialResetService> log)
    {
        this.db = db;
        this.configService = configService;
        this.adReset = adReset;
        this.passwordGenerator = passwordGenerator;
        this.log = log;
    }

    /// <summary>
    /// Generates a password and resets it according to the credential type.
    /// AD accounts are set on the domain by the server itself.
    /// </summary>
    public async Task<ResetOutcome> ResetAsync(Guid agentId, string actor, CancellationToken ct)
    {
        var agent = await db.Agents.Include(a => a.Group).FirstOrDefaultAsync(a => a.Id == agentId, ct);
        if (agent is null)
        {
            // An unknown agent returns before any audit row is written.
            return new ResetOutcome(false, false, null, "Agent not found.");
        }

        // A missing config and a config with no credential give the same error.
        var config = await db.AgentConfigs.Include(c => c.Credential).FirstOrDefaultAsync(c => c.AgentId == agentId, ct);
        var cred = config?.Credential;
        if (cred is null)
        {
            return new ResetOutcome(false, false, null, "No credential is set for this agent.");
        }

        // The password is generated once, before branching, so both the AD and the local path use
        // it.
        var newPassword = passwordGenerator.Generate(PasswordGenerator.DefaultLength);

        if (cred.Type == CredentialType.ActiveDirectory)
        {
            // The domain reset runs before anything is stored. If it fails, the stored encrypted
            // password stays as it was and only the failed audit row is saved.
            var (ok, error, note) = await adReset.ResetAsync(cred.Domain, cred.Username, newPassword, ct);
            if (!ok)
            {
                await WriteAuditAsync(agent, cred, CredentialAuditAction.Reset, false, actor, error, ct);
                await db.SaveChangesAsync(ct);
                return new ResetOutcome(false, false, null, error);
            }

            // The account now has the new password, so store it for the agent's config poll.
            cred.EncryptedPassword = AgentConfigService.EncryptPassword(newPassword);
            cred.UpdatedAt = DateTimeOffset.UtcNow;
            // The version bump, the force-logoff command, the new password and the audit row are
            // all committed together by the save below.
            await configService.BumpVersionAsync(agent, ct);
            QueueForceLogoff(agent, actor);

            // A note "x" from the AD reset gives "AD reset (server-side); x". A null note gives
            // just "AD reset (server-side)".
            var appliedNote = note is null ? "AD reset (server-side)" : "AD reset (server-side); " + note;
            await WriteAuditAsync(agent, cred, CredentialAuditAction.Reset, true, actor, appliedNote, ct);
            await db.SaveChangesAsync(ct);
            log.LogInformation("AD credential reset for agent {AgentId} ({User}) by {Actor}", agentId, cred.Username, actor);
            return new ResetOutcome(true, true, newPassword, null, note);
        }

        // Local accounts: queue the reset command for the agent.
        var paramsJson = JsonSerializer.Serialize(new ResetPasswordParams
        {
            Username = cred.Username,
            CredentialType = "LocalAccount",
            NewPassword = newPassword
        });

        db.Commands.Add(new Command
        {
            Id = Guid.NewGuid(),
            AgentId = agentId,
            Type = "reset-password",
            ParamsJson = paramsJson,
            State = CommandState.Queued,
            CreatedAt = DateTimeOffset.UtcNow,
            IssuedBy = actor
        });

        // Success here records that the command was queued, not that the machine's account
        // changed.
        await WriteAuditAsync(agent, cred, CredentialAuditAction.Reset, true, actor, "Local reset queued (applies on next agent check-in)", ct);
        await db.SaveChangesAsync(ct);

        log.LogInformation("Local credential reset queued for agent {AgentId} ({User}) by {Actor}", agentId, cred.Username, actor);
        // AppliedNow is false, so the caller knows the change is pending. The password is still
        // returned.
        return new ResetOutcome(true, false, newPassword, null);
    }

    /// <summary>
    /// Reveals an agent's stored password and audits the access.
    /// </summary>
    public async Task<RevealOutcome> RevealAsync(Guid agentId, string actor, CancellationToken ct)
    {
        var agent = await db.Agents.FirstOrDefaultAsync(a => a.Id == agentId, ct);
        if (agent is null)
        {
            return new RevealOutcome(false, null, "Agent not found.");
        }

        var config = await db.AgentConfigs.Include(c => c.Credential).FirstOrDefaultAsync(c => c.AgentId == agentId, ct);
        var cred = config?.Credential;
        if (cred is null)
        {
            return new RevealOutcome(false, null, "No credential is set for this agent.");
        }

        string password;
        try
        {
            // Any exception from decryption is caught below, whatever its type.
            password = AgentConfigService.DecryptPassword(cred.EncryptedPassword);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Failed to decrypt stored credential for agent {AgentId}", agentId);
            // The exception message goes into the audit detail, while the caller only gets a
            // generic error.
            await WriteAuditAsync(agent, cred, CredentialAuditAction.Reveal, false, actor, ex.Message, ct);
            await db.SaveChangesAsync(ct);
            return new RevealOutcome(false, null, "Stored password could not be decrypted.");
        }

        await WriteAuditAsync(agent, cred, CredentialAuditAction.Reveal, true, actor, null, ct);
        // The reveal is audited and saved before the password is returned. If the save throws, the
        // password is not returned.
        await db.SaveChangesAsync(ct);
        log.LogWarning("Credential REVEALED for agent {AgentId} ({User}) by {Actor}", agentId, cred.Username, actor);
        return new RevealOutcome(true, password, null);
    }

    /// <summary>
    /// Only adds the command. The caller's SaveChangesAsync persists it.
    /// </summary>
    private void QueueForceLogoff(Agent agent, string actor) =>
        db.Commands.Add(new Command
        {
            Id = Guid.NewGuid(),
            AgentId = agent.Id,
            Type = "force-logoff",
            State = CommandState.Queued,
            CreatedAt = DateTimeOffset.UtcNow,
            IssuedBy = actor
        });

    /// <summary>
    /// Synchronous despite the Task return type. A null hostname is stored as an empty string.
    /// </summary>
    private Task WriteAuditAsync(Agent agent, Credential cred, CredentialAuditAction action, bool success, string actor, string? detail, CancellationToken ct)
    {
        db.CredentialAudits.Add(new CredentialAudit
        {
            AgentId = agent.Id,
            Hostname = agent.Hostname ?? string.Empty,
            Username = cred.Username,
            Domain = cred.Domain,
            Action = action,
            Success = success,
            Actor = actor,
            Detail = detail,
            TimestampUtc = DateTimeOffset.UtcNow
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// AppliedNow is true only for the server-side AD reset, which is also the only path that sets
    /// Note.
    /// </summary>
    public record ResetOutcome(bool Success, bool AppliedNow, string? NewPassword, string? Error, string? Note = null);

    public record RevealOutcome(bool Success, string? Password, string? Error);
}
