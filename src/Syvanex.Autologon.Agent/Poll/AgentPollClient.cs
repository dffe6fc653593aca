using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using Syvanex.Autologon.Agent.Security;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Poll;

public sealed class AgentPollClient : ICertRenewalChannel, IDisposable
{
    // Volatile because the handler callback reads them from connection threads while the agent's
    // poll loop is reconnecting.
    private volatile HttpClient _http;
    private volatile X509Certificate2 _clientCert;
    private readonly ILogger<AgentPollClient> _log;
    private readonly string _serverAddress;
    private readonly int _agentPort;
    private readonly CaTrustSet _trust;

    public AgentPollClient(
        string serverAddress,
        int agentPort,
        X509Certificate2 clientCert,
        X509Certificate2 caCert,
        ILogger<AgentPollClient> log)
        : this(serverAddress, agentPort, clientCert, new CaTrustSet([caCert]), log)
    {
    }

    public AgentPollClient(
        string serverAddress,
        int agentPort,
        X509Certificate2 clientCert,
        CaTrustSet trust,
        ILogger<AgentPollClient> log)
    {
        _log = log;
        _serverAddress = serverAddress;
        _agentPort = agentPort;
        _trust = trust;
        _clientCert = clientCert;
        _http = NewHttp(clientCert);
    }

    /// <summary>The CA set the poll channel validates against; shared with the rotation handler.</summary>
    public CaTrustSet Trust => _trust;

    private HttpClient NewHttp(X509Certificate2 clientCert)
    {
        var handler = new HttpClientHandler();
        handler.ClientCertificates.Add(clientCert);
        // The pinned CA set is a live reference: when a successor CA is learned the set changes,
        // so the next connection validates against it without recreating this client.
        handler.ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            cert is not null && _trust.IsTrustedServerCert(cert);
        return new HttpClient(handler)
        {
            BaseAddress = new Uri($"https://{_serverAddress}:{_agentPort}"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>
    /// Swap in a new client certificate (a CA rotation re-issued this agent's under a different CA).
    /// Poll connections negotiated the old one, so a fresh client is built for new connections; the
    /// old client is disposed only after it has had a chance to drain (it serves in-flight polls).
    /// </summary>
    public void SetClientCertificate(X509Certificate2 clientCert)
    {
        var old = _http;
        _clientCert = clientCert;
        _http = NewHttp(clientCert);
        // In-flight requests on the old client have a minute to finish before it is disposed. A
        // request still running after that is cut off.
        _ = Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith(_ => old.Dispose(),
            TaskScheduler.Default);
    }

    /// <summary>
    /// This rebuilds the client with the same certificate so pooled connections are dropped and
    /// every new one is validated again.
    /// </summary>
    public void ResetConnections() => SetClientCertificate(_clientCert);

    /// <summary>
    /// Have the server mint a fresh client certificate for this agent's CA-rotation renewal. Null on
    /// a refusal (the agent then keeps its current certificate) or a network failure.
    /// </summary>
    public async Task<RenewCertResponse?> RenewCertAsync(string csrPem, CancellationToken ct)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("/api/agent/renew-cert",
                new RenewCertRequest { CsrPem = csrPem }, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("Client certificate renewal refused by the server: HTTP {Code}",
                    (int)resp.StatusCode);
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<RenewCertResponse>(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Client certificate renewal failed");
            return null;
        }
    }

    public async Task<PollResponse?> PollAsync(PollRequest request, CancellationToken ct)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("/api/agent/poll", request, ct);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<PollResponse>(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Poll failed; keeping existing cache");
            return null;
        }
    }

    public async Task<byte[]?> DownloadLogoAsync(CancellationToken ct)
    {
        try
        {
            var response = await _http.GetAsync("/api/agent/logo", ct);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadAsByteArrayAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Logo download failed");
            return null;
        }
    }

    public async Task<bool> PostLogsAsync(AgentLogUpload upload, CancellationToken ct)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("/api/agent/logs", upload, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Diagnostic log upload failed");
            return false;
        }
    }

    /// <summary>
    /// This disposes only the current client; an old one waiting on the delay in
    /// SetClientCertificate is disposed by its own timer.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
