using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Agent.Session;

/// <summary>
/// Win32 P/Invoke wrappers around the Terminal Services / WTS APIs used by the agent to
/// enumerate, query, log off, disconnect and lock sessions.
/// </summary>
internal static class SessionHelper
{
    /// <summary>
    /// The same task name is reused and overwritten with /F on every lock, so at most one lock task
    /// exists for the product.
    /// </summary>
    private const string LockTaskName = "SyvanexAutologon-KioskLock";

    /// <summary>
    /// Logs off every interactive session (the kiosk user shell). When
    /// <paramref name="closePrograms"/> is set, running user programs are asked to close first.
    /// </summary>
    public static void LogoffAllActiveSessions(bool closePrograms, ILogger log)
    {
        // A failure to close programs must not block the logoff itself, so it is caught and only
        // logged.
        if (closePrograms)
        {
            try
            {
                UserProgramCloser.CloseAll(log);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Closing user programs failed; logging off anyway");
            }
        }

        LogoffAllActiveSessions();
    }

    public static void LogoffAllActiveSessions()
    {
        foreach (var s in EnumerateSessions())
        {
            // Session 0 is the services session; it is never logged off, even if its state happens
            // to match.
            if (s.SessionId == 0)
            {
                continue; // session 0 is the isolated services session
            }
            // Only active or connected sessions are logged off. Disconnected sessions and
            // listeners are left alone.
            if (s.State is NativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive or NativeMethods.WTS_CONNECTSTATE_CLASS.WTSConnected)
            {
                NativeMethods.WTSLogoffSession(
                    NativeMethods.WTS_CURRENT_SERVER_HANDLE,
                    s.SessionId,
                    bWait: false);
            }
        }
    }

    /// <summary>
    /// Logs off a specific session id.
    /// </summary>
    public static void LogoffSession(int sessionId)
    {
        NativeMethods.WTSLogoffSession(
            NativeMethods.WTS_CURRENT_SERVER_HANDLE,
            sessionId,
            bWait: false);
    }

    public static IEnumerable<NativeMethods.WTS_SESSION_INFO> EnumerateSessions()
    {
        // A failed enumeration yields nothing. Callers then see no sessions rather than an
        // exception.
        if (!NativeMethods.WTSEnumerateSessions(
                NativeMethods.WTS_CURRENT_SERVER_HANDLE,
                0,
                1,
                out var pInfo,
                out var count))
        {
            // pInfo was never allocated on failure, so there is nothing to free and the finally
            // block is bypassed.
            yield break;
        }

        // This is an iterator, so the finally block runs only when enumeration completes or the
        // enumerator is disposed. A caller that abandons the loop without disposing it leaks the
        // WTS buffer.
        try
        {
            var size = Marshal.SizeOf<NativeMethods.WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                // The entries are contiguous structs. For example, with a size of 24, entry 2 is
                // read at pInfo + 48.
                var info = Marshal.PtrToStructure<NativeMethods.WTS_SESSION_INFO>(pInfo + (i * size));
                yield return info;
            }
        }
        finally
        {
            NativeMethods.WTSFreeMemory(pInfo);
        }
    }

    public static int? GetActiveConsoleSessionId()
    {
        var id = NativeMethods.WTSGetActiveConsoleSessionId();

        // INVALID_SESSION_ID is the documented "no console session attached" value, such as
        // during a session switch.
        return id == NativeMethods.INVALID_SESSION_ID ? null : (int)id;
    }

    /// <summary>
    /// WTSSessionInfoEx SessionFlags (WTSINFOEX Level 1): the lock state of the session.
    /// <c>0</c> = locked, <c>1</c> = unlocked. Null when the query fails, the returned buffer
    /// is too small or the level is not 1.
    /// </summary>
    public static int? GetSessionFlags(int sessionId)
    {
        if (!NativeMethods.WTSQuerySessionInformation(
                NativeMethods.WTS_CURRENT_SERVER_HANDLE,
                sessionId,
                NativeMethods.WTSInfoClass.WTSSessionInfoEx,
                out var buffer,
                out var bytes))
        {
            return null;
        }

        try
        {
            // The SessionFlags field ends at byte 20 (offset 16 plus 4 bytes). A shorter buffer
            // cannot hold it.
            if (bytes < 20)
            {
                return null;
            }

            var level = Marshal.ReadInt32(buffer, 0); // Level (must be 1 for the SessionFlags member)
            // The offset is 8 + 4 + 4 = 16. Level is 4 bytes, but the union that follows starts
            // 8-aligned, which gives the 4 bytes of padding.
            const int SessionFlagsOffset = 8 /*Level + padding*/ + 4 /*SessionId*/ + 4 /*SessionState*/;

            return level == 1 ? Marshal.ReadInt32(buffer, SessionFlagsOffset) : null;
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// WTSClientProtocolType for a session (0 = console, 2 = RDP). Used to tell a remote (RDP)
    /// session apart from the physical console.
    /// </summary>
    public static int? GetClientProtocolType(int sessionId)
    {
        // WTSClientProtocolType is returned as a 16-bit USHORT.
        if (!NativeMethods.WTSQuerySessionInformation(
                NativeMethods.WTS_CURRENT_SERVER_HANDLE,
                sessionId,
                NativeMethods.WTSInfoClass.WTSClientProtocolType,
                out var buffer,
                out var bytes))
        {
            return null;
        }

        try
        {
            // Fewer than 2 bytes cannot hold the USHORT, so the result is reported as unknown
            // instead of reading past the buffer.
            return bytes >= 2 ? Marshal.ReadInt16(buffer) : null;
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// WTSDisconnectSession — drops a session's client without logging the user off, so the
    /// session keeps running and the console returns to the logon screen, where the credential
    /// provider can submit the kiosk credential again. Does not wait for completion.
    /// </summary>
    public static bool DisconnectSession(int sessionId)
    {
        return NativeMethods.WTSDisconnectSession(
            NativeMethods.WTS_CURRENT_SERVER_HANDLE,
            sessionId,
            bWait: false);
    }

    /// <summary>Returns the user name (no domain prefix) for a session, or null if unknown.</summary>
    public static string? GetSessionUserName(int sessionId)
    {
        return QueryString(sessionId, NativeMethods.WTSInfoClass.WTSUserName);
    }

    /// <summary>Returns the domain (or workstation name for local accounts) for a session, or null if unknown.</summary>
    public static string? GetSessionDomainName(int sessionId)
    {
        return QueryString(sessionId, NativeMethods.WTSInfoClass.WTSDomainName);
    }

    /// <summary>
    /// Locks the console (physical keyboard/screen) session as its logged-on user by running
    /// <c>rundll32 user32.dll,LockWorkStation</c> inside a transient interactive scheduled task
    /// for the user's <c>DOMAIN\user</c> account (from <c>WTSUserName</c>/<c>WTSDomainName</c>).
    /// <c>LockWorkStation</c> acts on the calling process's window station, so it must run in
    /// the target user's interactive session — hence <c>/IT</c> interactive-token logon with no
    /// stored credentials.
    /// Returns <c>false</c> if there is no console session or signed-in user, or the launch fails.
    /// </summary>
    public static bool LockConsoleSession()
    {
        var consoleSession = GetActiveConsoleSessionId();
        // A null or zero id means there is no user-facing console to lock.
        if (consoleSession is null or 0)
        {
            return false; // no physical console / service isolated session
        }

        var user = GetSessionUserName(consoleSession.Value);
        if (string.IsNullOrEmpty(user))
        {
            return false;
        }

        var domain = GetSessionDomainName(consoleSession.Value);
        // A null or empty domain falls back to the bare user name, which schtasks resolves
        // locally.
        var account = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;

        return RunInteractiveLockTask(account);
    }

    private static bool RunInteractiveLockTask(string account)
    {
        var windir = Environment.GetEnvironmentVariable("WINDIR") ?? "C:\\Windows";
        var schtasks = windir + "\\System32\\schtasks.exe";
        var action = windir + "\\System32\\rundll32.exe user32.dll,LockWorkStation";

        // Recreate the task so a renamed kiosk user can take effect.
        Run(schtasks, $"/Create /F /TN \"{LockTaskName}\" /TR \"{action}\" /SC ONCE /ST 00:00 /RU \"{account}\" /IT");

        // Only the exit code of /Run decides success. A failed /Create leaves /Run to fail, or to
        // run a task created earlier.
        return Run(schtasks, $"/Run /TN \"{LockTaskName}\"") == 0;
    }

    private static int Run(string exe, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using var p = Process.Start(psi);
            if (p is null)
            {
                return -1;
            }

            // The wait is bounded at 15 s so a hung schtasks cannot stall the monitor loop. A
            // process still running after that counts as -1, a failure.
            p.WaitForExit(15_000);

            return p.HasExited ? p.ExitCode : -1;
        }
        catch
        {
            return -1;
        }
    }

    private static string? QueryString(int sessionId, NativeMethods.WTSInfoClass cls)
    {
        if (!NativeMethods.WTSQuerySessionInformation(
                NativeMethods.WTS_CURRENT_SERVER_HANDLE,
                sessionId,
                cls,
                out var pBuf,
                out _))
        {
            return null;
        }

        try
        {
            // The WTSQuerySessionInformation entry point is bound as ANSI here, so the buffer is
            // read as an ANSI string.
            return Marshal.PtrToStringAnsi(pBuf);
        }
        finally
        {
            NativeMethods.WTSFreeMemory(pBuf);
        }
    }
}
