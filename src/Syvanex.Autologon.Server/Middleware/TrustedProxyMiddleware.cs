using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Middleware;

/// <summary>
/// Rewrites <c>Connection.RemoteIpAddress</c> from the right-most <c>X-Forwarded-For</c> entry,
/// but only when the direct peer is on the <see cref="TrustedProxyPolicy"/> allow-list.
/// </summary>
public sealed class TrustedProxyMiddleware
{
    private readonly RequestDelegate _next;

    public TrustedProxyMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // RemoteIpAddress is null for some transports.
        var peer = context.Connection.RemoteIpAddress;
        // X-Forwarded-For is honoured only from listed peers; otherwise any client could set its
        // own address.
        if (peer is not null && TrustedProxyPolicy.TrustedProxies.Contains(peer))
        {
            var forwarded = context.Request.Headers["X-Forwarded-For"].ToString();
            if (!string.IsNullOrWhiteSpace(forwarded)
                && System.Net.IPAddress.TryParse(forwarded.Split(',')[^1].Trim(), out var client))
            {
                context.Connection.RemoteIpAddress = client;
            }
        }

        return _next(context);
    }
}
