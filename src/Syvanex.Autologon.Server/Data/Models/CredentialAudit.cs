namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>One row per credential mutation. Stores metadata and the result only, never the credential bytes.</summary>
public class CredentialAudit
{
    public long Id { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public Guid AgentId { get; set; }
    public string Hostname { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>
    /// Unlike Hostname and Username, Domain has no empty-string default: it is null for a local
    /// account.
    /// </summary>
    public string? Domain { get; set; }
    public CredentialAuditAction Action { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Defaults to empty, so a row saved without setting Actor records no one rather than null.
    /// </summary>
    public string Actor { get; set; } = "";
    public string? Detail { get; set; }
}
