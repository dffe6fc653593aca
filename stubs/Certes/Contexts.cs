// Stand-in for the Certes library's ACME context interfaces (Certes.Acme): handles on the account,
// order, authorization and challenge URLs of an RFC 8555 server.
using Certes.Acme.Resource;

namespace Certes.Acme;

/// <summary>The account created or looked up through newAccount (RFC 8555 §7.3).</summary>
public interface IAccountContext;

/// <summary>An order URL (RFC 8555 §7.4).</summary>
public interface IOrderContext
{
    Task<Order> Resource();
    Task<IEnumerable<IAuthorizationContext>> Authorizations();
    /// <summary>Sends a CSR for the order's identifiers, signed with <paramref name="key"/>, to the finalize URL.</summary>
    Task<Order> Finalize(CsrInfo csr, IKey key);
    /// <summary>Downloads the issued chain (application/pem-certificate-chain).</summary>
    Task<CertificateChain> Download();
}

/// <summary>An authorization URL (RFC 8555 §7.5).</summary>
public interface IAuthorizationContext
{
    Task<Authorization> Resource();
    Task<IEnumerable<IChallengeContext>> Challenges();
}

/// <summary>A challenge URL (RFC 8555 §7.5.1).</summary>
public interface IChallengeContext
{
    string Type { get; }
    string Token { get; }
    /// <summary>Tells the server the challenge is ready to be validated (POST of "{}").</summary>
    Task<Challenge> Validate();
}

/// <summary>The certificate and its issuers as downloaded.</summary>
public sealed class CertificateChain
{
    public CertificateChain(IEncodable certificate, IList<IEncodable> issuers)
    {
        Certificate = certificate;
        Issuers = issuers;
    }

    public IEncodable Certificate { get; }
    public IList<IEncodable> Issuers { get; }
}

/// <summary>An error answer (RFC 7807 problem) from the ACME server.</summary>
public sealed class AcmeRequestException(string message) : Exception(message);

/// <summary>The Let's Encrypt directory URLs.</summary>
public static class WellKnownServers
{
    public static Uri LetsEncryptV2 { get; } = new("https://acme-v02.api.letsencrypt.org/directory");
    public static Uri LetsEncryptStagingV2 { get; } = new("https://acme-staging-v02.api.letsencrypt.org/directory");
}
