namespace Syvanex.Autologon.Server.Pki;

/// <summary>Where the console's TLS certificate comes from; stored by name in
/// <c>ConsoleCertSettings.Mode</c>.</summary>
public enum ConsoleCertMode
{
    SelfSigned,
    Manual,
    Acme,
}
