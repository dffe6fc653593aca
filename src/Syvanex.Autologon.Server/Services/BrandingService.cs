using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Maintenance;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// The branding settings as an immutable snapshot. <see cref="LogoHash"/> is the lower-case hex
/// SHA-256 of the logo, sent to agents with every poll; null when no logo is set.
/// </summary>
public sealed record BrandingSnapshot(string? LogoHash)
{
    public static readonly BrandingSnapshot Default = new(LogoHash: null);
}

/// <summary>
/// The logon-screen logo agents show. The PNG lives as <c>logo.png</c> under
/// <c>Branding:DataDir</c> (default <c>branding-data</c> beside the server, as backups expect);
/// its hash and who set it live in the <see cref="BrandingSettings"/> row (id 1). Singleton: the
/// snapshot is primed at startup and replaced whole on every change.
/// </summary>
public sealed class BrandingService
{
    private const string LogoFileName = "logo.png";
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BrandingService> _log;
    private readonly string _dataDir;
    private volatile BrandingSnapshot _snapshot = BrandingSnapshot.Default;

    public BrandingService(IServiceScopeFactory scopeFactory, IConfiguration config, ILogger<BrandingService> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
        _dataDir = MachineBoundSecrets.ResolveDir(config, "Branding:DataDir", "branding-data");
    }

    public BrandingSnapshot Snapshot => _snapshot;

    private string LogoPath => Path.Combine(_dataDir, LogoFileName);

    public async Task ReloadAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var row = await db.BrandingSettings.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == BrandingSettings.SingletonId, ct);
        _snapshot = row is null ? BrandingSnapshot.Default : new(row.LogoHash);
    }

    /// <summary>The stored logo, or null when none is set or the file is missing.</summary>
    public byte[]? ReadLogoBytes()
    {
        if (_snapshot.LogoHash is null || !File.Exists(LogoPath)) return null;
        return File.ReadAllBytes(LogoPath);
    }

    /// <summary>Stores a new logo. Anything but a PNG is refused with an <see cref="ArgumentException"/>.</summary>
    public async Task SaveLogoAsync(byte[] png, string? updatedBy, CancellationToken ct = default)
    {
        if (!png.AsSpan().StartsWith(PngSignature))
            throw new ArgumentException("The file is not a PNG image.", nameof(png));

        // Written beside the target and moved over it, so a reader never sees half a logo.
        Directory.CreateDirectory(_dataDir);
        var tmp = LogoPath + ".tmp";
        await File.WriteAllBytesAsync(tmp, png, ct);
        File.Move(tmp, LogoPath, overwrite: true);

        await SaveRowAsync(Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant(), updatedBy, ct);
        _log.LogInformation("Branding logo set ({Bytes} bytes) by {User}", png.Length, updatedBy ?? "(unknown)");
    }

    public async Task RemoveLogoAsync(string? updatedBy, CancellationToken ct = default)
    {
        if (File.Exists(LogoPath)) File.Delete(LogoPath);
        await SaveRowAsync(null, updatedBy, ct);
        _log.LogInformation("Branding logo removed by {User}", updatedBy ?? "(unknown)");
    }

    private async Task SaveRowAsync(string? logoHash, string? updatedBy, CancellationToken ct)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            var row = await db.BrandingSettings.FirstOrDefaultAsync(r => r.Id == BrandingSettings.SingletonId, ct)
                      ?? db.BrandingSettings.Add(new BrandingSettings { Id = BrandingSettings.SingletonId }).Entity;
            row.LogoHash = logoHash;
            row.UpdatedAt = DateTimeOffset.UtcNow;
            row.UpdatedBy = updatedBy;
            await db.SaveChangesAsync(ct);
        }
        await ReloadAsync(ct);
    }
}
