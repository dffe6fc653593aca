using Microsoft.Extensions.Primitives;
using Syvanex.Autologon.Server.Services;
using System.Security.Cryptography;

namespace Syvanex.Autologon.Server.Middleware;

/// <summary>
/// Adds security headers to every response. The CSP carries a per-request nonce, and its
/// form-action directive includes the SSO authority origin, read per request so that a change to
/// the setting takes effect without a restart. Strict-Transport-Security is only sent over HTTPS.
/// </summary>
public sealed class SecurityHeadersMiddleware
{
    private readonly RequestDelegate _next;
    private readonly SsoSettingsService _sso;

    /// <summary>The HttpContext.Items key under which this request's CSP nonce is kept.</summary>
    public const string NonceItemKey = "csp-nonce";

    // Read once at startup.
    private readonly bool _hstsEnabled;
    private readonly int _hstsMaxAgeDays;

    public SecurityHeadersMiddleware(RequestDelegate next, ServerSettingsService serverSettings, SsoSettingsService sso)
    {
        _next = next;
        _sso = sso;

        _hstsEnabled = serverSettings.Snapshot.HstsEnabled;
        _hstsMaxAgeDays = serverSettings.Snapshot.HstsMaxAgeDays;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // 16 random bytes per request, kept in HttpContext.Items so pages can emit the same nonce.
        var cspNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Set before the next middleware runs so pages rendering later can read it through
        // CspNonce.
        context.Items[NonceItemKey] = cspNonce;

        // The origin is read on each request, so an edited SSO setting is reflected without a
        // restart.
        var authorityOrigin = _sso.Snapshot.AuthorityOrigin;

        var headers = context.Response.Headers;
        headers["X-Content-Type-Options"] = "nosniff";
        headers["X-Frame-Options"] = "DENY";
        headers["Referrer-Policy"] = "no-referrer";
        headers["Permissions-Policy"] = "camera=(), microphone=(), geolocation=(), payment=(), usb=()";
        headers["Cross-Origin-Opener-Policy"] = "same-origin";

        // The SSO authority must be allowed to receive form posts.
        var cspExtras = authorityOrigin is null ? "" : $" {authorityOrigin}";

        // Only scripts that carry this request's nonce, or come from the site itself, run; inline
        // styles stay allowed.
        headers["Content-Security-Policy"] =
            $"default-src 'self'; " +
            $"script-src 'self' 'nonce-{cspNonce}'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; " +
            $"font-src 'self'; connect-src 'self'; object-src 'none'; base-uri 'self'; " +
            $"frame-ancestors 'none'; form-action 'self'{cspExtras}";

        // Browsers ignore HSTS received over plain HTTP, so the header is sent only on HTTPS.
        if (context.Request.IsHttps)
        {
            headers["Strict-Transport-Security"] = _hstsEnabled
                ? $"max-age={_hstsMaxAgeDays * 86_400}"

                // max-age=0 tells the browser to forget a previously learnt policy.
                : "max-age=0";
        }

        return _next(context);
    }
}

/// <summary>
/// Helpers for reading the values the security headers were built from.
/// </summary>
public static class SecurityHeaders
{
    /// <summary>
    /// This request's CSP nonce, for Razor pages that emit their own inline &lt;script&gt; —
    /// the same value the Content-Security-Policy header was built from.
    /// </summary>
    public static string CspNonce(this HttpContext context) =>
        context.Items.TryGetValue(SecurityHeadersMiddleware.NonceItemKey, out var value) && value is string nonce
            ? nonce
            : "";
}
