namespace Syvanex.Autologon.Agent.Enrollment;

/// <summary>
/// What the enrolment request carries to prove the machine's identity: a Kerberos
/// <c>Authorization</c> header and the machine SID the agent claims, both null on a workgroup
/// machine (the install token alone then authorises it).
/// </summary>
public sealed class MachineAuthorization
{
    public string? AuthorizationHeader { get; init; }
    public string? ClaimedMachineSid { get; init; }
}

/// <summary>
/// Prepares <see cref="MachineAuthorization"/> for one enrolment attempt. A domain-joined machine
/// must present its machine account over Kerberos (the server refuses a failed attempt rather than
/// falling back), so a token that cannot be minted fails the attempt and the loop retries it.
/// </summary>
public sealed class MachineAuthorizationProvider
{
    private readonly IMachineKerberosIdentity _identity;

    public MachineAuthorizationProvider(IMachineKerberosIdentity identity) => _identity = identity;

    public MachineAuthorization Prepare(string serverAddress)
    {
        if (!_identity.IsDomainJoined)
            return new MachineAuthorization();

        return new MachineAuthorization
        {
            AuthorizationHeader = _identity.CreateNegotiateToken(serverAddress),
            ClaimedMachineSid = _identity.MachineSid,
        };
    }
}
