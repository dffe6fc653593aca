namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// Admin-managed Active Directory / LDAPS domain configuration.
/// Multiple rows enable multiple domains.
/// </summary>
public class AdDomainConfig
{
    public Guid Id { get; set; }

    /// <summary>FQDN of the domain, e.g. "corp.example.com". Unique.</summary>
    public string Domain { get; set; } = "";

    /// <summary>LDAPS domain controller hostname.</summary>
    public string LdapsHost { get; set; } = "";

    /// <summary>LDAPS port.</summary>
    public int LdapsPort { get; set; } = 636;

    /// <summary>Optional NetBIOS domain name (e.g. "CORP").</summary>
    public string? NetbiosName { get; set; }

    /// <summary>Service account used for the search bind.</summary>
    public string BindUsername { get; set; } = "";

    /// <summary>Protected ciphertext of the bind password.</summary>
    public byte[] BindSecretProtected { get; set; } = [];

    /// <summary>
    /// Set by whoever edits the row. The model itself sets no default.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Identifies the admin who last edited the domain settings.
    /// </summary>
    public string? UpdatedBy { get; set; }
}
