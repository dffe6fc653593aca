// Stand-in for the Certes library's order/authorization/challenge contexts and its CsrInfo and
// authorization helpers (Http(), Dns()): RFC 8555 §7.4-7.5 requests over AcmeContext's signed POSTs.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Certes.Acme;
using Certes.Acme.Resource;

namespace Certes;

/// <summary>What goes into the CSR besides the order's names.</summary>
public sealed class CsrInfo
{
    /// <summary>
    /// Only the common name here; Certes's CsrInfo also has country, state, locality and
    /// organization fields for the subject.
    /// </summary>
    public string? CommonName { get; set; }
}

/// <summary>Picks an authorization's challenge of one type.</summary>
public static class AuthorizationContextExtensions
{
    public static Task<IChallengeContext> Http(this IAuthorizationContext authz) => authz.Challenge("http-01");
    public static Task<IChallengeContext> Dns(this IAuthorizationContext authz) => authz.Challenge("dns-01");

    /// <summary>
    /// A missing challenge type throws here; Certes gives null instead.
    /// </summary>
    private static async Task<IChallengeContext> Challenge(this IAuthorizationContext authz, string type)
        => (await authz.Challenges()).FirstOrDefault(c => c.Type == type)
           ?? throw new InvalidOperationException($"The ACME server offers no {type} challenge for this authorization.");
}

internal sealed class OrderContext(AcmeContext acme, Uri location) : IOrderContext
{
    public Task<Order> Resource() => acme.PostAsGetAsync<Order>(location);

    public async Task<IEnumerable<IAuthorizationContext>> Authorizations()
        => ((await Resource()).Authorizations ?? []).Select(u => (IAuthorizationContext)new AuthorizationContext(acme, u)).ToList();

    public async Task<Order> Finalize(CsrInfo csr, IKey key)
    {
        var order = await Resource();
        var names = (order.Identifiers ?? []).Select(i => i.Value).ToList();
        var commonName = csr.CommonName ?? names.FirstOrDefault() ?? throw new InvalidOperationException("The order has no identifiers.");
        var subject = new X500DistinguishedName("CN=" + commonName);
        var certKey = ((AsymmetricKey)key).Key;
        var request = certKey is RSA rsa
            ? new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest(subject, (ECDsa)certKey, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in names.Append(commonName).Distinct(StringComparer.OrdinalIgnoreCase)) san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());

        var finalizeUrl = order.Finalize ?? throw new InvalidOperationException("The order has no finalize URL.");
        var (resp, body) = await acme.PostAsync(finalizeUrl, new { csr = Base64Url.Encode(request.CreateSigningRequest()) });
        resp.Dispose();
        return System.Text.Json.JsonSerializer.Deserialize<Order>(body)!;
    }

    public async Task<CertificateChain> Download()
    {
        var order = await Resource();
        var url = order.Certificate ?? throw new InvalidOperationException($"The order has no certificate yet (status: {order.Status}).");
        var (resp, pem) = await acme.PostAsync(url, null, accept: "application/pem-certificate-chain");
        resp.Dispose();
        var blocks = Regex.Matches(pem, "-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----", RegexOptions.Singleline)
            .Select(m => (IEncodable)new PemText(m.Value + "\n")).ToList();
        if (blocks.Count == 0) throw new InvalidOperationException("The ACME server returned no certificate.");
        return new CertificateChain(blocks[0], blocks.Skip(1).ToList());
    }

    private sealed record PemText(string Pem) : IEncodable
    {
        public string ToPem() => Pem;
    }
}

internal sealed class AuthorizationContext(AcmeContext acme, Uri location) : IAuthorizationContext
{
    public Task<Authorization> Resource() => acme.PostAsGetAsync<Authorization>(location);

    public async Task<IEnumerable<IChallengeContext>> Challenges()
        => ((await Resource()).Challenges ?? [])
            .Where(c => c.Url is not null)
            .Select(c => (IChallengeContext)new ChallengeContext(acme, c.Url!, c.Type ?? "", c.Token ?? ""))
            .ToList();
}

internal sealed class ChallengeContext(AcmeContext acme, Uri location, string type, string token) : IChallengeContext
{
    public string Type { get; } = type;
    public string Token { get; } = token;

    public async Task<Challenge> Validate()
    {
        var (resp, body) = await acme.PostAsync(location, new { });
        resp.Dispose();
        return System.Text.Json.JsonSerializer.Deserialize<Challenge>(body)!;
    }
}
