using System.Security.Cryptography.X509Certificates;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Endpoints;

/// <summary>
/// Serves the branding logo to a recognised client agent. Returns 404 when no
/// logo is available.
/// </summary>
public static class AgentLogoEndpoint
{
    public static void Map(IEndpointRouteBuilder routes)
    {
        routes.MapGet("/api/agent/logo", Handle)
            .WithName("AgentLogo");
    }

    /// <summary>
    /// The agent is read from HttpContext.Items, so whatever resolves the connection to an Agent
    /// has to run before this handler. Otherwise every call gets 401.
    /// </summary>
    private static IResult Handle(HttpContext httpContext, BrandingService branding)
    {
        // Without a resolved agent there is nothing we recognise behind the
        // connection to serve.
        if (httpContext.Items["Agent"] is not Agent)
        {
            return Results.Unauthorized();
        }

        // A null result is answered with 404. Any bytes, even an empty array, are sent as
        // image/png without checking the format.
        byte[]? logoBytes = branding.ReadLogoBytes();
        return logoBytes is null
            ? Results.NotFound()
            : Results.File(logoBytes, "image/png");
    }
}
