namespace Syvanex.Autologon.Server.Auth;

/// <summary>Resolves the enrolling machine's identity from the request.</summary>
public interface IMachineAuthenticator
{
    Task<MachineAuthResult> AuthenticateAsync(HttpContext ctx, CancellationToken ct);
}
