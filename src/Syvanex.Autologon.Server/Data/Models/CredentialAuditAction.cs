namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>What a credential audit row records.</summary>
public enum CredentialAuditAction
{
    Reset,
    Reveal,
}
