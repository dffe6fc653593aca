namespace Syvanex.Autologon.Server.Pki;

/// <summary>Read side of the admin-set console certificate mode.</summary>
public interface IConsoleCertModeProvider
{
    ConsoleCertMode Mode { get; }
}
