using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Active SSO sign-in provider config. Provider rows live in the SsoProviderConfigs table; at any time at most
/// one row is active, and its settings are projected into a snapshot that the OIDC setup reads.
/// </summary>
public sealed class SsoSettingsService
{
    public const string DefaultUpnClaim = "preferred_username";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitorCache<OpenIdConnectOptions> _oidcOptionsCache;
    private readonly ILogger<SsoSettingsService> _log;
    private volatile SsoSettingsSnapshot _snapshot;

    public SsoSettingsService(
        IServiceScopeFactory scopeFactory,
        IOptionsMonitorCache<OpenIdConnectOptions> oidcOptionsCache,
        ILogger<SsoSettingsService> log)
    {
        _scopeFactory = scopeFactory;
        _oidcOptionsCache = oidcOptionsCache;
        _log = log;
        _snapshot = SsoSettingsSnapshot.Empty;
    }

    public SsoSettingsSnapshot Snapshot => _snapshot;

    /// <summary>True when the active snapshot holds a usable SSO configuration.</summary>
    public bool IsSsoAvailable => _snapshot.IsSsoAvailable;

    /// <summary>Loads the single active provider row (or the empty snapshot when none is active).</summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var row = await db.SsoProviderConfigs.AsNoTracking().FirstOrDefaultAsync(p => p.IsActive, ct);

        // A callback path that doesn't start with '/' is rejected by ASP.NET Core on the OIDC callback. Guard at
        // load time: an invalid (active) row is treated as unconfigured and loudly logged.
        if (row != null && (!IsValidCallbackPath(row.CallbackPath) || !IsValidCallbackPath(row.SignedOutCallbackPath)))
        {
            _log.LogError("Active SSO provider {ProviderId} ({DisplayName}) has an invalid CallbackPath or SignedOutCallbackPath (must start with '/'): " +
                          "'{CallbackPath}' / '{SignedOutCallbackPath}'. Treating SSO as unconfigured until this is corrected.",
                row.Id, row.DisplayName, row.CallbackPath, row.SignedOutCallbackPath);
            row = null;
        }

        // The snapshot is replaced as a whole object through a volatile field, so readers on other
        // threads see either the old or the new settings, never a mix.
        _snapshot = row is null ? SsoSettingsSnapshot.Empty : ToSnapshot(row);
        // Drop the cached OIDC options so the new authority/secret applies on the next request instead of being
        // served stale.
        _oidcOptionsCache.TryRemove("Oidc");
        _log.LogInformation("Active SSO provider loaded: provider={Provider} displayName={Name} authority={Authority}",
            _snapshot.Provider, _snapshot.DisplayName, string.IsNullOrEmpty(_snapshot.Authority) ? "(none)" : _snapshot.Authority);
    }

    // ---- provider CRUD (admin UI) ---------------------------------------------------------------------------

    /// <summary>All SSO providers, active one first then alphabetical.</summary>
    public async Task<List<SsoProviderConfig>> ListAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        return await db.SsoProviderConfigs.AsNoTracking()
            .OrderByDescending(p => p.IsActive)
            .ThenBy(p => p.DisplayName)
            .ToListAsync(ct);
    }

    public async Task<SsoProviderConfig?> GetAsync(Guid id, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        return await db.SsoProviderConfigs.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    /// <summary>Create (no id) or update (id set) a provider from the admin UI. Encrypts the secret before storing.</summary>
    public async Task<Guid> SaveProviderAsync(SsoProviderInput input, string? updatedBy, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var row = input.Id is { } id ? await db.SsoProviderConfigs.FirstOrDefaultAsync(p => p.Id == id, ct) : null;
        var isNew = row is null;
        row ??= new SsoProviderConfig { Id = Guid.NewGuid() };

        row.Provider = input.Provider;
        row.DisplayName = string.IsNullOrWhiteSpace(input.DisplayName) ? "SSO" : input.DisplayName.Trim();
        row.Authority = (input.Authority ?? "").Trim().TrimEnd('/');
        row.MetadataAddress = string.IsNullOrWhiteSpace(input.MetadataAddress) ? null : input.MetadataAddress.Trim();
        row.ClientId = (input.ClientId ?? "").Trim();
        row.Scopes = NormalizeScopes(input.Scopes);
        row.CallbackPath = string.IsNullOrWhiteSpace(input.CallbackPath) ? "/signin-oidc" : input.CallbackPath.Trim();
        row.SignedOutCallbackPath = string.IsNullOrWhiteSpace(input.SignedOutCallbackPath) ? "/signout-callback-oidc" : input.SignedOutCallbackPath.Trim();
        if (!IsValidCallbackPath(row.CallbackPath))
            throw new SsoProviderValidationException($"Callback path must start with '/' (got '{row.CallbackPath}').");
        if (!IsValidCallbackPath(row.SignedOutCallbackPath))
            throw new SsoProviderValidationException($"Signed-out callback path must start with '/' (got '{row.SignedOutCallbackPath}').");
        row.AcrValues = string.IsNullOrWhiteSpace(input.AcrValues) ? null : input.AcrValues.Trim();
        row.RequireMfa = input.RequireMfa;
        row.UserLifecycleEnabled = input.UserLifecycleEnabled;
        // Day counts are clamped to at least 1, so zero or negative input can't make users be
        // disabled or deleted straight away.
        row.DisableAfterInactiveDays = Math.Max(1, input.DisableAfterInactiveDays);
        row.DeleteAfterDisabledDays = Math.Max(1, input.DeleteAfterDisabledDays);
        row.UpnClaim = Blank(input.UpnClaim);
        row.EmailClaim = Blank(input.EmailClaim);
        row.DisplayNameClaim = Blank(input.DisplayNameClaim);
        row.GroupsClaim = Blank(input.GroupsClaim);
        row.DefaultRole = input.DefaultRole;
        // Clearing wins over a newly typed secret. An empty secret field with no clear flag keeps
        // the stored secret, so the admin UI can omit it on edits.
        if (input.ClearClientSecret)
            row.ClientSecretProtected = Array.Empty<byte>();
        else if (!string.IsNullOrEmpty(input.ClientSecret))
            row.ClientSecretProtected = Protect(Encoding.UTF8.GetBytes(input.ClientSecret));
        row.UpdatedAt = DateTimeOffset.UtcNow;
        row.UpdatedBy = updatedBy;

        if (isNew)
        {
            db.SsoProviderConfigs.Add(row);
            // The very first provider becomes the active one automatically.
            if (!await db.SsoProviderConfigs.AnyAsync(p => p.IsActive, ct))
                row.IsActive = true;
        }
        await db.SaveChangesAsync(ct);
        _log.LogInformation("SSO provider '{Name}' {Action} by {User}", row.DisplayName, isNew ? "created" : "updated", updatedBy ?? "(unknown)");
        // Only a save to the active row changes what sign-in uses; edits to inactive rows need no
        // reload.
        if (row.IsActive) await ReloadAsync(ct);
        return row.Id;
    }

    /// <summary>Mark a provider active (single-active model: deactivates the others) and reload.</summary>
    public async Task SetActiveAsync(Guid id, CancellationToken ct = default)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            // Every row is loaded and rewritten so that exactly one row ends up active. An id that
            // matches no row leaves every provider inactive, and SSO becomes unconfigured after
            // the reload.
            foreach (var p in await db.SsoProviderConfigs.ToListAsync(ct))
                p.IsActive = p.Id == id;
            await db.SaveChangesAsync(ct);
        }
        // The reload runs after the scope is disposed, so it reads the committed state through its
        // own context.
        await ReloadAsync(ct);
    }

    /// <summary>
    /// Delete a provider (and any role mappings attached to it; users assigned to it are simply unassigned). The
    /// active provider can be deleted too, followed by a reload.
    /// </summary>
    public async Task DeleteProviderAsync(Guid id, CancellationToken ct = default)
    {
        bool wasActive;
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            var row = await db.SsoProviderConfigs.FirstOrDefaultAsync(p => p.Id == id, ct);
            if (row is null) return;
            wasActive = row.IsActive;
            var mappings = await db.GroupRoleMappings.Where(m => m.ProviderId == id).ToListAsync(ct);
            db.GroupRoleMappings.RemoveRange(mappings);
            // ExecuteUpdateAsync runs immediately and outside the SaveChanges below, so users are
            // unassigned even if the later delete fails.
            await db.AdminUsers.Where(u => u.ProviderId == id)
                .ExecuteUpdateAsync(s => s.SetProperty(u => u.ProviderId, (Guid?)null), ct);
            db.SsoProviderConfigs.Remove(row);
            await db.SaveChangesAsync(ct);
        }
        // Deleting the active row leaves no active provider, so the reload sets the empty
        // snapshot. It is not replaced automatically by another provider.
        if (wasActive) await ReloadAsync(ct);
    }

    /// <summary>
    /// On first start: migrate the legacy single SsoSettings row (if any) into the providers table — marked
    /// active only when it was enabled — else seed one from the legacy `Authentication:Okta` appsettings section
    /// (disabled). Subsequent starts are no-ops.
    /// </summary>
    public async Task SeedFromConfigAsync(IConfiguration config, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        // Any existing provider row, active or not, makes seeding a no-op. Deleting every provider
        // makes it run again on the next start.
        if (await db.SsoProviderConfigs.AnyAsync(ct)) return;

        SsoProviderConfig row;
        var legacy = await db.SsoSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        if (legacy is not null)
        {
            row = new SsoProviderConfig
            {
                Id = Guid.NewGuid(),
                IsActive = legacy.Enabled,
                Provider = legacy.Provider,
                DisplayName = string.IsNullOrWhiteSpace(legacy.DisplayName) ? "SSO" : legacy.DisplayName,
                Authority = legacy.Authority ?? "",
                MetadataAddress = legacy.MetadataAddress,
                ClientId = legacy.ClientId ?? "",
                ClientSecretProtected = legacy.ClientSecretProtected ?? Array.Empty<byte>(),
                Scopes = NormalizeScopes(legacy.Scopes),
                CallbackPath = string.IsNullOrWhiteSpace(legacy.CallbackPath) ? "/signin-oidc" : legacy.CallbackPath,
                SignedOutCallbackPath = string.IsNullOrWhiteSpace(legacy.SignedOutCallbackPath) ? "/signout-callback-oidc" : legacy.SignedOutCallbackPath,
                AcrValues = legacy.AcrValues,
                RequireMfa = legacy.RequireMfa,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = "migrated"
            };
            _log.LogInformation("Migrated legacy SSO settings row into provider table (active={Active})", row.IsActive);
        }
        else
        {
            // An Authority that is only whitespace counts as absent; nothing is seeded.
            if (string.IsNullOrEmpty((config["Authentication:Okta:Authority"] ?? "").Trim()))
            {
                _log.LogInformation("No SSO providers configured and no legacy settings to migrate - starting with none");
                return;
            }
            var secret = config["Authentication:Okta:ClientSecret"] ?? "";
            row = new SsoProviderConfig
            {
                Id = Guid.NewGuid(),
                IsActive = false, // seeded defaults are disabled; an admin flips the switch
                Provider = SsoProvider.Okta,
                DisplayName = "Okta",
                Authority = (config["Authentication:Okta:Authority"] ?? "").TrimEnd('/'),
                ClientId = config["Authentication:Okta:ClientId"] ?? "",
                ClientSecretProtected = string.IsNullOrEmpty(secret) ? Array.Empty<byte>() : Protect(Encoding.UTF8.GetBytes(secret)),
                Scopes = NormalizeScopes(string.Join(' ', config.GetSection("Authentication:Okta:Scopes").Get<string[]>()
                    ?? new[] { "openid", "profile", "email" })),
                CallbackPath = config["Authentication:Okta:CallbackPath"] ?? "/signin-oidc",
                SignedOutCallbackPath = config["Authentication:Okta:SignedOutCallbackPath"] ?? "/signout-callback-oidc",
                AcrValues = string.IsNullOrWhiteSpace(config["Authentication:Okta:AcrValues"]) ? null : config["Authentication:Okta:AcrValues"],
                RequireMfa = config.GetValue<bool>("Authentication:RequireMfa"),
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = "seed"
            };
            _log.LogInformation("Seeded SSO provider from appsettings (Okta, disabled by default)");
        }
        db.SsoProviderConfigs.Add(row);
        await db.SaveChangesAsync(ct);
    }

    private SsoSettingsSnapshot ToSnapshot(SsoProviderConfig row)
    {
        string secret = "";
        var haveSecret = row.ClientSecretProtected is { Length: > 0 };
        if (haveSecret)
        {
            // A decrypt failure keeps the snapshot usable but with an empty secret and
            // HasClientSecret false, so the admin sees the problem instead of SSO failing to
            // load at all.
            try { secret = Encoding.UTF8.GetString(Unprotect(row.ClientSecretProtected!)); }
            catch (CryptographicException ex)
            {
                _log.LogError(ex, "Could not decrypt the active SSO client secret — re-enter it in Settings.");
                haveSecret = false;
            }
        }
        // Stored scopes may be space, comma or semicolon separated. An empty list falls back to
        // the standard three scopes.
        var scopes = (row.Scopes ?? "")
            .Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (scopes.Length == 0) scopes = new[] { "openid", "profile", "email" };

        return new SsoSettingsSnapshot(
            Enabled: true, // rows are only loaded when active
            ProviderId: row.Id, Provider: row.Provider,
            DisplayName: string.IsNullOrWhiteSpace(row.DisplayName) ? "SSO" : row.DisplayName,
            Authority: row.Authority ?? "",
            MetadataAddress: row.MetadataAddress,
            ClientId: row.ClientId ?? "", ClientSecret: secret, Scopes: scopes,
            CallbackPath: string.IsNullOrWhiteSpace(row.CallbackPath) ? "/signin-oidc" : row.CallbackPath,
            SignedOutCallbackPath: string.IsNullOrWhiteSpace(row.SignedOutCallbackPath) ? "/signout-callback-oidc" : row.SignedOutCallbackPath,
            AcrValues: row.AcrValues, RequireMfa: row.RequireMfa,
            // Coalesce empty/whitespace to the default rather than failing: an admin clearing the field to "disable"
            // it shouldn't break SSO login until they learn they have to re-type a non-empty string.
            UpnClaim: string.IsNullOrWhiteSpace(row.UpnClaim) ? DefaultUpnClaim : row.UpnClaim.Trim(),
            EmailClaim: string.IsNullOrWhiteSpace(row.EmailClaim) ? "email" : row.EmailClaim.Trim(),
            DisplayNameClaim: string.IsNullOrWhiteSpace(row.DisplayNameClaim) ? "name" : row.DisplayNameClaim.Trim(),
            GroupsClaim: string.IsNullOrWhiteSpace(row.GroupsClaim) ? "groups" : row.GroupsClaim.Trim(),
            HasClientSecret: haveSecret,
            UpdatedAt: row.UpdatedAt, UpdatedBy: row.UpdatedBy);
    }

    /// <summary>OpenIdConnectOptions.CallbackPath requires the path to start with '/' (ASP.NET Core throws otherwise).</summary>
    private static bool IsValidCallbackPath(string? path) => string.IsNullOrWhiteSpace(path) || path.StartsWith('/');

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>openid is always required and comes first; the rest keep the admin's custom order.</summary>
    private static string NormalizeScopes(string? raw)
    {
        // Example: "email,OpenID;profile" becomes "openid email profile". The openid comparison
        // ignores case, but other duplicates are kept.
        var parts = (raw ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var set = new List<string> { "openid" };
        set.AddRange(parts.Where(p => !string.Equals(p, "openid", StringComparison.OrdinalIgnoreCase)));
        return string.Join(' ', set);
    }

    /// <summary>
    /// The secret is encrypted with DPAPI at machine scope only on Windows; on other platforms the
    /// bytes are stored as plain UTF-8. Rows written on one machine can only be decrypted on the
    /// same Windows machine, which is why ToSnapshot catches CryptographicException.
    /// </summary>
    private static byte[] Protect(byte[] data)
        => OperatingSystem.IsWindows() ? ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine) : data;

    /// <summary>
    /// Must mirror Protect exactly: a row protected on Windows and then read on another OS is
    /// returned as raw ciphertext, not decoded.
    /// </summary>
    private static byte[] Unprotect(byte[] data)
        => OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine) : data;
}

public static class TrustedProxyPolicy
{
    /// <summary>
    /// Tokens are split on spaces and commas, and unparsable tokens are skipped without notice, so
    /// a typo silently trusts nothing for that entry. Duplicates collapse in the set. Null or blank
    /// input gives an empty set.
    /// </summary>
    public static System.Collections.Generic.HashSet<System.Net.IPAddress> Parse(string? raw)
    {
        var list = new System.Collections.Generic.HashSet<System.Net.IPAddress>();
        if (string.IsNullOrWhiteSpace(raw)) return list;
        foreach (var tok in raw.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (System.Net.IPAddress.TryParse(tok, out var ip)) list.Add(ip);
        return list;
    }

    /// <summary>
    /// Callers should replace the whole set rather than mutate it in place, since readers use it
    /// without locking.
    /// </summary>
    public static volatile System.Collections.Generic.HashSet<System.Net.IPAddress> TrustedProxies = new();
}
