using System.Globalization;
using Syvanex.Autologon.Agent.Poll;
using Syvanex.Autologon.Agent.Store;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Diagnostics;

/// <summary>
/// Diagnostics shipper. Drains the agent's own buffered log lines, tails
/// <c>provider-diag.log</c>, redacts the merged lines and uploads them. When diagnostics
/// is disabled the shipper removes the local provider log so nothing accrues on disk.
/// </summary>
public sealed class LogShipper
{
    private readonly AgentPollClient _client;
    private readonly LocalAgentStore _store;
    private readonly AgentLogBuffer _buffer;
    private readonly ILogger<LogShipper> _log;

    private readonly string _providerLogPath;
    private readonly string _offsetPath;
    private bool _aclApplied;

    /// <summary>Offset already consumed from the provider log (persisted across daemon restarts).</summary>
    private long _providerOffset = -1;

    public LogShipper(
        AgentPollClient client,
        LocalAgentStore store,
        AgentLogBuffer buffer,
        string dataDir,
        ILogger<LogShipper> log)
    {
        _client = client;
        _store = store;
        _buffer = buffer;
        _log = log;
        _providerLogPath = Path.Combine(dataDir, "provider-diag.log");
        _offsetPath = Path.Combine(dataDir, ".provider-diag.offset");
    }

    public async Task ShipAsync(CancellationToken ct)
    {
        // Anything other than an explicit true, including a missing config, counts as off.
        if (_store.Current?.Diagnostics != true)
        {
            // Off: remove the local provider log so lines never outlive diagnostics-on,
            // and restart tailing from the beginning once a file was removed.
            if (PurgeLocalDiagnostics(_providerLogPath, _offsetPath, _log))
            {
                // Reset only after a removal; otherwise a locked log would be re-tailed while
                // still on disk.
                _providerOffset = -1;
                _aclApplied = false;
            }
            return;
        }

        // The ACL is applied before reading and is re-applied after each re-enable, because a
        // purge clears the flag.
        RestrictProviderLogAcl();

        // Agent lines leave the buffer here whether or not the upload succeeds; only the provider
        // offset is held back on failure.
        var batch = _buffer.Drain(maxCount: 500);
        (var providerLines, var newOffset) = ReadProviderDelta();
        batch.AddRange(providerLines);

        if (batch.Count == 0)
        {
            return;
        }

        // Merges both sources into one timeline; provider lines with unparsable timestamps sort as
        // "now".
        batch.Sort((a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));
        foreach (var line in batch)
        {
            line.Text = LogRedactor.Redact(line.Text);
        }

        // Only advance the provider offset once the upload is confirmed: a failed POST
        // retries the same chunk next poll rather than silently dropping it.
        var sent = await _client.PostLogsAsync(new AgentLogUpload { Lines = batch }, ct);
        // -1 means the delta read failed or the file is absent, so the stored offset is left as it
        // is.
        if (sent && newOffset >= 0)
        {
            PersistOffset(newOffset);
        }
    }

    /// <summary>
    /// Removes the local provider log and its offset file once diagnostics is off.
    /// True when at least one file was removed; a file that cannot be deleted is
    /// retried on the next poll.
    /// </summary>
    internal static bool PurgeLocalDiagnostics(string providerLogPath, string offsetPath, ILogger log)
    {
        var anyRemoved = false;
        foreach (var path in new[] { providerLogPath, offsetPath })
        {
            try
            {
                if (!File.Exists(path)) continue;
                File.Delete(path);
                anyRemoved = true;
            }
            catch (Exception ex)
            {
                // Locked or in use: keep trying every poll until the file is free.
                log.LogDebug(ex, "Removing {Path} failed; retrying next poll", path);
            }
        }

        if (anyRemoved)
        {
            log.LogInformation("Diagnostics is off: removed the local provider diagnostic log");
        }

        return anyRemoved;
    }

    private (List<AgentLogLine> Lines, long NewOffset) ReadProviderDelta()
    {
        var lines = new List<AgentLogLine>();
        try
        {
            if (!File.Exists(_providerLogPath))
            {
                return (lines, -1);
            }

            if (_providerOffset < 0)
            {
                _providerOffset = LoadOffset();
            }

            using var fs = new FileStream(_providerLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // The log is shorter than the consumed offset: start over from the beginning.
            if (fs.Length < _providerOffset)
            {
                _providerOffset = 0;
            }

            // Nothing new: the unchanged offset is returned so the caller can persist it
            // harmlessly.
            if (fs.Length == _providerOffset)
            {
                return (lines, _providerOffset);
            }

            fs.Seek(_providerOffset, SeekOrigin.Begin);
            using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);
            var chunk = reader.ReadToEnd();
            // Byte position after ReadToEnd, so the next read starts exactly where this one ended;
            // a partially written last line is shipped as it is.
            var newOffset = fs.Position;

            foreach (var raw in chunk.Split('\n'))
            {
                var text = raw.TrimEnd('\r');
                if (text.Length == 0) continue;
                lines.Add(new AgentLogLine
                {
                    TimestampUtc = ParseLeadingTimestamp(text),
                    Source = "provider",
                    Text = text,
                });
            }

            return (lines, newOffset);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Reading provider-diag.log delta failed");
            return (lines, -1);
        }
    }

    // Provider line format: "2026-05-18 10:21:33.371 [PID:...] message".
    private static DateTimeOffset ParseLeadingTimestamp(string line)
    {
        // The first 23 characters cover "yyyy-MM-dd HH:mm:ss.fff", for example "2026-05-18
        // 10:21:33.371"; they are parsed as local time and converted to UTC.
        if (line.Length >= 23 && DateTime.TryParse(line[..23], CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var dt))
        {
            return new DateTimeOffset(dt).ToUniversalTime();
        }

        return DateTimeOffset.UtcNow;
    }

    private long LoadOffset()
    {
        try
        {
            // A missing or unreadable offset file restarts from 0, so the whole log is reshipped.
            return File.Exists(_offsetPath) && long.TryParse(File.ReadAllText(_offsetPath), out var o) ? o : 0;
        }
        catch
        {
            return 0;
        }
    }

    private void PersistOffset(long offset)
    {
        // The in-memory offset advances even if persisting fails; a restart would then resend from
        // the last saved offset.
        _providerOffset = offset;
        try { File.WriteAllText(_offsetPath, offset.ToString()); }
        catch (Exception ex) { _log.LogDebug(ex, "Persisting provider-diag offset failed"); }
    }

    /// <summary>
    /// Restricts the provider log file to Administrators and SYSTEM, once per enable.
    /// </summary>
    private void RestrictProviderLogAcl()
    {
        if (_aclApplied || !File.Exists(_providerLogPath)) return;
        // Set before trying, so a failed ACL change is not retried until the next re-enable.
        _aclApplied = true;

        if (!OperatingSystem.IsWindows()) return;

        try
        {
            var info = new System.IO.FileInfo(_providerLogPath);
            var security = new System.Security.AccessControl.FileSecurity();
            // Protection with no inherited rules leaves only the two rules added below.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            var admins = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            var system = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null);

            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                admins, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                system, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            info.SetAccessControl(security);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Restricting provider-diag.log ACL failed");
        }
    }
}
