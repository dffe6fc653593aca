using System.Collections.Generic;
using System.Linq;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Store;

/// <summary>
/// Reads the auto-logon failure marker file in the agent's data directory
/// (key=value lines: status, substatus, utc). The file stays until it is cleared.
/// </summary>
public static class AutoLogonFailureMarker
{
    public const string FileName = "autologon-failure.txt";

    /// <summary>
    /// Returns null when there is no marker. When the file cannot be read, returns a report with
    /// status "unknown" so the failure is still reported.
    /// </summary>
    public static AutoLogonFailureReport? TryRead(string dataDir)
    {
        try
        {
            var path = Path.Combine(dataDir, FileName);
            if (!File.Exists(path)) return null;

            var ci = StringComparer.OrdinalIgnoreCase;
            // Each line is split at the first '=' only, so values may contain '='. Lines without
            // '=' are ignored. A repeated key throws ArgumentException, and that is not caught
            // here.
            var kv = File.ReadAllLines(path)
                .Select(l => l.Split('=', 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), ci);

            return new AutoLogonFailureReport
            {
                Status = kv.GetValueOrDefault("status") ?? "unknown",
                SubStatus = kv.GetValueOrDefault("substatus"),
                AtUtc = DateTimeOffset.TryParse(
                    kv.GetValueOrDefault("utc"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
                    ? at : null,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new AutoLogonFailureReport { Status = "unknown" };
        }
    }

    /// <summary>Deletes the marker; false if there was none.</summary>
    public static bool Clear(string dataDir)
    {
        var path = Path.Combine(dataDir, FileName);
        if (!File.Exists(path)) return false;
        // File.Exists followed by File.Delete can race with the writer. Delete errors reach the
        // caller.
        File.Delete(path);
        return true;
    }

    /// <summary>
    /// True when the two credentials match in type, username, domain and password.
    /// Two missing credentials count as equal.
    /// </summary>
    public static bool SameCredential(StoredCredential? a, StoredCredential? b)
    {
        if (a == null || b == null) return a == null && b == null;
        return string.Equals(a.Type, b.Type, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Username, b.Username, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Domain ?? "", b.Domain ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Password, b.Password, StringComparison.Ordinal);
    }

    /// <summary>Plain-language form of the status and substatus codes the provider records.</summary>
    public static string Describe(string status, string? subStatus)
        => AutoLogonFailureReport.Describe(status, subStatus);
}
