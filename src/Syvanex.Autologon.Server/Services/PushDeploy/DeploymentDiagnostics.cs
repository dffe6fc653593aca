using System.Text.RegularExpressions;

namespace Syvanex.Autologon.Server.Services.PushDeploy;

/// <summary>
/// Turns the opaque Win32 error codes and raw MSI logs that come back from a
/// deployment into something an administrator can act on.
///
/// Kept free of WMI/share I/O on purpose: every rule here is a pure function of
/// its inputs.
/// </summary>
public static class DeploymentDiagnostics
{
    /// <summary>
    /// Translates a Win32 / WMI error code into a cause and a next step. The
    /// codes that matter are spelled out rather than left as numbers.
    ///
    /// A swath of these are access problems, not credential problems, and the
    /// distinction is the whole point of this method.
    /// </summary>
    public static Cause Explain(int code)
    {
        // The unchecked cast lets HRESULTs such as 0x80070005 appear as plain hex case labels; as
        // an int they are negative, so codes passed as either signed or unsigned reach the same
        // case.
        switch (unchecked((uint)code))
        {
            case 0x80070005:
                return new(
                    Summary: "Access denied - wrong credentials, OR a filtered local admin token",
                    WhatToDo:
                        "If the credentials are right, this is UAC remote token filtering: " +
                        "a LOCAL admin account on a machine that is not domain-joined connects " +
                        "with a filtered (non-elevated) token. The built-in Administrator " +
                        "(RID 500) is exempt; any other local admin needs " +
                        @"LocalAccountTokenFilterPolicy=1 under HKLM\SOFTWARE\Microsoft\Windows\" +
                        @"CurrentVersion\Policies\System. Domain accounts are unaffected.");

            case 0x80041003:
                return new(
                    Summary: "WMI access denied on the target namespace",
                    WhatToDo:
                        "The account can reach WMI but lacks Remote Enable on root\\cimv2. " +
                        "Grant it in wmimgmt.msc, or use an account in the local Administrators group.");

            case 0x800706BA:
                return new(
                    Summary: "RPC/DCOM is unreachable - almost always a firewall",
                    WhatToDo:
                        "The machine answers on TCP 135, but the dynamic RPC range behind it is blocked. " +
                        "Allow \"Windows Management Instrumentation (WMI-In)\" on the target, or deploy " +
                        "that host over the WinRM fallback instead.");

            case 0x800706BF:
                return new(
                    Summary: "RPC failed part-way through (often DCOM restricted to a different identity)",
                    WhatToDo:
                        "Check the target's DCOM 'Machine Access/Launch Restrictions'; " +
                        "some hardening baselines strip Remote Activation from Administrators.");

            case 53:
                return new(
                    Summary: "Admin share unreachable (error 53)",
                    WhatToDo:
                        "Either the host is down/blocked on TCP 445, or the administrative shares " +
                        "are disabled. Check AutoShareWks/AutoShareServer, and File and Printer " +
                        "Sharing in the firewall.");

            case 67:
                return new(
                    Summary: "Bad net name (error 67)",
                    WhatToDo:
                        "The share path did not resolve. If this appears for every host at once " +
                        "it is usually a marshalling bug rather than the network - see " +
                        "NetworkShareSession, where the NETRESOURCE struct must carry CharSet.Unicode.");

            case 86:
                return new(
                    Summary: "Wrong password (error 86)",
                    WhatToDo:
                        "The account exists but the password is incorrect. Note repeated attempts " +
                        "here will lock the account out if a lockout policy applies.");

            case 1219:
                return new(
                    Summary: "Conflicting credentials for this server (error 1219)",
                    WhatToDo:
                        "Windows allows one credential set per server at a time and another " +
                        "session already exists (mapped drive, open Explorer window). The deployer " +
                        "drops its own session first; if this persists, run " +
                        "`net use \\\\host\\c$ /delete` on the server.");

            case 1326:
                return new(
                    Summary: "Logon failure (error 1326)",
                    WhatToDo: "Username or password is wrong, or the account is disabled/expired.");

            case 1396:
                return new(
                    Summary: "Kerberos SPN mismatch (error 1396)",
                    WhatToDo:
                        "The name used does not match the target's service principal name - common " +
                        "with CNAMEs or a stale DNS record. Connecting by IP address forces NTLM " +
                        "instead and normally works.");

            case 1909:
                return new(
                    Summary: "The account is locked out (error 1909)",
                    WhatToDo: "Unlock it in AD (or locally) before retrying; further attempts extend the lockout.");
        }

        // Codes not listed fall through here. X8 prints the two's-complement form, so -2147024891
        // shows as 0x80070005 next to the signed value.
        return new(
            Summary: $"Unrecognised error 0x{code:X8} ({code})",
            WhatToDo: "Check the per-machine log for the raw failure.");
    }

    /// <summary>
    /// A fixed cause for name-resolution failures, which come with no Win32 code to pass to
    /// Explain.
    /// </summary>
    public static readonly Cause NameNotFound = new(
        Summary: "Name not found",
        WhatToDo:
            "DNS has no record for this machine. Check the spelling, use its " +
            "fully-qualified name, or enter its IP address instead.");

    /// <summary>
    /// This cause assumes the name resolved and only the RPC endpoint port stayed silent; use
    /// NameNotFound when resolution itself failed.
    /// </summary>
    public static readonly Cause HostNotAnswering = new(
        Summary: "No response from the machine on TCP 135",
        WhatToDo:
            "The name resolves, but nothing answers: the machine may be switched off, on a " +
            "different network, or a firewall in between drops RPC. Check it is on and reachable " +
            "from this server, then try again.");

    /// <summary>Maps an msiexec exit code onto a deployment outcome.</summary>
    public static (MsiOutcome Status, string Detail) ClassifyMsi(int exitCode)
    {
        // Only 1618 and 1601 are retryable: both depend on the target's installer state at that
        // moment, not on the package or the account. Any code not listed is treated as a hard
        // failure.
        switch (exitCode)
        {
            case 0:
                return (MsiOutcome.Installed, "Installed.");
            // 3010 counts as success; the pending reboot is reported in the detail text and does
            // not set a separate status.
            case 3010:
                return (MsiOutcome.Installed, "Installed - a reboot is pending to finish replacing in-use files.");
            case 1618:
                return (MsiOutcome.Retryable, "Another installation is already in progress on this machine.");
            case 1603:
                return (MsiOutcome.Failed, "Fatal error during installation - see the MSI log on the target.");
            case 1619:
                return (MsiOutcome.Failed, "The installer package could not be opened - the copy may be truncated.");
            case 1620:
                return (MsiOutcome.Failed, "The installer package could not be read - it may be corrupt.");
            case 1625:
                return (MsiOutcome.Failed, "Software restriction policy blocked the installation.");
            case 1638:
                return (MsiOutcome.Failed, "Another version of this product is already installed.");
            case 1601:
                return (MsiOutcome.Retryable, "The Windows Installer service is unavailable on the target.");
            default:
                return (MsiOutcome.Failed, $"msiexec exited {exitCode}.");
        }
    }

    /// <summary>
    /// Pulls the most useful single line out of an MSI verbose log.
    /// The log is thousands of lines, mostly table dumps, so scanning by hand is
    /// not realistic. What an operator needs is the one line that names the failure.
    ///
    /// Prefer an explicit product failure line, and only then the custom action's
    /// opaque return code.
    /// </summary>
    public static string? ExtractFailureReason(string logText)
    {
        // Null or empty text yields null, the same as a log that names no failure, so callers
        // cannot tell the two apart.
        if (string.IsNullOrEmpty(logText))
        {
            return null;
        }

        // "Product: Foo -- Installation failed." is a summary, not a cause.
        foreach (Match m in Regex.Matches(logText, @"Product:\s*[^\r\n]*?\s--\s([^\r\n]+)"))
        {
            var reason = m.Groups[1].Value.Trim();
            if (!reason.StartsWith("Installation failed", StringComparison.OrdinalIgnoreCase)
                && !reason.StartsWith("Installation completed", StringComparison.OrdinalIgnoreCase)
                && !reason.StartsWith("Installation success", StringComparison.OrdinalIgnoreCase)
                && !reason.StartsWith("Installation operation completed", StringComparison.OrdinalIgnoreCase)
                && !reason.StartsWith("Installation operation failed", StringComparison.OrdinalIgnoreCase)
                && !reason.StartsWith("Configuration completed", StringComparison.OrdinalIgnoreCase))
            {
                // The first match that is not a summary is returned, so an earlier real error
                // beats any later one.
                return Collapse(reason);
            }
        }

        // Used only when no product line names a cause; this returns just the first failing custom
        // action in the log, not the last.
        var cad = Regex.Match(logText, @"CustomAction\s+(\S+)\s+returned actual error code\s+(\d+)");
        if (cad.Success)
        {
            return $"Custom action {cad.Groups[1].Value} failed with error {cad.Groups[2].Value}.";
        }

        return null;
    }

    /// <summary>
    /// Folds line breaks and runs of spaces in the captured text into single spaces, so the reason
    /// fits on one line.
    /// </summary>
    private static string Collapse(string s) => Regex.Replace(s, @"\s+", " ").Trim();

    /// <summary>Describes the outcome of a push that targeted the managed upgrader.</summary>
    public static string DescribeUpgrade(string? before, string? after)
    {
        // An empty or null after-version means the reread failed, even though the install
        // succeeded. This is checked first, so a null before never produces "Already running" with
        // a blank version.
        if (string.IsNullOrEmpty(after))
        {
            return "The installer reported success, but the agent version could not be re-read afterward.";
        }

        // Ordinal equality: "1.2.0" and "1.2" count as different, and the result reads as an
        // upgrade.
        if (string.Equals(before, after, StringComparison.Ordinal))
        {
            return $"Already running the current version ({after}).";
        }

        // A null before-version means the earlier version was never read, not that there was
        // nothing installed.
        return $"Upgraded {before ?? "(unknown)"} -> {after}.";
    }

    /// <summary>
    /// Recovers the msiexec exit code from an MSI log.
    ///
    /// Two formats, in order of preference:
    /// <list type="number">
    ///   <item><c>Installation success or error status: 1603</c></item>
    ///   <item><c>MainEngineThread is returning 1603</c></item>
    /// </list>
    /// Scans from the end of the text; the verdict is always near the tail.
    /// </summary>
    /// <returns>The exit code, or <c>null</c> when no verdict could be found.</returns>
    public static int? ParseExitCodeFromLog(string logText)
    {
        var m = Regex.Match(logText,
            @"Installation success or error status:\s*(\d+)",
            RegexOptions.RightToLeft);
        if (m.Success && int.TryParse(m.Groups[1].Value, out var code))
        {
            return code;
        }

        m = Regex.Match(logText, @"MainEngineThread is returning\s*(\d+)",
            RegexOptions.RightToLeft);
        if (m.Success && int.TryParse(m.Groups[1].Value, out code))
        {
            return code;
        }

        return null;
    }

    public sealed record Cause(string Summary, string WhatToDo);
}
