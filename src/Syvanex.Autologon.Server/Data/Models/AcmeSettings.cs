namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// Configuration for the ACME certificate client. Only one row
/// (id = 1) is used.
/// </summary>
public class AcmeSettings
{
    /// <summary>
    /// Callers must read and write the row with this id. Other ids are ignored.
    /// </summary>
    public const int SingletonId = 1;

    /// <summary>
    /// Stays on the ACME account, challenge type and DNS provider settings for certificate
    /// issuance.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Comma-separated list of public hostnames to include in the ACME order
    /// (e.g. "console.example.com,autologon.example.com").
    /// </summary>
    public string Domains { get; set; } = "";

    /// <summary>Contact email registered with the ACME account.</summary>
    public string Email { get; set; } = "";

    /// <summary>True = use the staging (test) environment.</summary>
    public bool UseStaging { get; set; } = false;

    /// <summary>Challenge mechanism used to prove domain control.</summary>
    public AcmeChallengeType ChallengeType { get; set; }

    /// <summary>DNS provider for dns-01 challenges.</summary>
    public AcmeDnsProvider Provider { get; set; }

    // --- Provider-specific non-secret config ---

    /// <summary>Cloudflare Zone ID containing the domain.</summary>
    public string? CfZoneId { get; set; }

    /// <summary>AWS IAM Access Key ID for Route53.</summary>
    public string? AwsAccessKeyId { get; set; }

    /// <summary>AWS Region for Route53 API calls.</summary>
    public string? AwsRegion { get; set; }

    /// <summary>AWS Route53 Hosted Zone ID containing the domain.</summary>
    public string? AwsHostedZoneId { get; set; }

    /// <summary>Azure Tenant ID for service principal authentication.</summary>
    public string? AzTenantId { get; set; }

    /// <summary>Azure Client ID of the service principal.</summary>
    public string? AzClientId { get; set; }

    /// <summary>Azure Subscription ID containing the DNS zone.</summary>
    public string? AzSubscriptionId { get; set; }

    /// <summary>Azure Resource Group containing the DNS zone.</summary>
    public string? AzResourceGroup { get; set; }

    /// <summary>Azure DNS Zone name.</summary>
    public string? AzZoneName { get; set; }

    /// <summary>
    /// Protected blob for the provider API credential.
    /// Empty byte array when not yet configured.
    /// </summary>
    public byte[] SecretProtected { get; set; } = [];

    /// <summary>
    /// Protected bytes of the ACME account private key.
    /// Empty until the first ACME order is placed.
    /// </summary>
    public byte[] AccountKeyProtected { get; set; } = [];

    /// <summary>UTC timestamp of the most recently issued certificate. Null before first order.</summary>
    public DateTimeOffset? LastIssuedAtUtc { get; set; }

    /// <summary>
    /// Expiry of the most recently issued certificate (<c>NotAfter</c>).
    /// Null before first issuance.
    /// </summary>
    public DateTimeOffset? CertNotAfterUtc { get; set; }

    /// <summary>Last issuance error, if any.</summary>
    public string? LastError { get; set; }

    /// <summary>UTC timestamp of the last change to this row.</summary>
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>Admin who last changed the settings.</summary>
    public string? UpdatedBy { get; set; }
}
