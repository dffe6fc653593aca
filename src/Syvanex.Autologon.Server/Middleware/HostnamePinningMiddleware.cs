using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Middleware;

/// <summary>
/// While hostname pinning is active, refuses any request whose Host header is not the configured
/// fqdn, except for the exempt path prefixes.
/// </summary>
public sealed class HostnamePinningMiddleware
{
    // Paths that are always served regardless of the Host header.
    private static readonly string[] ExemptPrefixes =
        ["/api/agent", "/api/admin", "/health", "/.well-known/acme-challenge"];

    private readonly RequestDelegate _next;
    private readonly ServerSettingsService _serverSettings;

    public HostnamePinningMiddleware(RequestDelegate next, ServerSettingsService serverSettings)
    {
        _next = next;
        _serverSettings = serverSettings;
    }

    public Task InvokeAsync(HttpContext context)
    {
        var settings = _serverSettings.Snapshot;
        // With pinning off, every Host is accepted.
        if (!settings.PinningActive)
            return _next(context);

        var path = context.Request.Path;
        foreach (var prefix in ExemptPrefixes)
        {
            // StartsWithSegments matches whole segments, so "/healthz" is not exempt while
            // "/health/live" is.
            if (path.StartsWithSegments(prefix))
                return _next(context);
        }

        // Only the host part is compared; the port in the Host header is ignored.
        if (string.Equals(context.Request.Host.Host, settings.Fqdn, StringComparison.OrdinalIgnoreCase))
            return _next(context);

        // 421 tells the client that this connection does not serve the hostname it asked for.
        context.Response.StatusCode = StatusCodes.Status421MisdirectedRequest;
        return context.Response.WriteAsync(
            $"This server only answers as '{settings.Fqdn}'. Use that hostname instead of the address you connected with.");
    }
}
