using System.Runtime.InteropServices;

namespace Syvanex.Autologon.Agent.Session;

/// <summary>
/// P/Invoke signatures for WTS (Windows Terminal Services) session management APIs.
/// Used to enumerate, log off, and query user sessions across the machine.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Handle to the local machine. For functions with a server handle parameter,
    /// pass this to operate on the local machine.
    /// </summary>
    public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

    /// <summary>Session ID invalid constant (0xFFFFFFFF).</summary>
    public const uint INVALID_SESSION_ID = 0xFFFFFFFF;

    /// <summary>
    /// Information classes for WTSQuerySessionInformation.
    /// </summary>
    public enum WTSInfoClass
    {
        /// <summary>The startup program configured for the session.</summary>
        WTSInitialProgram = 0,

        /// <summary>The application name of the initial program.</summary>
        WTSApplicationName = 1,

        /// <summary>The working directory of the initial program.</summary>
        WTSWorkingDirectory = 2,

        /// <summary>The session ID (numeric).</summary>
        WTSSessionId = 4,

        /// <summary>The logged-on user account name.</summary>
        WTSUserName = 5,

        /// <summary>The window station name.</summary>
        WTSWinStationName = 6,

        /// <summary>The domain the user is logged into.</summary>
        WTSDomainName = 7,

        /// <summary>The session connection state (Active, Disconnected, etc.).</summary>
        WTSConnectState = 8,

        /// <summary>The build number of the client.</summary>
        WTSClientBuildNumber = 9,

        /// <summary>The client name (machine name).</summary>
        WTSClientName = 10,

        /// <summary>The client directory.</summary>
        WTSClientDirectory = 11,

        /// <summary>The client protocol type (console, ICA, RDP).</summary>
        WTSClientProtocolType = 16,

        /// <summary>The extended session info structure (Vista+).</summary>
        WTSSessionInfoEx = 25,
    }

    /// <summary>
    /// Connection state of a terminal services session.
    /// </summary>
    public enum WTS_CONNECTSTATE_CLASS
    {
        /// <summary>A user is logged on to the WinStation. This state occurs during normal startup and operation.</summary>
        WTSActive = 0,

        /// <summary>The WinStation is connected to a client but no user is currently logged in.</summary>
        WTSConnected = 1,

        /// <summary>The WinStation is in the process of connecting to a client.</summary>
        WTSConnectQuery = 2,

        /// <summary>The WinStation is shadowing another WinStation.</summary>
        WTSShadow = 3,

        /// <summary>The WinStation is active but the client is disconnected.</summary>
        WTSDisconnected = 4,

        /// <summary>The WinStation is waiting for a client to connect.</summary>
        WTSIdle = 5,

        /// <summary>The WinStation is listening for a connection.</summary>
        WTSListen = 6,

        /// <summary>The WinStation is being reset.</summary>
        WTSReset = 7,

        /// <summary>The WinStation is down due to an error.</summary>
        WTSDown = 8,

        /// <summary>The WinStation is initializing.</summary>
        WTSInit = 9,
    }

    /// <summary>
    /// Session change event codes (console/remote connect and disconnect, logon/logoff, lock/unlock).
    /// </summary>
    public const int WTS_CONSOLE_CONNECT = 1;
    /// <summary>
    /// Codes delivered with session-change notifications; they are kept in step with the Windows
    /// WTS constants and must not be renumbered.
    /// </summary>
    public const int WTS_CONSOLE_DISCONNECT = 2;
    public const int WTS_REMOTE_CONNECT = 3;
    public const int WTS_REMOTE_DISCONNECT = 4;
    public const int WTS_SESSION_LOGON = 5;
    public const int WTS_SESSION_LOGOFF = 6;
    public const int WTS_SESSION_LOCK = 7;
    public const int WTS_SESSION_UNLOCK = 8;

    /// <summary>
    /// Session state enumeration values for windows messages.
    /// </summary>
    public const int WTS_SESSIONSTATE_LOCK = 0;
    /// <summary>
    /// Lock state values as reported inside extended session information.
    /// </summary>
    public const int WTS_SESSIONSTATE_UNLOCK = 1;

    /// <summary>
    /// Client protocol types for determining session type.
    /// </summary>
    public const int WTS_PROTOCOL_CONSOLE = 0;
    /// <summary>
    /// Protocol codes as returned for the WTSClientProtocolType information class.
    /// </summary>
    public const int WTS_PROTOCOL_ICA = 1;  // Citrix
    public const int WTS_PROTOCOL_RDP = 2;  // RDP

    /// <summary>
    /// Enumerates active and disconnected sessions on a specified terminal server computer.
    /// </summary>
    /// <param name="hServer">Handle to terminal server. Use WTS_CURRENT_SERVER_HANDLE for local machine.</param>
    /// <param name="reserved">Reserved; must be 0.</param>
    /// <param name="version">Structure version; use 1.</param>
    /// <param name="ppSessionInfo">
    /// Out parameter pointing to an array of WTS_SESSION_INFO structures.
    /// Must be freed with WTSFreeMemory.
    /// </param>
    /// <param name="pCount">Out parameter for the number of sessions in the array.</param>
    /// <returns>Non-zero if successful; zero if failed (call GetLastError for details).</returns>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSEnumerateSessions(
        IntPtr hServer,
        uint reserved,
        uint version,
        out IntPtr ppSessionInfo,
        out int pCount);

    /// <summary>
    /// Frees memory allocated by the WTS query and enumeration functions.
    /// </summary>
    /// <param name="pMemory">Pointer to the memory to free.</param>
    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr pMemory);

    /// <summary>
    /// Logs off the specified Terminal Services session.
    /// </summary>
    /// <param name="hServer">Handle to terminal server. Use WTS_CURRENT_SERVER_HANDLE for local machine.</param>
    /// <param name="sessionId">Session ID to log off.</param>
    /// <param name="bWait">Whether to block until the logoff completes.</param>
    /// <returns>Non-zero if successful; zero if failed (call GetLastError for details).</returns>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSLogoffSession(
        IntPtr hServer,
        int sessionId,
        [MarshalAs(UnmanagedType.Bool)] bool bWait);

    /// <summary>
    /// Disconnects the specified Terminal Services session.
    /// </summary>
    /// <param name="hServer">Handle to terminal server.</param>
    /// <param name="sessionId">Session ID to disconnect.</param>
    /// <param name="bWait">Whether to block until the disconnect completes.</param>
    /// <returns>Non-zero if successful; zero if failed.</returns>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSDisconnectSession(
        IntPtr hServer,
        int sessionId,
        [MarshalAs(UnmanagedType.Bool)] bool bWait);

    /// <summary>
    /// Gets the active console session ID.
    /// </summary>
    /// <returns>The session ID of the active console session, or INVALID_SESSION_ID if none.</returns>
    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Queries session information for the specified session.
    /// </summary>
    /// <param name="hServer">Handle to terminal server.</param>
    /// <param name="sessionId">Session ID to query.</param>
    /// <param name="wtsInfoClass">The type of information to retrieve.</param>
    /// <param name="ppBuffer">Out parameter pointing to the information buffer. Must be freed with WTSFreeMemory.</param>
    /// <param name="pBytesReturned">Out parameter for the number of bytes in the buffer.</param>
    /// <returns>Non-zero if successful; zero if failed.</returns>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQuerySessionInformation(
        IntPtr hServer,
        int sessionId,
        WTSInfoClass wtsInfoClass,
        out IntPtr ppBuffer,
        out uint pBytesReturned);

    /// <summary>
    /// Describes a terminal session and its state.
    /// Corresponds to WTS_SESSION_INFO in Windows (ANSI: pWinStationName is marshaled
    /// as an LPStr).
    /// </summary>
    public struct WTS_SESSION_INFO
    {
        /// <summary>Terminal Services session identifier.</summary>
        public int SessionId;

        /// <summary>
        /// Name of the session's WinStation (console name, "Console",
        /// or RDP name of form "rdp-tcp#NNNNN").
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string pWinStationName;

        /// <summary>Connection state of the session.</summary>
        public WTS_CONNECTSTATE_CLASS State;
    }
}
