namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// E28 (ACME): input for <c>AcmeCertificateManager.Configure</c> - the E30 Web UI
/// form model. Plain fields (no SecureString); <see cref="Secret"/> is the sole
/// provider-dependent cleartext credential (Cloudflare API token, or AWS secret
/// key) - DPAPI-protected by the manager, never persisted in cleartext and
/// never logged. For Azure the managed identity is the "secret" (there is no
/// key to paste - <c>DefaultAzureCredential</c> resolves it), so the Azure
/// branch leaves this empty and uses
/// <see cref="AzTenantId"/>/<see cref="AzClientId"/>/<see cref="AzSubscriptionId"/>/
/// <see cref="AzResourceGroup"/>/<see cref="AzZoneName"/> instead; conversely,
/// the AWS branch has no equivalents for any of those Azure fields.
/// </summary>
public sealed record AcmeConfigInput(
    string Email,
    string Domains,
    bool UseStaging,
    Data.Models.AcmeChallengeType ChallengeType,
    Data.Models.AcmeDnsProvider Provider,
    string CfZoneId,
    string AwsAccessKeyId,
    string AwsRegion,
    string AwsHostedZoneId,
    string AzTenantId,
    string AzClientId,
    string AzSubscriptionId,
    string AzResourceGroup,
    string AzZoneName,
    string Secret);
