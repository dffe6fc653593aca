using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Endpoints;

/// <summary>
/// Guards the /api/admin group: the request must carry the active admin API token in the
/// <c>X-Admin-Token</c> header. No token seeded yet, or a missing or different one, is 401.
/// </summary>
public sealed class AdminTokenFilter(AdminTokenService tokens) : IEndpointFilter
{
    public const string HeaderName = "X-Admin-Token";

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var expected = tokens.Current;
        var presented = context.HttpContext.Request.Headers[HeaderName].ToString();
        if (expected is null || presented != expected)
            return Results.Unauthorized();
        return await next(context);
    }
}
