using Fido2NetLib;

namespace Syvanex.Autologon.Server.Auth;

/// <summary>
/// A new instance per request, so the relying party follows whatever host the request came in on.
/// </summary>
public static class Fido2Factory
{
    /// <summary>Builds an IFido2 instance using the request's host as the Relying Party ID and
    /// the request's scheme and host as the only allowed origin.</summary>
    public static IFido2 Create(HttpRequest request) => new global::Fido2NetLib.Fido2(new()
    {
        ServerDomain = request.Host.Host,
        ServerName = "Syvanex Autologon Manager",
        Origins = new HashSet<string>
        {
            $"{request.Scheme}://{request.Host}",
        },
    });
}
