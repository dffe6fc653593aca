using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Syvanex.Autologon.Agent.Enrollment;

/// <summary>
/// The machine account's Kerberos identity. The service runs as LocalSystem, whose network
/// identity is the computer account, so the default credentials are the machine's.
/// </summary>
public sealed class WindowsMachineKerberosIdentity : IMachineKerberosIdentity
{
    private const int NetSetupDomainName = 3;

    /// <summary>
    /// Kerberos only: the server refuses NTLM. A bare host name is taken as the server's
    /// <c>HTTP/</c> service principal.
    /// </summary>
    public string CreateNegotiateToken(string serverSpn)
    {
        var target = serverSpn.Contains('/') ? serverSpn : "HTTP/" + serverSpn;
        using var auth = new NegotiateAuthentication(new NegotiateAuthenticationClientOptions
        {
            Package = "Kerberos",
            TargetName = target,
            Credential = CredentialCache.DefaultNetworkCredentials,
        });
        var blob = auth.GetOutgoingBlob(ReadOnlySpan<byte>.Empty, out var status);
        if (blob is null || status is not (NegotiateAuthenticationStatusCode.Completed or NegotiateAuthenticationStatusCode.ContinueNeeded))
            throw new InvalidOperationException($"Could not obtain a Kerberos ticket for {target} ({status})");
        return "Negotiate " + Convert.ToBase64String(blob);
    }

    public bool IsDomainJoined => JoinedDomain() is not null;

    /// <summary>The computer account (<c>DOMAIN\NAME$</c>) resolved to its SID.</summary>
    public string? MachineSid
    {
        get
        {
            var domain = JoinedDomain();
            if (domain is null) return null;
            try
            {
                return new NTAccount(domain, Environment.MachineName + "$")
                    .Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
    }

    /// <summary>NetBIOS name of the joined domain; null on a workgroup machine or off Windows.</summary>
    private static string? JoinedDomain()
    {
        if (!OperatingSystem.IsWindows()) return null;
        if (NetGetJoinInformation(null, out var name, out var status) != 0) return null;
        try
        {
            return status == NetSetupDomainName ? Marshal.PtrToStringUni(name) : null;
        }
        finally
        {
            NetApiBufferFree(name);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out nint nameBuffer, out int bufferType);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);
}
