namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>A registered passkey for an admin account. One account can have many passkeys.</summary>
public class WebAuthnCredential
{
    public Guid Id { get; set; }
    public Guid AdminUserId { get; set; }
    /// <summary>
    /// Non-nullable but uninitialised, so it is null until loaded or assigned.
    /// </summary>
    public AdminUser AdminUser { get; set; }
    /// <summary>
    /// CredentialId and PublicKey default to empty arrays, not null.
    /// </summary>
    public byte[] CredentialId { get; set; } = Array.Empty<byte>();
    public byte[] PublicKey { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Unsigned 32-bit count, so it ranges 0 to 4,294,967,295.
    /// </summary>
    public uint SignCount { get; set; }
    public Guid? AaGuid { get; set; }
    public string? Nickname { get; set; }
    /// <summary>
    /// Nullable, so a passkey can carry no transport hints.
    /// </summary>
    public string[]? Transports { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
}
