using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// The shared admin API token. On first run it is seeded from <c>Admin:Token</c> config, or
/// else a strong random one is generated, and it is persisted <b>DPAPI-protected</b> to the DB
/// so it survives restarts. A rotation replaces it at once.
/// </summary>
public sealed class AdminTokenService
{
    /// <summary>
    /// A singleton can't hold the scoped DbContext directly, so each database call opens its own
    /// scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AdminTokenService> _log;

    /// <summary>
    /// Both fields are swapped whole by ReloadAsync; readers see either the old or the new
    /// reference, never a torn one. The two are not swapped together, so a reader can briefly pair
    /// a new row with an old token.
    /// </summary>
    private volatile AdminApiToken? _row;
    private volatile string? _current;

    public AdminTokenService(IServiceScopeFactory scopeFactory, ILogger<AdminTokenService> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
    }

    /// <summary>The active token value, or null if none has been seeded yet (pre-migration).</summary>
    public string? Current => _current;

    /// <summary>A fresh cryptographically-random, URL-safe token (256 bits of entropy).</summary>
    public static string Generate()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // Base64url without padding: 32 bytes give 43 characters, none of which need escaping in a
        // header or query string.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Reload the active token row from the database.</summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        // The token table is used as a single row keyed by Id 1.
        var row = await db.AdminApiTokens.AsNoTracking().FirstOrDefaultAsync(r => r.Id == AdminApiToken.SingletonId, ct);
        _row = row;
        // An undecryptable blob, e.g. a database moved to another machine under machine-scope
        // DPAPI, leaves Current null rather than throwing at startup.
        _current = (row is { TokenProtected.Length: > 0 } r2) ? TryUnprotect(r2.TokenProtected) : null;
    }

    /// <summary>First-run seed: persist <c>Admin:Token</c> config, or a freshly generated token.</summary>
    public async Task EnsureSeededAsync(IConfiguration config, CancellationToken ct = default)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            // Seeding happens only when row 1 is absent, so changing Admin:Token later has no
            // effect; only a rotation replaces the stored token.
            if (!await db.AdminApiTokens.AnyAsync(r => r.Id == AdminApiToken.SingletonId, ct))
            {
                var cfg = config["Admin:Token"];
                var fromConfig = !string.IsNullOrWhiteSpace(cfg);
                // Surrounding whitespace from config is dropped so a pasted value still matches
                // what clients send.
                var seed = fromConfig ? cfg!.Trim() : Generate();
                db.AdminApiTokens.Add(new AdminApiToken
                {
                    Id = AdminApiToken.SingletonId,
                    TokenProtected = Protect(System.Text.Encoding.UTF8.GetBytes(seed)),
                    CreatedAt = DateTimeOffset.UtcNow
                });
                await db.SaveChangesAsync(ct);
                _log.LogInformation(
                    "Admin API token seeded on first run ({Source}). Manage it in the console → Settings → Certificate.",
                    fromConfig ? "from Admin:Token config" : "randomly generated");
            }
        }
        // Reload even when nothing was seeded, so an existing row is loaded into memory.
        await ReloadAsync(ct);
    }

    /// <summary>Masked snapshot for the console show/rotate dialog. Never returns the full token.</summary>
    public AdminTokenInfo GetInfo() => new(
        Exists: _current is not null,
        Masked: Mask(_current),
        CreatedAt: _row?.CreatedAt,
        RotatedAt: _row?.RotatedAt,
        RotatedBy: _row?.RotatedBy);

    /// <summary>The full active token, for an authenticated operator to reveal on demand.</summary>
    public string? Reveal() => _current;

    /// <summary>Rotate to a fresh random token. The old token stops working at once.</summary>
    public async Task<string> RotateAsync(string? rotatedBy, CancellationToken ct = default)
    {
        var token = Generate();

        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            var row = await db.AdminApiTokens.FirstOrDefaultAsync(r => r.Id == AdminApiToken.SingletonId, ct);
            if (row is null)
            {
                // Rotation also works before seeding, creating row 1 itself.
                row = new AdminApiToken { Id = AdminApiToken.SingletonId, CreatedAt = DateTimeOffset.UtcNow };
                db.AdminApiTokens.Add(row);
            }
            row.TokenProtected = Protect(System.Text.Encoding.UTF8.GetBytes(token));
            row.RotatedAt = DateTimeOffset.UtcNow;
            row.RotatedBy = rotatedBy;
            await db.SaveChangesAsync(ct);
        }

        // The in-memory token changes only after the save succeeds; a failed save leaves the old
        // token active.
        await ReloadAsync(ct);
        _log.LogWarning("Admin API token rotated by {User} — existing integrations must be updated with the new token",
            rotatedBy ?? "(unknown)");
        return token;
    }

    /// <summary>
    /// Tokens of 8 characters or fewer are fully hidden, since first and last four would reveal all
    /// of them. A 43-character token shows 4 + "…" + 4.
    /// </summary>
    private static string Mask(string? token) =>
        string.IsNullOrEmpty(token) ? "(none)"
        : token.Length > 8 ? token[..4] + "…" + token[^4..]
        : "••••";

    private string? TryUnprotect(byte[] data)
    {
        try { return System.Text.Encoding.UTF8.GetString(Unprotect(data)); }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            _log.LogError(ex, "Could not decrypt the admin API token — rotate it in Settings → Certificate.");
            return null;
        }
    }

    // Windows DPAPI (machine scope) at rest; pass-through on other platforms.
    private static byte[] Protect(byte[] data) =>
        !System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            ? data
            : System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);

    /// <summary>
    /// Must mirror Protect: a blob written on one platform is not readable by the other.
    /// </summary>
    private static byte[] Unprotect(byte[] data) =>
        !System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            ? data
            : System.Security.Cryptography.ProtectedData.Unprotect(data, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
}
