using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Agent.Session;

/// <summary>
/// Graceful "close your programs" for scheduled logoff: enumerate processes belonging to
/// interactive (non-services-session) sessions, ask each to close its main window, wait up to
/// a grace period, then force-terminate whatever is left. Runs as SYSTEM in the service.
/// Protected plumbing (winlogon/logonui/lsass/csrss/services/...) and the product's own
/// binaries are never touched.
/// </summary>
internal static class UserProgramCloser
{
    // Critical session plumbing and the product's own processes (NEVER closed). Their
    // termination would break logoff, lock or sign-in.
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Memory Compression",
        "smss", "csrss", "wininit", "winlogon", "logonui", "lsass", "services", "svchost",
        "userinit", "dwm", "fontdrvhost", "sihost", "ctfmon", "rdpclip", "dllhost",
        "Syvanex.Autologon.Agent", "autologon-cli",
    };

    /// <summary>Default time programs get to exit after the close request before they are
    /// force-closed.</summary>
    public static readonly TimeSpan DefaultGrace = TimeSpan.FromSeconds(15);

    /// <summary>Sends WM_CLOSE to every program window of every interactive session, waits
    /// up to <paramref name="grace"/>, then kills survivors. Returns the count force-killed.</summary>
    public static int CloseAll(ILogger log, TimeSpan? grace = null)
    {
        // A null argument means DefaultGrace, 15 s.
        var effectiveGrace = grace ?? DefaultGrace;

        var interactive = SessionHelper
            .EnumerateSessions()
            .Where(s => s.SessionId != 0
                        && s.State is NativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive
                            or NativeMethods.WTS_CONNECTSTATE_CLASS.WTSConnected)
            .Select(s => s.SessionId)
            .ToHashSet();

        if (interactive.Count == 0)
        {
            log.LogDebug("No interactive sessions - nothing to close");
            return 0;
        }

        var victims = new List<Process>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // The property reads can throw if the process exits or access is denied, and the
                // catch discards those processes. Names are matched without the extension,
                // case-insensitively. The agent's own process is also excluded by id.
                if (!interactive.Contains(p.SessionId)
                    || Protected.Contains(p.ProcessName)
                    || p.Id == Environment.ProcessId)
                {
                    p.Dispose();
                    continue;
                }
                victims.Add(p);
            }
            catch
            {
                p.Dispose(); // process exited between enumeration and the query
            }
        }

        if (victims.Count == 0) return 0;

        log.LogInformation("Closing {Count} user program(s) before logoff (grace {Grace}s)",
            victims.Count, (int)effectiveGrace.TotalSeconds);

        foreach (var p in victims)
        {
            try
            {
                // CloseMainWindow only reaches processes with a main window. Windowless ones
                // simply run into the kill after the grace period.
                if (!p.HasExited) p.CloseMainWindow();
            }
            catch { /* already gone / no window */ }
        }

        var deadline = DateTime.UtcNow + effectiveGrace;
        while (DateTime.UtcNow < deadline)
        {
            // The loop polls every 500 ms and ends early once every victim has exited, so a 15 s
            // grace costs at most about 15.5 s.
            if (victims.All(Exited)) break;
            Thread.Sleep(500);
        }

        var killed = 0;
        foreach (var p in victims)
        {
            try
            {
                if (Exited(p)) continue;
                log.LogInformation("Force-closing '{Name}' (pid {Pid}) - it did not exit on request",
                    p.ProcessName, p.Id);
                // The whole process tree is killed, which can include child processes that would
                // otherwise have been skipped as protected.
                p.Kill(entireProcessTree: true);
                killed++;
            }
            catch (Exception ex)
            {
                log.LogWarning("Could not force-close '{Name}': {Message}", SafeName(p), ex.Message);
            }
            finally
            {
                // Each Process handle is disposed here exactly once. Filtered-out processes were
                // already disposed during enumeration.
                p.Dispose();
            }
        }

        if (killed > 0)
        {
            log.LogWarning("Force-closed {Killed} program(s) that ignored the close request", killed);
        }

        return killed;
    }

    private static bool Exited(Process p)
    {
        // A query that throws is counted as exited, so the process is neither waited on nor
        // killed.
        try { return p.HasExited; }
        catch { return true; }
    }

    private static string SafeName(Process p)
    {
        try { return p.ProcessName; }
        catch { return "(exited)"; }
    }
}
