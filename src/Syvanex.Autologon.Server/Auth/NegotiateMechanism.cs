namespace Syvanex.Autologon.Server.Auth;

/// <summary>Mechanism carried by a Negotiate token. The Kerberos name is compared with
/// <c>WindowsIdentity.AuthenticationType</c>.</summary>
public enum NegotiateMechanism
{
    Unknown,
    Kerberos,
    Ntlm,
}
