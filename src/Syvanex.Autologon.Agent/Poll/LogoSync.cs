using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Agent.Poll;

/// <summary>
/// Keeps the locally cached logon-screen logo in sync with the server (web-config logo management).
///
/// The server returns the logo's SHA-256 hash with every poll. If the agent's local copy matches,
/// nothing more happens. If it doesn't (or there's no local copy yet), the agent downloads the
/// new bytes, verifies them against the same hash, and writes them atomically. If the server has
/// no logo configured at all, the local copy is deleted.
///
/// Failed download/IO isn't fatal—the agent keeps polling on its configured interval and retries
/// on the next poll, so a transient network error just delays the update until the next cycle.
/// </summary>
public sealed class LogoSync
{
    private readonly AgentPollClient _client;
    private readonly string          _logoPath;
    private readonly ILogger<LogoSync> _log;

    public LogoSync(AgentPollClient client, string dataDir, ILogger<LogoSync> log)
    {
        _client   = client;
        // Fixed file name under the data directory; the temporary copy written during an update
        // sits beside it as "logo.png.tmp".
        _logoPath = Path.Combine(dataDir, "logo.png");
        _log      = log;
    }

    /// <summary>
    /// A null hash means the server has no logo configured. Otherwise the hash is compared as
    /// lowercase hex, so the server must send it in that form or every poll re-downloads.
    /// </summary>
    public async Task ApplyAsync(string? serverLogoHash, CancellationToken ct)
    {
        try
        {
            // Server has no logo -> drop ours (if any).
            if (serverLogoHash == null)
            {
                if (File.Exists(_logoPath))
                {
                    File.Delete(_logoPath);
                    _log.LogInformation("Branding logo removed (server has none configured)");
                }
                return;
            }

            // Same hash -> nothing to do.
            if (File.Exists(_logoPath) && ComputeHash(_logoPath) == serverLogoHash)
                return;

            // Only reached when the local file is missing or its hash differs from the server's.
            var bytes = await _client.DownloadLogoAsync(ct);
            if (bytes is null) return;   // 404 race or transient failure—keep existing copy

            // Verify against the hash the server promised before trusting these bytes.
            var actualHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (actualHash != serverLogoHash)
            {
                _log.LogWarning("Downloaded logo hash mismatch (expected {Expected}, got {Actual}); discarding",
                    serverLogoHash, actualHash);
                return;
            }

            // Writing to a temporary file and then moving it over the target means a reader never
            // sees a half-written logo; a crash between the two steps leaves only the stale .tmp
            // behind.
            Directory.CreateDirectory(Path.GetDirectoryName(_logoPath)!);
            var tmp = _logoPath + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct);
            File.Move(tmp, _logoPath, overwrite: true);
            // Logs only the first 12 hex characters of the 64-character hash.
            _log.LogInformation("Branding logo updated (sha256={Hash})", actualHash[..12]);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.LogError(ex, "Logo sync failed; leaving existing local copy in place");
        }
    }

    /// <summary>
    /// Streams the file rather than loading it whole; lowercase hex matches the form compared
    /// against the server hash.
    /// </summary>
    private static string ComputeHash(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
}
