using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Security;

/// <summary>
/// Platform certificate operations for the agent's mTLS identity: trusted root CA
/// install/removal and client certificate and key provisioning.
/// </summary>
public interface IAgentCertPlatform
{
    /// <summary>Installs a trusted root CA certificate.</summary>
    void InstallRoot(X509Certificate2 ca);

    /// <summary>Removes the root identified by its SHA-256 hash.</summary>
    void RemoveRoot(string sha256);

    /// <summary>
    /// A fresh client key for a certificate request, together with an action that
    /// releases it. Every code path, success or failure, must invoke the release action.
    /// </summary>
    (RSA Key, Action Release) CreateClientKey();

    /// <summary>
    /// Installs the issued cert together with the key from the
    /// <see cref="CreateClientKey"/> call that generated its request.
    /// </summary>
    void InstallClientCert(X509Certificate2 certWithKey);

    /// <summary>
    /// Removes this agent's client certificates <b>except</b> the one with
    /// <paramref name="keepSha1Thumbprint"/>.
    /// </summary>
    void RemoveOtherClientCerts(Guid agentId, string keepSha1Thumbprint);
}

/// <summary>
/// Channel used to renew the agent's client certificate.
/// </summary>
public interface ICertRenewalChannel
{
    /// <summary>Sends a certificate signing request for renewal over the channel carrying the client cert.</summary>
    Task<RenewCertResponse?> RenewCertAsync(string csrPem, CancellationToken ct);

    /// <summary>Swaps the channel's client certificate after a successful cert install.</summary>
    void SetClientCertificate(X509Certificate2 clientCert);

    /// <summary>Resets the channel's connections.</summary>
    void ResetConnections();
}
