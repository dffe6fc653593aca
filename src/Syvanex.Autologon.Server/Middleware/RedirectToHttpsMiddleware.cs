using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Middleware;

/// <summary>
/// Sends requests that arrive on the plain-HTTP port to their HTTPS counterpart, preferring the
/// configured fqdn as the target host. ACME HTTP-01 challenge requests are left alone.
/// </summary>
public sealed class RedirectToHttpsMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ServerSettingsService _serverSettings;

    /// <summary>The prefix under which ACME HTTP-01 challenges are served.</summary>
    private const string AcmeChallengePrefix = "/.well-known/acme-challenge";

    private readonly int _httpPort;
    private readonly int _httpsPort;

    public RedirectToHttpsMiddleware(RequestDelegate next, ServerSettingsService serverSettings)
    {
        _next = next;
        _serverSettings = serverSettings;

        // Read once at startup.
        _httpPort = _serverSettings.Snapshot.HttpPort;
        // Port changes made after startup take effect only after a restart, although the fqdn
        // below is read per request.
        _httpsPort = _serverSettings.Snapshot.HttpsPort;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // Check the port this request arrived on.
        var plainHttp = context.Connection.LocalPort == _httpPort;

        // ACME HTTP-01 validation must be answered over plain HTTP, so challenge paths are never
        // redirected.
        if (!plainHttp
            || context.Request.Path.StartsWithSegments(AcmeChallengePrefix))
            return _next(context);

        // Prefer the configured fqdn over whatever Host header the request arrived with.
        var configuredFqdn = _serverSettings.Snapshot.Fqdn;
        // A blank fqdn falls back to the request's Host, without its port, since the HTTPS port is
        // added below.
        var host = string.IsNullOrWhiteSpace(configuredFqdn) ? context.Request.Host.Host : configuredFqdn;

        // Omit the port on the conventional 443, keep it otherwise.
        var httpsAuthority = _httpsPort == 443 ? $"https://{host}" : $"https://{host}:{_httpsPort}";
        var target = $"{httpsAuthority}{context.Request.Path}{context.Request.QueryString}";

        // Temporary (302) rather than permanent redirect.
        context.Response.Redirect(target, permanent: false);
        return Task.CompletedTask;
    }
}
