/*
 * Account credential carried in ConfigBody.Credential; an unset Type defaults to LocalAccount, the
 * zero value.
 */
namespace Syvanex.Autologon.Shared.Protocol;

public class CredentialPayload
{
    public CredentialType Type { get; set; }
    public string Username { get; set; } = "";
    public string? Domain { get; set; }
    public string Password { get; set; } = "";
}

public enum CredentialType
{
    LocalAccount = 0,
    ActiveDirectory = 1
}
