namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>A licence file uploaded by the admin. IsActive identifies the row currently in force.</summary>
public class License
{
    public Guid Id { get; set; }
    public string LicenseId { get; set; } = "";
    public string Customer { get; set; } = "";
    public int MaxAgents { get; set; }
    /// <summary>The issued-at time from the licence token (UTC).</summary>
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset SubscriptionExpiryUtc { get; set; }
    public string UploadedBy { get; set; } = "";
    public DateTimeOffset UploadedAtUtc { get; set; }
    /// <summary>
    /// Stored as a string with an empty default; no format is enforced by this type.
    /// </summary>
    public string TokenSha256 { get; set; } = "";
    /// <summary>
    /// Nothing in this type keeps IsActive true on only one row; any such rule must be kept by the
    /// code that saves licences.
    /// </summary>
    public bool IsActive { get; set; }
}
