using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Auth;

/// <summary>
/// Maps an external identity that completed OIDC sign-in to an <see cref="AdminUser"/> record,
/// creating it on first login and mapping its configured groups to an admin role (group mapping
/// is scoped to the provider that just authenticated the user). Refused unless the user is a
/// bootstrap admin, a group mapping grants them a role, or the provider has a default role.
/// </summary>
public class AdminUserProvisioner
{
    public enum Outcome { Allowed, Denied, Disabled }

    public readonly record struct Result(Outcome Outcome, AdminUser? User)
    {
        public bool Succeeded => Outcome == Outcome.Allowed && User != null;
    }

    private readonly AutologonDbContext _db;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly ILogger<AdminUserProvisioner> _log;

    public AdminUserProvisioner(AutologonDbContext db, Microsoft.Extensions.Configuration.IConfiguration config, ILogger<AdminUserProvisioner> log)
    { _db = db; _config = config; _log = log; }

    /// <param name="providerId">The identity provider that just authenticated the user. Group→role
    /// mapping is scoped to this provider, so a group claim can only ever grant access through the
    /// provider that asserted it.</param>
    /// <param name="emailVerified">The <c>email_verified</c> claim from the IdP. True authorizes
    /// email-based bootstrap matching; <c>false</c> or <c>null</c> refuses it. See
    /// <see cref="ResolveRoleAsync"/> and <see cref="Authentication.AuthOptions.BootstrapAdmins"/>.</param>
    public async Task<Result> ProvisionAsync(string subject, string? upn, string? email, string displayName,
        IEnumerable<string> groups, Guid? providerId = null, CancellationToken ct = default,
        bool? emailVerified = null)
    {
        if (string.IsNullOrWhiteSpace(subject)) return new Result(Outcome.Denied, null);

        // Resolve the user before applying role mapping. The UPN is the portable identity key
        // across directories; the subject alone is only trusted within one directory. An email
        // stands in for a missing UPN only when the IdP reports it as verified.
        var upnKey = Normalize(upn) ?? (emailVerified is true ? Normalize(email) : null);
        AdminUser? user = null;
        if (upnKey != null)
            user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Upn == upnKey, ct);
        user ??= await _db.AdminUsers.FirstOrDefaultAsync(u => u.Subject == subject && (u.ProviderId == providerId || u.ProviderId == null), ct);

        var resolvedRole = await ResolveRoleAsync(email, groups, providerId, user, emailVerified, ct);

        if (resolvedRole == null)
        {
            _log.LogWarning("Console sign-in denied for {Email} (subject {Subject}): no role mapping matched" +
                (user == null ? " and no default role is configured for this provider" : ""), email, subject);
            return new Result(Outcome.Denied, null);
        }

        if (user == null)
        {
            user = new AdminUser { Id = Guid.NewGuid(), Subject = subject, CreatedAt = DateTimeOffset.UtcNow };
            _db.AdminUsers.Add(user);
            _log.LogInformation("Provisioning new console user {Email} (upn {Upn}) with role {Role}",
                email, upnKey ?? "(none)", resolvedRole);
        }

        if (!user.IsActive)
        {
            _log.LogWarning("Console sign-in refused for disabled user {Email} (upn {Upn})",
                email, upnKey ?? "(none)");
            return new Result(Outcome.Disabled, user);
        }

        user.Subject = subject;
        if (upnKey != null)
            user.Upn = upnKey;
        user.Email = email;
        user.DisplayName = string.IsNullOrWhiteSpace(displayName) ? email : displayName;
        user.Role = resolvedRole.Value;
        if (providerId.HasValue) user.ProviderId = providerId;
        user.LastLoginAt = DateTimeOffset.UtcNow;

        await _db.SaveChangesAsync(ct);
        return new Result(Outcome.Allowed, user);
    }

    private static string? Normalize(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToLowerInvariant();

    /// <summary>
    /// Returns the role a user should be granted, or <c>null</c> to refuse sign-in. When no group
    /// mapping matches, an existing user keeps their current role in place of the provider's default.
    ///
    /// The bootstrap-admin UPN match is a break-glass override that grants the top <see cref="AdminRole.Admin"/>
    /// role. Group claims are a directory-sourced string the IdP asserts about the token, so treating
    /// them as an authorization decision is only sound once the token's issuer/audience/signature
    /// have been validated (they are, by the OIDC handler, before this runs).
    /// </summary>
    private async Task<AdminRole?> ResolveRoleAsync(string? email, IEnumerable<string> groups,
        Guid? providerId, AdminUser? existingUser, bool? emailVerified, CancellationToken ct)
    {
        // Break-glass bootstrap admins get the top role unconditionally, but ONLY when the asserted
        // email is proven verified. An admin may pre-register an address in the identity provider
        // without its owner having proven control of it (OIDC email_verified = false) — exactly what
        // happens when the bootstrap admin is created before the operator has authenticated. A bare
        // email-claim match would hand that admin role to whoever can register the address first
        // (account takeover via unverified email). We fail closed: no verified email, or a provider
        // that asserts email_verified=false, falls through to group mapping rather than matching.
        var bootstrap = _config.GetSection("Authentication:BootstrapAdmins").Get<string[]>() ?? [];
        if (!string.IsNullOrWhiteSpace(email)
            && bootstrap.Any(b => string.Equals(b, email, StringComparison.OrdinalIgnoreCase)))
        {
            if (emailVerified is not true)
            {
                _log.LogWarning(
                    "Bootstrap-admin match for {Email} REFUSED: the identity provider reported the address as unverified (email_verified=false). " +
                    "Falling back to group mappings.", email);
            }
            else
            {
                return AdminRole.Admin;
            }
        }

        var groupSet = groups.Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => g.Trim().ToLowerInvariant()).ToHashSet();

        if (groupSet.Count > 0)
        {
            var mappedRoles = (await _db.GroupRoleMappings
                .Where(m => m.ProviderId == providerId)
                .ToListAsync(ct))
                .Where(m => groupSet.Contains(m.IdpGroup.Trim().ToLowerInvariant()))
                .Select(m => (AdminRole?)m.Role)
                .ToList();

            if (mappedRoles.Count > 0) return mappedRoles.Max();
        }

        // No group mapping for this provider matched: fall back to the provider's default role, or
        // refuse sign-in if none is configured. An existing user keeps their current role instead
        // of the default.
        if (providerId is { } pid)
        {
            var defaultRole = await _db.SsoProviderConfigs.AsNoTracking()
                .Where(p => p.Id == pid).Select(p => p.DefaultRole).FirstOrDefaultAsync(ct);
            if (defaultRole is { } role)
                return existingUser is { } u ? u.Role : role;
        }

        return null;
    }

    public static IEnumerable<Claim> BuildClaims(AdminUser user)
    {
        // Role is emitted twice on purpose: Syvanex's own claim, and the standard WS-Fed role claim
        // URI (the same thing ClaimTypes.Role maps to) so IsInRole checks and any RoleClaimType
        // convention both resolve it. Emitting both is harmless.
        return
        [
            new Claim("autologon:adminUserId", user.Id.ToString()),
            new Claim("autologon:role", user.Role.ToString()),
            new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", user.Role.ToString()),
            new Claim("autologon:mustChangePw", user.MustChangePassword ? "true" : "false"),
        ];
    }
}
