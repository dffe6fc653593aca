namespace Syvanex.Autologon.Agent.Enrollment;

/// <summary>
/// The agent's proof of machine identity on the Kerberos side: a Negotiate token carrying
/// the machine account credential.
/// </summary>
public interface IMachineKerberosIdentity
{
    /// <summary>
    /// Mints a <c>Negotiate</c> Authorization header value ready to send as-is.
    /// </summary>
    /// <param name="serverSpn">
    /// The server's service principal name or bare host name.
    /// </param>
    string CreateNegotiateToken(string serverSpn);

    /// <summary>Whether the host is currently joined to an AD domain.</summary>
    bool IsDomainJoined { get; }

    /// <summary>SID of the machine account; null when not joined.</summary>
    string? MachineSid { get; }
}
