/*
 * Sends activation, heartbeat and deactivation requests as JSON to a license server through the
 * supplied HttpClient, and fetches the product's keys as raw text. Every call goes through
 * SendAsync, which resolves the relative path against the HttpClient's BaseAddress and turns
 * network failures and non-success statuses into CallHomeException, marking some as retryable.
 * Successful replies are parsed by ReadAsync into a detached JsonElement, from which each method
 * picks its fields. The product id given at construction goes into every request body and the keys
 * path.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syvanex.Autologon.Licensing.Client;

public sealed class CallHomeClient
{
    /// <summary>
    /// Web defaults write camelCase names; members that are null, such as a null instanceInfo, are
    /// left out of the request body.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http;
    private readonly string _productId;

    public CallHomeClient(HttpClient http, string productId)
    {
        _http = http;
        _productId = productId;
    }

    public string ProductId => _productId;

    public async Task<ActivateResult> ActivateAsync(string licenseKey, string siteId, string instanceId,
        InstanceInfo instanceInfo, string nonce, CancellationToken ct = default)
    {
        using var resp = await PostAsync("activate", new
        {
            productId = _productId,
            licenseKey,
            siteId,
            instanceId,
            instanceInfo,
            nonce
        }, ct);

        var obj = await ReadAsync(resp, ct);
        return new ActivateResult(
            obj.GetProperty("activationId").GetString()!,
            obj.GetProperty("token").GetString()!);
    }

    public async Task<HeartbeatResult> HeartbeatAsync(string licenseId, string siteId, string activationId,
        string instanceId, string nonce, CancellationToken ct = default)
    {
        using var resp = await PostAsync("heartbeat", new
        {
            productId = _productId,
            licenseId,
            siteId,
            activationId,
            instanceId,
            nonce
        }, ct);

        var obj = await ReadAsync(resp, ct);
        // A missing or null status becomes an empty string rather than an error, while token stays
        // required.
        var status = obj.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
        return new HeartbeatResult(obj.GetProperty("token").GetString()!, status);
    }

    public async Task<DeactivateResult> DeactivateAsync(string licenseId, string activationId, string siteId,
        string nonce, CancellationToken ct = default)
    {
        using var resp = await PostAsync("deactivate", new
        {
            productId = _productId,
            licenseId,
            activationId,
            siteId,
            nonce
        }, ct);

        var obj = await ReadAsync(resp, ct);
        var status = obj.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
        return new DeactivateResult(status);
    }

    /// <summary>Fetches the product's signing public keys as the raw response text.</summary>
    public async Task<string> GetKeysRawAsync(CancellationToken ct = default)
    {
        // The keys request goes through the same error mapping as the POST calls, but the body is
        // returned unparsed.
        using var resp = await SendAsync(HttpMethod.Get, $"products/{_productId}/keys", null, ct);
        return await resp.Content.ReadAsStringAsync(ct);
    }

    private Task<HttpResponseMessage> PostAsync(string path, object body, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, path, JsonContent.Create(body, options: Json), ct);

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, RelativePath(path)) { Content = content };
        HttpResponseMessage resp;
        try
        {
            // An HttpClient timeout surfaces as TaskCanceledException while ct is not cancelled,
            // so the filter reports it as transient "unreachable"; cancellation requested by the
            // caller propagates unchanged.
            resp = await _http.SendAsync(req, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new CallHomeException("unreachable", "LicenseGate unreachable: " + ex.Message, null, isTransient: true);
        }

        if (resp.IsSuccessStatusCode)
        {
            return resp;
        }

        var status = resp.StatusCode;
        // These defaults stand when the error body is not JSON or lacks the fields, e.g. a 502
        // with an HTML body gives code "http_error" and message "HTTP 502".
        string code = "http_error", message = $"HTTP {(int)status}";
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // A non-string error or message makes GetString throw; the empty catch keeps whatever
            // values were set so far.
            if (doc.RootElement.TryGetProperty("error", out var e)) code = e.GetString() ?? code;
            if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
        }
        catch
        {
        }

        // The caller never receives a failed response, so it is disposed here before throwing.
        resp.Dispose();
        // For example, 500, 503, 408 and 429 are retryable, while 400, 401 and 404 are not.
        var retryable = (int)status >= 500 || status == HttpStatusCode.RequestTimeout || status == HttpStatusCode.TooManyRequests;
        throw new CallHomeException(code, message, status, retryable);
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // Clone copies the root so it stays usable after the document is disposed at the end of
        // this method.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Paths pass through unchanged.
    /// </summary>
    private static string RelativePath(string path) => path;
}
