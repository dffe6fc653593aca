namespace Syvanex.Autologon.Server.Auth;

/// <summary>Outcome of machine authentication on the enroll endpoint.</summary>
public enum MachineAuthStatus
{
    /// <summary>No Authorization header at all: the workgroup path may be taken.</summary>
    NoAttempt,
    Authenticated,
    /// <summary>A mechanism other than Kerberos was offered (see <see cref="MachineAuthResult.Mechanism"/>).</summary>
    WrongMechanism,
    Failed,
}
