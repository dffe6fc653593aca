using System.DirectoryServices.Protocols;
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// LDAPS-based AD password reset + connectivity test. The Server holds the AD bind credential.
/// </summary>
public sealed class AdResetService
{
    private readonly AutologonDbContext _db;
    private readonly ILogger<AdResetService> _log;

    public AdResetService(AutologonDbContext db, ILogger<AdResetService> log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>True when at least one AD domain has been configured — used by status surfaces.</summary>
    public Task<bool> AnyDomainConfiguredAsync(CancellationToken ct = default)
        => _db.AdDomainConfigs.AnyAsync(ct);

    /// <summary>
    /// Loads every configuration and matches in memory so that FQDN and NetBIOS names are compared
    /// case-insensitively regardless of database collation.
    /// </summary>
    public async Task<AdDomainConfig?> ResolveDomainAsync(string domain, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(domain)) return null;
        var d = domain.Trim();
        var all = await _db.AdDomainConfigs.AsNoTracking().ToListAsync(ct);
        return all.FirstOrDefault(c =>
            string.Equals(c.Domain, d, StringComparison.OrdinalIgnoreCase)
            || (c.NetbiosName != null && string.Equals(c.NetbiosName, d, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Bind to the target DC over LDAPS using the configured credentials, and verify the
    /// directory naming context can be read.
    /// </summary>
    public async Task<(bool Ok, string? Error)> TestAsync(Guid domainConfigId, CancellationToken ct)
    {
        var cfg = await _db.AdDomainConfigs.AsNoTracking().FirstOrDefaultAsync(c => c.Id == domainConfigId, ct);
        if (cfg == null) return (false, "Domain configuration not found.");
        // Decrypted before Task.Run so the database context is not used from the worker thread.
        var secret = AgentConfigService.DecryptPassword(cfg.BindSecretProtected);

        // LdapConnection calls are synchronous; they run on the thread pool to keep the request
        // thread free. The token only stops a task that hasn't started.
        return await Task.Run(() =>
        {
            try
            {
                using var conn = new LdapConnection(
                    new LdapDirectoryIdentifier(cfg.LdapsHost, cfg.LdapsPort),
                    new NetworkCredential(cfg.BindUsername, secret))
                { AuthType = AuthType.Negotiate };
                // SSL must be set before Bind; AD accepts a unicodePwd write only over an
                // encrypted connection.
                conn.SessionOptions.SecureSocketLayer = true;
                conn.SessionOptions.ProtocolVersion = 3;
                conn.Bind();
                var naming = ReadDefaultNamingContext(conn);
                return naming == null
                    ? (false, "Bound, but could not read the directory naming context.")
                    : (true, $"OK — bound to {cfg.LdapsHost}:{cfg.LdapsPort} as {cfg.BindUsername}; naming context {naming}");
            }
            catch (Exception ex)
            {
                // Any failure, including a bad bind or certificate error, is returned as text for
                // the test dialog instead of being thrown.
                return (false, $"{ex.GetType().Name}: {ex.Message}");
            }
        }, ct);
    }

    /// <summary>
    /// Resolve a DomainConfig by either FQDN or NetBIOS name, look up the AD user, and set a
    /// new password via LDAPS unicodePwd modify.
    /// </summary>
    public async Task<(bool Ok, string? Error, string? Message)> ResetAsync(
        string domain, string username, string newPassword, CancellationToken ct)
    {
        var cfg = await ResolveDomainAsync(domain, ct);
        if (cfg == null)
            return (false, $"No AD domain configuration for '{domain}'. Add one under Settings → AD domains.", null);

        var secret = AgentConfigService.DecryptPassword(cfg.BindSecretProtected);
        // "DOMAIN\\jdoe" becomes "jdoe". A UPN such as "jdoe@corp" is kept whole here and matched
        // by FindUserDn.
        var samAccount = username.Contains('\\')
            ? username[(username.IndexOf('\\') + 1)..]
            : username;

        return await Task.Run(() => DoReset(cfg, secret, samAccount, username, newPassword), ct);
    }

    private (bool Ok, string? Error, string? Message) DoReset(
        AdDomainConfig cfg, string bindSecret, string samAccount, string rawUsername, string newPassword)
    {
        try
        {
            using var conn = new LdapConnection(
                new LdapDirectoryIdentifier(cfg.LdapsHost, cfg.LdapsPort),
                new NetworkCredential(cfg.BindUsername, bindSecret))
            { AuthType = AuthType.Negotiate };
            conn.SessionOptions.SecureSocketLayer = true;
            conn.SessionOptions.ProtocolVersion = 3;
            conn.Bind();

            var namingContext = ReadDefaultNamingContext(conn);
            if (namingContext == null)
                return (false, "Could not read directory naming context from the DC.", null);

            var userDn = FindUserDn(conn, namingContext, samAccount, rawUsername);
            if (userDn == null)
                return (false, $"Could not locate user '{rawUsername}' in domain '{cfg.Domain}'.", null);

            // LDAPS: unicodePwd modify with the new password quoted in UTF-16LE.
            var replace = new DirectoryAttributeModification
            {
                Name = "unicodePwd",
                Operation = DirectoryAttributeOperation.Replace
            };
            // AD requires the password enclosed in double quotes and encoded as UTF-16LE; the
            // quotes are part of the value written.
            replace.Add(Encoding.Unicode.GetBytes("\"" + newPassword + "\""));

            // A rejected password, for example one failing the domain policy, throws here and is
            // reported as a reset failure.
            conn.SendRequest(new ModifyRequest(userDn, replace));
            _log.LogInformation("AD password reset for {Domain}\\{User} via {Host}",
                cfg.Domain, samAccount, cfg.LdapsHost);

            // Attempt the lockout clear separately: the password change above is already committed.
            var unlock = TryClearLockout(conn, userDn, cfg, samAccount);
            // Ok is true whenever the password was set, even if the unlock failed; the note says
            // which.
            return (true, null, unlock);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "AD password reset failed for {Domain}\\{User}", cfg.Domain, samAccount);
            return (false, ex.Message, null);
        }
    }

    /// <summary>
    /// Best-effort AD lockout clear after a password reset.
    /// </summary>
    /// <remarks>
    /// A reset alone leaves an AD-locked account blocked. Setting <c>lockoutTime</c> to 0 needs
    /// the "Unlock account" right (write <c>lockoutTime</c>) on the target OU, which the service
    /// account may not have. That isn't a failure of the reset, so it is reported as a note the
    /// operator can act on rather than a reset error.
    /// </remarks>
    /// <returns>
    /// An operator-facing note: that the lockout was cleared, or why it could not be.
    /// </returns>
    private string? TryClearLockout(
        LdapConnection conn, string userDn, AdDomainConfig cfg, string samAccount)
    {
        try
        {
            var clear = new DirectoryAttributeModification
            {
                Name = "lockoutTime",
                Operation = DirectoryAttributeOperation.Replace
            };
            // Zero is the only value AD accepts here, and it clears the lock.
            clear.Add("0");
            conn.SendRequest(new ModifyRequest(userDn, clear));
            _log.LogInformation(
                "AD lockout cleared for {Domain}\\{User} (lockoutTime=0)", cfg.Domain, samAccount);
            return "AD lockout cleared.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "AD unlock (lockoutTime=0) failed for {Domain}\\{User}", cfg.Domain, samAccount);
            return "Password was reset, but the AD lockout could not be cleared ("
                   + ex.Message
                   + "). Grant the service account the 'Unlock account' right (write lockoutTime) on the target OU.";
        }
    }

    private static string? ReadDefaultNamingContext(LdapConnection conn)
    {
        // An empty base DN with base scope reads the RootDSE, which gives the domain's default
        // naming context.
        var req = new SearchRequest(null, "(objectClass=*)", SearchScope.Base, ["defaultNamingContext"]);
        var resp = (SearchResponse)conn.SendRequest(req);
        if (resp.Entries.Count == 0) return null;
        var attr = resp.Entries[0].Attributes["defaultNamingContext"];
        return attr is { Count: > 0 } ? attr[0]?.ToString() : null;
    }

    private static string? FindUserDn(LdapConnection conn, string baseDn, string samAccount, string rawUsername)
    {
        // A UPN clause is added only when the name contains '@', so the search matches either
        // sAMAccountName or userPrincipalName.
        var filterUpn = rawUsername.Contains('@')
            ? "(userPrincipalName=" + Escape(rawUsername) + ")"
            : "";
        var filter = $"(&(objectClass=user)(|(sAMAccountName={Escape(samAccount)}){filterUpn}))";
        var req = new SearchRequest(baseDn, filter, SearchScope.Subtree, ["distinguishedName"]);
        var resp = (SearchResponse)conn.SendRequest(req);
        // When several entries match, the first one returned is used.
        return resp.Entries.Count > 0 ? resp.Entries[0].DistinguishedName : null;
    }

    /// <summary>
    /// RFC 4515 escaping so user input can't change the filter. The backslash goes first, or the
    /// backslashes added by later replacements would be escaped again.
    /// </summary>
    private static string Escape(string s) => s
        .Replace("\\", "\\5c")
        .Replace("*", "\\2a")
        .Replace("(", "\\28")
        .Replace(")", "\\29")
        .Replace("\0", "\\00");
}
