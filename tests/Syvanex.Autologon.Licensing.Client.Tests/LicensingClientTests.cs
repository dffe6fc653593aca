/*
 * Exercises the licensing client's token checks and its call-home HTTP client without a server or
 * a signing key. The token tests build JWT-shaped strings that no key signed. They assert that
 * LicenseToken and AuthorizationToken refuse them with the exact reason text. The call-home tests
 * route a CallHomeClient through an in-process handler that records each method and path and
 * returns a scripted answer. They then check how the status and JSON error body map onto
 * CallHomeException's code, message, status and flags, and how thrown network failures and caller
 * cancellation come out.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Syvanex.Autologon.Licensing.Client;

namespace Syvanex.Autologon.Licensing.Client.Tests;

public class LicensingClientTests
{
    /// <summary>
    /// First segment of the well-formed tokens, and of the malformed cases below that must get past
    /// this segment before failing.
    /// </summary>
    const string Rs256Header = "eyJhbGciOiJSUzI1NiIsInR5cCI6IkpXVCJ9";
    /// <summary>
    /// Compared by equality in every refusal below, so any change to the client's wording of this
    /// reason breaks these tests.
    /// </summary>
    const string NoKeyReason = "No pinned signing keys are available";

    // A well-formed RS256 token whose claims would pass every check; its signature is junk, no key signs it.
    static string Token(object payload) =>
        Rs256Header + "." + B64(JsonSerializer.Serialize(payload)) + "." + B64("not-a-signature");

    /// <summary>
    /// base64url without padding: standard Base64 with '=' stripped and '+' and '/' replaced by '-'
    /// and '_'; for example, output "ab+/==" becomes "ab-_".
    /// </summary>
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// One timestamp for the class; iat and exp or notAfter are set relative to it, so the claims
    /// are inside their validity window when checked.
    /// </summary>
    static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public void LicenseToken_without_pinned_key_refuses_with_the_verifiers_reason()
    {
        // Precondition for this test: no pinned keys are present, so the refusal comes from the
        // key lookup and not from the junk signature.
        Assert.Empty(JwtVerifier.PinnedKeys);
        var token = Token(new { jti = "L1", sub = "Acme", productId = "autologon", entitlements = new { maxAgents = 5 }, iat = Now, exp = Now + 86400 });

        // Every claim would pass, so the reason shows that checking stops at the missing key.
        Assert.False(LicenseToken.TryValidate(token, "autologon", DateTimeOffset.UtcNow, out var claims, out var error));
        Assert.Null(claims);
        Assert.Equal(NoKeyReason, error);
        // TryRead takes no clock, yet it is refused for the same reason, so it also needs a
        // verifying key.
        Assert.False(LicenseToken.TryRead(token, "autologon", out claims, out error));
        Assert.Equal(NoKeyReason, error);
    }

    [Fact]
    public void AuthorizationToken_without_keys_is_refused()
    {
        var token = Token(new { productId = "autologon", licenseId = "L1", siteId = "S", activationId = "A", status = "active",
            entitlements = new { maxAgents = 5 }, iat = Now, notAfter = Now + 3600, nonce = "n1" });

        // The expected nonce "n1" matches the payload, leaving the key check as the only failing
        // step.
        Assert.False(AuthorizationToken.TryVerify(token, "autologon", "n1", DateTimeOffset.UtcNow, out var claims, out var error));
        Assert.Null(claims);
        Assert.Equal(NoKeyReason, error);
        // An explicit empty key list gives the same reason as having no pinned keys.
        Assert.False(AuthorizationToken.TryReadCached(token, "autologon", out claims, out error, keys: []));
        Assert.Equal(NoKeyReason, error);
    }

    /// <summary>
    /// Each row fails at a different parsing stage, named by its reason: whitespace only, two
    /// segments instead of three, a five-character signature segment (not a valid base64url
    /// length), a header that is not JSON, and headers whose alg is not accepted.
    /// </summary>
    [Theory]
    [InlineData("  ", "Empty token")]
    [InlineData(Rs256Header + ".e30", "Malformed JWT (expected header.payload.signature)")]
    [InlineData(Rs256Header + ".e30.abcde", "Malformed JWT (invalid base64url)")]
    [InlineData("bm90IGpzb24.e30.c2ln", "Malformed JWT header")]
    [InlineData("eyJhbGciOiJub25lIn0.e30.", "Unsupported JWT alg (only RS256 is accepted)")]
    [InlineData("e30.e30.c2ln", "Unsupported JWT alg (only RS256 is accepted)")]
    public void Unsigned_or_malformed_tokens_are_refused(string token, string reason)
    {
        // Both token types are expected to return identical reasons for each malformed input.
        Assert.False(LicenseToken.TryValidate(token, "autologon", DateTimeOffset.UtcNow, out var lic, out var error));
        Assert.Null(lic);
        Assert.Equal(reason, error);
        Assert.False(AuthorizationToken.TryVerify(token, "autologon", "n", DateTimeOffset.UtcNow, out var auth, out error));
        Assert.Null(auth);
        Assert.Equal(reason, error);
    }

    // ---- call-home: the handler only ever refuses ----

    sealed class RefusingHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each request as "METHOD /path", in order, so tests can assert exactly which endpoints
        /// were called.
        /// </summary>
        public readonly List<string> Requests = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // AbsolutePath includes the base address prefix, hence expected entries such as "POST
            // /lg/activate".
            Requests.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// The expected paths below show that the /lg/ prefix of the base address is kept in every
    /// request.
    /// </summary>
    static CallHomeClient Client(RefusingHandler h) =>
        new(new HttpClient(h) { BaseAddress = new Uri("http://localhost/lg/") }, "autologon");

    static Func<HttpRequestMessage, HttpResponseMessage> Refuse(int status, string body) =>
        _ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };

    /// <summary>
    /// A string "error" field becomes Code, and "message" becomes Message. An HTML body, or a
    /// numeric error, gives "http_error" and "HTTP {status}" instead. 502, 503, 408 and 429 are
    /// transient; 400, 403, 404, 409 and 410 are not.
    /// </summary>
    [Theory]
    [InlineData(503, """{"error":"maintenance","message":"down for upgrade"}""", "maintenance", "down for upgrade", true)]
    [InlineData(502, "<html>bad gateway</html>", "http_error", "HTTP 502", true)]
    [InlineData(408, """{"error":"timeout","message":"slow"}""", "timeout", "slow", true)]
    [InlineData(429, """{"error":"rate_limited","message":"later"}""", "rate_limited", "later", true)]
    [InlineData(404, """{"error":"unknown_license","message":"no such licence"}""", "unknown_license", "no such licence", false)]
    [InlineData(410, """{"error":"revoked","message":"revoked"}""", "revoked", "revoked", false)]
    [InlineData(403, """{"error":"site_mismatch","message":"other site"}""", "site_mismatch", "other site", false)]
    [InlineData(409, """{"error":"seat_limit","message":"full"}""", "seat_limit", "full", false)]
    [InlineData(400, """{"error":42,"message":"x"}""", "http_error", "HTTP 400", false)]
    public async Task Refusing_server_answers_become_CallHomeExceptions(int status, string body, string code, string message, bool transient)
    {
        var h = new RefusingHandler(Refuse(status, body));

        var ex = await Assert.ThrowsAsync<CallHomeException>(() =>
            Client(h).ActivateAsync("KEY", "site", "inst", new InstanceInfo("h", "1.0", "os"), "nonce"));

        // Exactly one request, so even a transient refusal is not retried by the client.
        Assert.Equal(["POST /lg/activate"], h.Requests);
        Assert.Equal(code, ex.Code);
        Assert.Equal(message, ex.Message);
        Assert.Equal((HttpStatusCode)status, ex.Status);
        Assert.Equal(transient, ex.IsTransient);
        // IsRevoked needs both the "revoked" code and HTTP 410; the next test shows that the code
        // alone is not enough.
        Assert.Equal(code == "revoked" && status == 410, ex.IsRevoked);
        Assert.Equal(code == "site_mismatch", ex.IsSiteMismatch);
        Assert.Equal(code == "seat_limit", ex.IsSeatLimit);
    }

    [Fact]
    public async Task Revoked_code_without_410_is_not_a_revocation()
    {
        // Status 403 with code "revoked" and no message field.
        var ex = await Assert.ThrowsAsync<CallHomeException>(() =>
            Client(new RefusingHandler(Refuse(403, """{"error":"revoked"}"""))).DeactivateAsync("L", "A", "S", "n"));
        Assert.Equal("revoked", ex.Code);
        Assert.False(ex.IsRevoked);
    }

    [Fact]
    public async Task Every_endpoint_refusal_surfaces_on_its_own_path()
    {
        var h = new RefusingHandler(Refuse(404, """{"error":"not_found","message":"gone"}"""));
        var c = Client(h);

        await Assert.ThrowsAsync<CallHomeException>(() => c.HeartbeatAsync("L", "S", "A", "I", "n"));
        await Assert.ThrowsAsync<CallHomeException>(() => c.DeactivateAsync("L", "A", "S", "n"));
        await Assert.ThrowsAsync<CallHomeException>(() => c.GetKeysRawAsync());

        // Order and paths of all three calls; the keys endpoint is a GET under
        // products/{productId}, using the product id given to the client.
        Assert.Equal(["POST /lg/heartbeat", "POST /lg/deactivate", "GET /lg/products/autologon/keys"], h.Requests);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Network_failure_or_timeout_is_transient_unreachable(bool timeout)
    {
        // The handler throws instead of answering: a TaskCanceledException without caller
        // cancellation stands for an HttpClient timeout, and HttpRequestException for a failed
        // connection.
        var h = new RefusingHandler(_ => timeout ? throw new TaskCanceledException("timed out") : throw new HttpRequestException("connection refused"));

        var ex = await Assert.ThrowsAsync<CallHomeException>(() => Client(h).HeartbeatAsync("L", "S", "A", "I", "n"));

        Assert.Equal("unreachable", ex.Code);
        Assert.True(ex.IsTransient);
        // No HTTP response was received, so there is no status.
        Assert.Null(ex.Status);
    }

    [Fact]
    public async Task Caller_cancel_propagates_unchanged()
    {
        using var cts = new CancellationTokenSource();
        // The caller's token is already cancelled. That separates this case from the timeout
        // above, which becomes "unreachable".
        cts.Cancel();
        var h = new RefusingHandler(_ => throw new TaskCanceledException());

        // ThrowsAnyAsync accepts TaskCanceledException, since it derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client(h).DeactivateAsync("L", "A", "S", "n", cts.Token));
    }
}
