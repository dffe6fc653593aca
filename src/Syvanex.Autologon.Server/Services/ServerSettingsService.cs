using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// An immutable snapshot of the operator's server identity + transport settings.
/// The startup host policy reads <see cref="Fqdn"/> at ConfigureServices time, and the
/// HTTPS/HSTS middleware reads the whole record at request time — so a snapshot that
/// never changes mid-flight is what keeps both paths consistent.
/// </summary>
public sealed record ServerSettingsSnapshot(
    string Fqdn,
    bool PinToHostname,
    bool HstsEnabled,
    int HstsMaxAgeDays,
    int HttpPort,
    int HttpsPort,
    DateTimeOffset? UpdatedAt,
    string? UpdatedBy)
{
    /// <summary>
    /// Shown until a row is loaded; an empty Fqdn means no host is pinned.
    /// </summary>
    public static readonly ServerSettingsSnapshot Default = new(
        Fqdn: "", PinToHostname: false, HstsEnabled: false, HstsMaxAgeDays: 365,
        HttpPort: 80, HttpsPort: 443,
        UpdatedAt: null, UpdatedBy: null);

    /// <summary>
    /// The FQDN agents should call this server on — null when none is set or it's a
    /// wildcard pattern (which has no single address an agent could dial).
    /// </summary>
    public string? AgentFacingHost =>
        string.IsNullOrWhiteSpace(Fqdn) || Fqdn.Trim().StartsWith("*.") ? null : Fqdn.Trim();

    /// <summary>True when hostname pinning is actually in effect.</summary>
    public bool PinningActive => PinToHostname && !string.IsNullOrWhiteSpace(Fqdn);
}

/// <summary>
/// The server's own identity/URL/TLS settings. Unlike every other setting store in
/// this codebase, the values here are consumed at STARTUP — kestrel ports and the
/// HostFiltering allow-host — which is why (a) the first DB read happens in Program.cs
/// <i>before</i> those are applied, and (b) a save that changes them is followed by a
/// process restart rather than a hot reload.
/// <para>
/// <see cref="Snapshot"/> is what both startup and the runtime middleware consume; it is
/// replaced atomically (single reference write) and never mutated, so two requests racing
/// a settings save can't observe a half-updated mix of old port + new FQDN.
/// </para>
/// </summary>
public sealed class ServerSettingsService
{
    /// <summary>
    /// A scope factory, not an injected DbContext, so this service can outlive a request scope and
    /// be used at startup.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ServerSettingsService> _log;

    // Volatile single-field publish: readers always see a complete snapshot.
    private volatile ServerSettingsSnapshot _snapshot = ServerSettingsSnapshot.Default;

    public ServerSettingsService(IServiceScopeFactory scopeFactory, ILogger<ServerSettingsService> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
    }

    /// <summary>The current settings. Defaults (no pinning, :80/:443, HSTS off) until <see cref="ReloadAsync"/> loads the row.</summary>
    public ServerSettingsSnapshot Snapshot => _snapshot;

    /// <summary>
    /// True once the operator has SAVED these settings at least once (we only know that
    /// when the row exists). Drives whether Program.cs lets the DB row override the
    /// install-time login.bat port args — an untouched install keeps honouring the
    /// installer's port choice even after a hand edit of login.bat.
    /// </summary>
    public bool IsLoaded { get; private set; }

    /// <summary>Loads the row from the DB (startup, before Kestrel/HostFiltering are configured). Cold DB → defaults.</summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        // Takes the first row found; only one row is expected.
        var row = await db.ServerSettings.AsNoTracking().FirstOrDefaultAsync(ct);

        // The whole snapshot is built first and then published with one reference write, so
        // readers see either all old or all new values.
        _snapshot = row == null
            ? ServerSettingsSnapshot.Default
            : new ServerSettingsSnapshot(
                Fqdn: row.Fqdn,
                PinToHostname: row.PinToHostname,
                HstsEnabled: row.HstsEnabled,
                HstsMaxAgeDays: row.HstsMaxAgeDays,
                HttpPort: row.HttpPort,
                HttpsPort: row.HttpsPort,
                UpdatedAt: row.UpdatedAt,
                UpdatedBy: row.UpdatedBy);
        // Set even when no row exists, so it means a load was attempted, not that a saved row was
        // found.
        IsLoaded = true;

        _log.LogInformation(
            "Server settings loaded: fqdn={Fqdn} pinToHostname={Pin} hstsEnabled={Hsts} httpPort={Http} httpsPort={Https}",
            string.IsNullOrEmpty(_snapshot.Fqdn) ? "(none)" : _snapshot.Fqdn,
            _snapshot.PinToHostname, _snapshot.HstsEnabled, _snapshot.HttpPort, _snapshot.HttpsPort);
    }

    /// <summary>
    /// Upserts the operator's values. The caller is responsible for the restart that
    /// makes these take effect (the settings page schedules it and says so). Fqdn is
    /// stored trimmed; port/HSTS-age validation is the PAGE's job (it must show the
    /// error) — this just persists what it's handed.
    /// </summary>
    public async Task SaveAsync(
        string fqdn, bool pinToHostname, bool hstsEnabled, int hstsMaxAgeDays,
        int httpPort, int httpsPort, string? updatedBy, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        // Tracked read so the field changes are saved.
        var row = await db.ServerSettings.FirstOrDefaultAsync(ct);
        if (row == null)
        {
            row = new ServerSettings { Id = ServerSettings.SingletonId };   // explicit — this path doesn't rely on a seeded row
            db.ServerSettings.Add(row);
        }

        // Trim throws on a null fqdn; callers must pass a string.
        row.Fqdn = fqdn.Trim();
        row.PinToHostname = pinToHostname;
        row.HstsEnabled = hstsEnabled;
        row.HstsMaxAgeDays = hstsMaxAgeDays;
        row.HttpPort = httpPort;
        row.HttpsPort = httpsPort;
        row.UpdatedAt = DateTimeOffset.UtcNow;
        row.UpdatedBy = updatedBy;
        await db.SaveChangesAsync(ct);

        // Reads back from a fresh scope so the snapshot matches exactly what was stored.
        await ReloadAsync(ct);
    }
}
