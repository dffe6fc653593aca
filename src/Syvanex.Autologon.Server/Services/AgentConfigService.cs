/*
 * Works out the configuration an agent should run with by laying its own AgentConfig row over its
 * group's settings, and fingerprints that result. BumpVersionAsync calls BuildConfigBodyAsync,
 * serializes the body to compact JSON and hashes it with SHA-256. It then records that hash and an
 * incremented version on the agent's config row, creating the row if there is none. The static
 * password helpers wrap DPAPI on Windows, and DecryptPassword turns the stored credential back
 * into plaintext for the payload.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Builds effective agent config (merging group defaults with per-agent overrides),
/// computes a stable hash, and bumps the agent's ConfigVersion when anything changes.
/// </summary>
public class AgentConfigService
{
    private readonly AutologonDbContext _db;
    private readonly ILogger<AgentConfigService> _log;

    public AgentConfigService(AutologonDbContext db, ILogger<AgentConfigService> log)
    {
        _db = db;
        _log = log;
    }

    public async Task<ConfigBody> BuildConfigBodyAsync(Agent agent, CancellationToken ct = default)
    {
        var cfg = await _db.AgentConfigs
            .Include(c => c.Credential)
            .FirstOrDefaultAsync(c => c.AgentId == agent.Id, ct);
        // Uses the group navigation when it is already loaded, otherwise looks the group up by
        // key; a missing group throws rather than yielding a config with no defaults.
        var group = agent.Group ?? await _db.Groups.FindAsync(new object[] { agent.GroupId }, ct)
            ?? throw new InvalidOperationException($"Group {agent.GroupId} not found");

        CredentialPayload? cred = null;
        if (cfg?.Credential is { } c)
        {
            var plaintext = DecryptPassword(c.EncryptedPassword);
            cred = new CredentialPayload
            {
                Type = c.Type,
                Username = c.Username,
                Domain = c.Domain,
                Password = plaintext
            };
        }

        // Each setting takes the per-agent value when the row exists and that value is non-null,
        // else the group's. CloseProgramsBeforeLogoff and SuppressNativeAutoLogon fall back to
        // true, so an agent with no row and a null group value gets true.
        return new ConfigBody
        {
            Credential = cred,
            AutoLogon = cfg?.AutoLogon ?? group.AutoLogon,
            AutoUnlock = cfg?.AutoUnlock ?? group.AutoUnlock,
            ScheduledLogon = cfg?.ScheduledLogon ?? group.ScheduledLogon,
            LogonSchedule = cfg?.LogonSchedule ?? group.LogonSchedule,
            AutoRelogon = cfg?.AutoRelogon ?? group.AutoRelogon,
            LockAfterLogon = cfg?.LockAfterLogon ?? group.LockAfterLogon,
            HandleLegalNotice = cfg?.HandleLegalNotice ?? group.HandleLegalNotice,
            HandleCtrlAltDel = cfg?.HandleCtrlAltDel ?? group.HandleCtrlAltDel,
            RotationEnabled = cfg?.RotationEnabled ?? group.RotationEnabled,
            CloseProgramsBeforeLogoff = cfg?.CloseProgramsBeforeLogoff ?? group.CloseProgramsBeforeLogoff ?? true,
            SuppressNativeAutoLogon = cfg?.SuppressNativeAutoLogon ?? group.SuppressNativeAutoLogon ?? true,
            RotationSchedule = cfg?.RotationSchedule ?? group.RotationSchedule,
            ScheduleJson = cfg?.ScheduleJson ?? group.ScheduleJson,
            PollIntervalSeconds = cfg?.PollIntervalSeconds ?? group.PollIntervalSeconds,
            Diagnostics = cfg?.Diagnostics ?? group.Diagnostics,
            LastRotatedAt = cfg?.Credential?.LastRotatedAt
        };
    }

    public async Task BumpVersionAsync(Agent agent, CancellationToken ct = default)
    {
        var body = await BuildConfigBodyAsync(agent, ct);
        var json = JsonSerializer.Serialize(body, new JsonSerializerOptions { WriteIndented = false });
        // The hash covers the whole body, including the decrypted password and LastRotatedAt, so a
        // credential change alters it; the result is 64 lowercase hex characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();

        var existing = await _db.AgentConfigs.FirstOrDefaultAsync(c => c.AgentId == agent.Id, ct);
        if (existing is null)
        {
            existing = new AgentConfig { Id = Guid.NewGuid(), AgentId = agent.Id };
            _db.AgentConfigs.Add(existing);
        }

        // The version rises on every call, even when the hash is unchanged; nothing is saved here,
        // so the caller's SaveChanges persists it.
        existing.ConfigVersion++;
        existing.ConfigHash = hash;
        existing.UpdatedAt = DateTimeOffset.UtcNow;

        _log.LogInformation("Agent {AgentId} config bumped to version {Version} hash {Hash}",
            agent.Id, existing.ConfigVersion, hash);
    }

    public static byte[] EncryptPassword(string plaintext)
    {
        var data = Encoding.UTF8.GetBytes(plaintext);
        if (OperatingSystem.IsWindows())
        {
            // LocalMachine scope ties the ciphertext to this machine, so another machine cannot
            // unprotect it. On other platforms the UTF-8 bytes are returned unchanged, and
            // DecryptPassword does the same in reverse.
            return ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
        }
        return data;
    }

    public static string DecryptPassword(byte[] encrypted)
    {
        byte[] data;
        if (OperatingSystem.IsWindows())
        {
            data = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
        }
        else
        {
            data = encrypted;
        }
        return Encoding.UTF8.GetString(data);
    }
}
