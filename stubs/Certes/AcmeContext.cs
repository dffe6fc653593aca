// Stand-in for the Certes library's ACME client (Certes.IAcmeContext / AcmeContext and the context
// classes behind Certes.Acme's interfaces): an RFC 8555 client over HttpClient. Reads
// ACME_DIRECTORY_URL (another directory to use instead of the one passed in) and ACME_CA_CERT (path
// of a PEM CA certificate to trust for the ACME server's TLS), so a local test CA can stand in.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Certes.Acme;
using Certes.Acme.Resource;

namespace Certes;

/// <summary>An ACME session for one account key against one directory.</summary>
public interface IAcmeContext
{
    IKey AccountKey { get; }
    /// <summary>Looks up the existing account of <see cref="AccountKey"/> (newAccount with onlyReturnExisting).</summary>
    Task<IAccountContext> Account();
    Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false);
    /// <summary>
    /// Takes no notBefore or notAfter, which Certes's NewOrder also accepts.
    /// </summary>
    Task<IOrderContext> NewOrder(IList<string> identifiers);
}

public sealed class AcmeContext : IAcmeContext
{
    private static readonly ConcurrentDictionary<string, HttpClient> Clients = new();
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private const int BadNonceRetries = 5;

    private readonly HttpClient http;
    private readonly AsymmetricKey key;
    private JsonElement? directory;
    private string? nonce;
    private Uri? accountLocation;

    public AcmeContext(Uri directoryUri, IKey? accountKey = null)
    {
        var overrideUrl = Environment.GetEnvironmentVariable("ACME_DIRECTORY_URL");
        DirectoryUri = string.IsNullOrWhiteSpace(overrideUrl) ? directoryUri : new Uri(overrideUrl);
        AccountKey = accountKey ?? KeyFactory.NewKey(KeyAlgorithm.ES256);
        key = (AsymmetricKey)AccountKey;
        http = Clients.GetOrAdd(Environment.GetEnvironmentVariable("ACME_CA_CERT") ?? "", CreateClient);
    }

    private Uri DirectoryUri { get; }
    public IKey AccountKey { get; }

    public async Task<IAccountContext> Account()
    {
        var (resp, _) = await PostAsync(await DirectoryUrl("newAccount"), new { onlyReturnExisting = true }, useJwk: true);
        accountLocation = resp.Headers.Location ?? throw new AcmeRequestException("The ACME server returned no account URL.");
        return new AccountContext();
    }

    public async Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false)
    {
        var payload = new
        {
            contact = string.IsNullOrWhiteSpace(email) ? null : new[] { "mailto:" + email },
            termsOfServiceAgreed,
        };
        var (resp, _) = await PostAsync(await DirectoryUrl("newAccount"), payload, useJwk: true);
        accountLocation = resp.Headers.Location ?? throw new AcmeRequestException("The ACME server returned no account URL.");
        return new AccountContext();
    }

    public async Task<IOrderContext> NewOrder(IList<string> identifiers)
    {
        var payload = new { identifiers = identifiers.Select(v => new Identifier { Type = "dns", Value = v }).ToArray() };
        var (resp, _) = await PostAsync(await DirectoryUrl("newOrder"), payload);
        var location = resp.Headers.Location ?? throw new AcmeRequestException("The ACME server returned no order URL.");
        return new OrderContext(this, location);
    }

    private async Task<Uri> DirectoryUrl(string name)
    {
        if (directory is null)
        {
            using var resp = await http.GetAsync(DirectoryUri);
            await EnsureSuccess(resp);
            directory = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
        }
        return directory.Value.TryGetProperty(name, out var url) && url.GetString() is { } s
            ? new Uri(s)
            : throw new AcmeRequestException($"The ACME directory has no '{name}' URL.");
    }

    private async Task<string> NextNonce()
    {
        if (nonce is null)
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, await DirectoryUrl("newNonce"));
            using var resp = await http.SendAsync(req);
            KeepNonce(resp);
        }
        var next = nonce ?? throw new AcmeRequestException("The ACME server returned no Replay-Nonce.");
        nonce = null;
        return next;
    }

    private void KeepNonce(HttpResponseMessage resp)
    {
        if (resp.Headers.TryGetValues("Replay-Nonce", out var values)) nonce = values.FirstOrDefault();
    }

    /// <summary>POSTs a JWS (RFC 8555 §6.2) with the account key: "jwk" before the account exists, "kid"
    /// after. A null payload is a POST-as-GET (empty payload). Retries a badNonce rejection with the
    /// nonce the rejection carried.</summary>
    internal async Task<(HttpResponseMessage Response, string Body)> PostAsync(Uri url, object? payload, bool useJwk = false, string? accept = null)
    {
        for (var attempt = 0; ; attempt++)
        {
            var header = new Dictionary<string, object> { ["alg"] = key.JwsAlgorithm, ["nonce"] = await NextNonce(), ["url"] = url.AbsoluteUri };
            if (useJwk) header["jwk"] = key.Jwk();
            else header["kid"] = (accountLocation ?? throw new InvalidOperationException("No ACME account: call Account() or NewAccount() first.")).AbsoluteUri;

            var protectedB64 = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(header, Json));
            var payloadB64 = payload is null ? "" : Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(payload, Json));
            var signature = Base64Url.Encode(key.Sign(Encoding.ASCII.GetBytes(protectedB64 + "." + payloadB64)));
            var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["protected"] = protectedB64, ["payload"] = payloadB64, ["signature"] = signature });

            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8) };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
            if (accept is not null) req.Headers.Accept.ParseAdd(accept);
            var resp = await http.SendAsync(req);
            KeepNonce(resp);
            var text = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode) return (resp, text);

            var error = ParseProblem(text);
            resp.Dispose();
            if (error?.Type == "urn:ietf:params:acme:error:badNonce" && attempt < BadNonceRetries) continue;
            throw new AcmeRequestException(Describe(resp.StatusCode, error, text));
        }
    }

    internal async Task<T> PostAsGetAsync<T>(Uri url)
    {
        var (resp, body) = await PostAsync(url, null);
        resp.Dispose();
        return JsonSerializer.Deserialize<T>(body) ?? throw new AcmeRequestException($"Empty answer from {url}.");
    }

    private static async Task EnsureSuccess(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        var text = await resp.Content.ReadAsStringAsync();
        var error = ParseProblem(text);
        throw new AcmeRequestException(Describe(resp.StatusCode, error, text));
    }

    private static AcmeError? ParseProblem(string text)
    {
        try { return JsonSerializer.Deserialize<AcmeError>(text); }
        catch (JsonException) { return null; }
    }

    private static string Describe(HttpStatusCode status, AcmeError? error, string text)
        => error?.Detail is { Length: > 0 } detail
            ? $"ACME server refused the request ({error.Type}): {detail}"
            : $"ACME server answered HTTP {(int)status}: {text}";

    private static HttpClient CreateClient(string caCertPath)
    {
        var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
        if (caCertPath.Length != 0)
        {
            var roots = new X509Certificate2Collection();
            roots.ImportFromPemFile(caCertPath);
            handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, errors) =>
            {
                if (errors == SslPolicyErrors.None) return true;
                // Only the chain may fail the platform check: the name must still match, and the
                // chain must end at the configured CA.
                if (cert is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
                using var chain = new X509Chain();
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(roots);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(new X509Certificate2(cert));
            };
        }
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Empty, unlike Certes's account context, which can fetch, update and deactivate the account.
    /// </summary>
    private sealed class AccountContext : IAccountContext;
}
