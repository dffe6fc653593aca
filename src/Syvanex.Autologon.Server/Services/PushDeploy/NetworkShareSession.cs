using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Syvanex.Autologon.Server.Services.PushDeploy;

/// <summary>
/// An SMB session to a target's admin share under an explicit credential (WNetAddConnection2),
/// dropped on dispose. A failure throws with the Win32 error code as the HResult, which
/// <see cref="DeploymentDiagnostics.Explain"/> classifies (53, 67, 86, 1219, ...).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NetworkShareSession : IDisposable
{
    private const int ResourceTypeDisk = 1;

    // CharSet.Unicode is required: with ANSI marshalling every share path fails with error 67.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource resource, string? password, string? username, int flags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    private readonly string _unc;

    private NetworkShareSession(string unc) => _unc = unc;

    public static NetworkShareSession Connect(string unc, string username, string password)
    {
        // Windows allows one credential set per server (error 1219): drop our own session first.
        WNetCancelConnection2(unc, 0, true);
        var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = unc };
        var rc = WNetAddConnection2(ref resource, password, username, 0);
        if (rc != 0)
            throw new IOException($"Could not connect to {unc}: {new System.ComponentModel.Win32Exception(rc).Message}", rc);
        return new NetworkShareSession(unc);
    }

    public void Dispose() => WNetCancelConnection2(_unc, 0, true);
}
