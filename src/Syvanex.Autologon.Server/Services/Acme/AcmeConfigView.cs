namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// E28 (ACME): sanitised, secret-free projection of the single-row
/// <c>AcmeConfig</c> singleton, for the dashboard / IPC. <see cref="HasSecret"/>
/// says whether a provider secret (Cloudflare API token or AWS secret key) is
/// stored (E26-seam-3 / SEC-10) without ever returning the ciphertext or the
/// secret itself.
/// </summary>
public sealed record AcmeConfigView(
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
    bool HasSecret,
    DateTimeOffset? LastIssuedAtUtc,
    DateTimeOffset? CertNotAfterUtc,
    string LastError);
