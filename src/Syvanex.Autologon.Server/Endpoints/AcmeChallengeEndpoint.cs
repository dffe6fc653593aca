using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Syvanex.Autologon.Server.Services.Acme;

namespace Syvanex.Autologon.Server.Endpoints;

/// <summary>
/// Serves the HTTP-01 challenge token at
/// <c>/.well-known/acme-challenge/{token}</c>.
/// The certificate authority fetches this URL to prove we
/// own the domain. The token lookup is held in
/// <see cref="Http01ChallengeStore"/>.
/// </summary>
public static class AcmeChallengeEndpoint
{
    public static void Map(IEndpointRouteBuilder routes)
    {
        routes.MapGet("/.well-known/acme-challenge/{token}", Handle)
              .WithName("AcmeHttp01Challenge");
    }

    private static IResult Handle(string token, Http01ChallengeStore store)
    {
        // An unknown or already removed token yields 404; the authority treats that as a failed
        // validation rather than retrying with other content.
        if (!store.TryGet(token, out var key))
        {
            return Results.NotFound();
        }
        // The body must be the key authorization exactly, served as plain text.
        return Results.Text(key, "text/plain");
    }
}
