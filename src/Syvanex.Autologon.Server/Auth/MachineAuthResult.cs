/*
 * Immutable outcome of a machine authentication attempt. Each factory sets Status and only the
 * fields that status uses: Authenticated fills Sid and AccountName and fixes Mechanism to
 * Kerberos, WrongMechanism records the mechanism offered, and Failed carries a Detail message.
 */
namespace Syvanex.Autologon.Server.Auth;

public sealed record MachineAuthResult(
    MachineAuthStatus Status,
    string? Sid = null,           // S-1-5-21-... machine-account SID
    string? AccountName = null,   // DOMAIN\HOST$
    NegotiateMechanism Mechanism = NegotiateMechanism.Unknown,
    string? Detail = null)
{
    public static MachineAuthResult NoAttempt() => new(MachineAuthStatus.NoAttempt);
    public static MachineAuthResult WrongMechanism(NegotiateMechanism mechanism) => new(MachineAuthStatus.WrongMechanism, Mechanism: mechanism);
    public static MachineAuthResult Failed(string detail) => new(MachineAuthStatus.Failed, Detail: detail);
    public static MachineAuthResult Authenticated(string sid, string accountName) => new(MachineAuthStatus.Authenticated, Sid: sid, AccountName: accountName, Mechanism: NegotiateMechanism.Kerberos);
}
