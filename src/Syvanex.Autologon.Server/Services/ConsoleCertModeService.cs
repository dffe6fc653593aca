using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Admin-set console TLS trust mode, DB-authoritative (`ConsoleCertSettings`,
/// row id 1). Read lock-free via a volatile field; the DB write itself is
/// not concurrent (single admin).
/// </summary>
public sealed class ConsoleCertModeService : IConsoleCertModeProvider
{
    private ILogger<ConsoleCertModeService> _log;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _config;

    public ConsoleCertModeService(
        IServiceScopeFactory scopeFactory,
        IConfiguration config,
        ILogger<ConsoleCertModeService> log)
    {
        _scopeFactory = scopeFactory;
        _config = config;
        _log = log;
    }

    /// <summary>
    /// Until EnsureSeededAsync runs, this holds the enum's default value rather than the persisted
    /// mode.
    /// </summary>
    private volatile ConsoleCertMode _mode;

    public ConsoleCertMode Mode => _mode;
    public bool AllowsRemotePush => ConsoleCertModes.AllowsRemotePush(_mode);

    /// <summary>
    /// Loads the persisted mode on startup; on a fresh install seeds the row
    /// from the configuration-derived mode
    /// (see <seealso cref="ConsoleCertModes.Resolve"/>).
    /// </summary>
    public async Task EnsureSeededAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        // The settings table is a single row with id 1; every read and write targets that row.
        var row = await db.ConsoleCertSettings.FirstOrDefaultAsync(r => r.Id == ConsoleCertSettings.SingletonId, ct);
        if (row is null)
        {
            // The configuration is consulted only when the row is missing; after seeding, the
            // database value wins even if configuration later changes.
            var seed = ConsoleCertModes.Resolve(_config);
            row = new ConsoleCertSettings { Id = ConsoleCertSettings.SingletonId, Mode = seed.ToString() };
            db.ConsoleCertSettings.Add(row);
            await db.SaveChangesAsync(ct);
            _log.LogInformation("Console cert mode seeded: {Mode}", row.Mode);
        }
        // Parse falls back to SelfSigned for an unrecognised stored string, so a bad value never
        // blocks startup.
        _mode = Parse(row.Mode);
    }

    public async Task ReloadAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var row = await db.ConsoleCertSettings.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == ConsoleCertSettings.SingletonId, ct);
        // A missing row leaves the in-memory mode unchanged instead of resetting it.
        if (row is not null)
        {
            _mode = Parse(row.Mode);
        }
    }

    public async Task SetModeAsync(ConsoleCertMode mode, string? updatedBy, CancellationToken ct = default)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            var row = await db.ConsoleCertSettings.FirstOrDefaultAsync(r => r.Id == ConsoleCertSettings.SingletonId, ct)
                ?? db.ConsoleCertSettings.Add(new ConsoleCertSettings { Id = ConsoleCertSettings.SingletonId }).Entity;
            row.Mode = mode.ToString();
            row.UpdatedAt = DateTimeOffset.UtcNow;
            row.UpdatedBy = updatedBy;
            // A write failure PROPAGATES: the _mode assignment below must not
            // run on an unpersisted mode — the service would otherwise claim
            // a mode that reverts silently on restart.
            await db.SaveChangesAsync(ct);
        }
        // Assigned only after the scope is disposed and the save has succeeded, so readers never
        // see a mode that is not in the database.
        _mode = mode;
        _log.LogInformation("Console cert mode changed to {Mode} by {User}",
            mode, updatedBy ?? "(unknown)");
    }

    private static ConsoleCertMode Parse(string s)
        => Enum.TryParse<ConsoleCertMode>(s, ignoreCase: true, out var m) ? m : ConsoleCertMode.SelfSigned;
}
