/*
 * Starts a Kestrel HTTPS server on a free loopback port for the agent tests to use as their
 * server. At start it mints a throwaway CA and a server certificate signed by that CA. One
 * catch-all handler records the path and body of each request, then answers with JSON or 404
 * through the supplied delegate. NewPollClient builds the agent's real AgentPollClient pinned to
 * that CA, so requests pass the same certificate checks as in production.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Agent.Poll;
using Syvanex.Autologon.Agent.Security;

namespace Syvanex.Autologon.Agent.Tests;

/// <summary>
/// An HTTPS server on loopback standing in for the management server's agent API: a throwaway CA
/// issues its certificate (SAN agent.autologon.internal, serverAuth), so the agent's own
/// <see cref="AgentPollClient"/> validates it as it would the real one. Records every request body.
/// </summary>
sealed class LoopbackAgentServer : IAsyncDisposable
{
    /// <summary>
    /// One timestamp shared by every certificate's validity window, each starting a day back to
    /// allow for clock skew.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    readonly WebApplication _app;
    readonly X509Certificate2 _ca;

    /// <summary>
    /// Concurrent because Kestrel may run handlers on several threads while a test reads the queue.
    /// </summary>
    public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();

    LoopbackAgentServer(WebApplication app, X509Certificate2 ca) { _app = app; _ca = ca; }

    /// <param name="respond">Answers a request by path; null means 404.</param>
    public static async Task<LoopbackAgentServer> StartAsync(Func<string, object?> respond)
    {
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=Loopback Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        // The CA is kept undisposed for the life of the server, because each new poll client pins
        // to it.
        var ca = caReq.CreateSelfSigned(Now.AddDays(-1), Now.AddDays(30));

        var serverKey = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + ServerCertificateValidator.ExpectedSan, serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(ServerCertificateValidator.ExpectedSan);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        // CopyWithPrivateKey attaches the key, so Kestrel can use the certificate to terminate
        // TLS.
        var serverCert = req.Create(ca, Now.AddDays(-1), Now.AddDays(30), [1, 2, 3]).CopyWithPrivateKey(serverKey);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS choose a free port; the Port property reads back the one it chose.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(serverCert)));
        var app = builder.Build();
        var server = new LoopbackAgentServer(app, ca);
        // A single terminal handler serves every path. It reads the whole body before recording
        // it, so a request is queued even when the answer is 404.
        app.Run(async ctx =>
        {
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            server.Requests.Enqueue((ctx.Request.Path.Value ?? "", body));
            var answer = respond(ctx.Request.Path.Value ?? "");
            if (answer is null) { ctx.Response.StatusCode = 404; return; }
            // Passing the runtime type serialises the response's actual properties, not just those
            // of object.
            await ctx.Response.WriteAsJsonAsync(answer, answer.GetType());
        });
        await app.StartAsync();
        return server;
    }

    /// <summary>
    /// Reads the first bound address from the server feature, which holds the real port only after
    /// StartAsync.
    /// </summary>
    public int Port => new Uri(_app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
        .Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;

    /// <summary>The agent's poll client, pinned to this server's CA, with a throwaway client certificate.</summary>
    public AgentPollClient NewPollClient()
    {
        // A self-signed client certificate is enough, since the server's HTTPS options do not ask
        // for client certificates.
        var key = RSA.Create(2048);
        var clientCert = new CertificateRequest("CN=Syvanex Autologon Manager Agent test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(Now.AddDays(-1), Now.AddDays(30));
        return new AgentPollClient("127.0.0.1", Port, clientCert, _ca, NullLogger<AgentPollClient>.Instance);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
