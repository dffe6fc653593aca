namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>Per-agent Windows credentials. The password is stored as encrypted bytes, never as clear text.</summary>
public class Credential
{
    public Guid Id { get; set; }

    public CredentialType Type { get; set; }
    public string Username { get; set; } = "";

    /// <summary>
    /// Domain of an ActiveDirectory account; null for a local account.
    /// </summary>
    public string? Domain { get; set; }

    /// <summary>
    /// Defaults to an empty array rather than null, so code reading a new instance never meets a
    /// null buffer.
    /// </summary>
    public byte[] EncryptedPassword { get; set; } = Array.Empty<byte>();

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public DateTimeOffset? LastRotatedAt { get; set; }

    public AgentConfig? AgentConfig { get; set; }
}
