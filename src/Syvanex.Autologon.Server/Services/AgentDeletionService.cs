using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Hard-deletes a registered agent and everything owned by it (config, credential, commands,
/// logs). Credential audit entries are intentionally preserved so rotation history
/// isn't rewritten.
/// </summary>
public sealed class AgentDeletionService
{
    private readonly AutologonDbContext _db;
    private readonly ILogger<AgentDeletionService> _log;

    public AgentDeletionService(AutologonDbContext db, ILogger<AgentDeletionService> log)
    {
        _db = db;
        _log = log;
    }

    public record DeleteOutcome(bool Success, string? Hostname, string? Error);

    /// <summary>
    /// Permanently removes the agent and its config/credential/commands/logs. Returns a
    /// failure outcome when the agent doesn't exist. Hostname is captured before
    /// the row is removed so the caller can build a meaningful confirmation.
    /// </summary>
    public async Task<DeleteOutcome> DeleteAsync(Guid agentId, string? actor, CancellationToken ct)
    {
        // Config and its Credential are loaded with the agent so that they are tracked and can be
        // removed in the same save below.
        var agent = await _db.Agents
            .Include(a => a.Config)
            .ThenInclude(c => c!.Credential)
            .FirstOrDefaultAsync(a => a.Id == agentId, ct);
        if (agent is null)
        {
            return new DeleteOutcome(false, null, "Agent not found.");
        }

        // A blank or whitespace hostname becomes "(unknown)", so the outcome and the log line
        // always carry a printable name.
        var hostname = string.IsNullOrWhiteSpace(agent.Hostname) ? "(unknown)" : agent.Hostname;

        // Always wipe the agent's command + log history.
        await _db.Commands.Where(c => c.AgentId == agentId).ExecuteDeleteAsync(ct);
        await _db.AgentLogs.Where(l => l.AgentId == agentId).ExecuteDeleteAsync(ct);

        var config = agent.Config;
        if (config?.Credential is not null) _db.Credentials.Remove(config.Credential);
        if (config is not null) _db.AgentConfigs.Remove(config);
        _db.Agents.Remove(agent);

        // Commits the three tracked removals together. The command and log deletes above have
        // already run against the database on their own.
        await _db.SaveChangesAsync(ct);
        _log.LogWarning("Console: agent {AgentId} ({Host}) HARD-DELETED (forgotten) by {Actor}. Credential audit trail preserved.",
            agentId, hostname, actor);
        return new DeleteOutcome(true, hostname, null);
    }
}
