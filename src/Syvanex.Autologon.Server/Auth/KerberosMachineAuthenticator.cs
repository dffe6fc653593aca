using System.Net.Security;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Server.Auth;

/// <summary>
/// Resolves a machine's enrollment identity from an SPNEGO <c>Authorization: Negotiate</c>
/// header, accepting only the Kerberos mechanism.
///
/// <para>When the exchange produces an outgoing token it is returned in the
/// <c>WWW-Authenticate</c> header so the client can verify the server side as well.</para>
///
/// <para><b>Kerberos only.</b> An NTLM answer is refused before any token processing.
/// <see cref="NegotiateMechanism.Unknown"/> fails closed as well.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class KerberosMachineAuthenticator : IMachineAuthenticator
{
    private const string NegotiateScheme = "Negotiate";
    private const string NtlmScheme = "NTLM";

    /// <summary>
    /// Used to record why an enrollment was refused. Never log the Authorization blob.
    /// </summary>
    private readonly ILogger<KerberosMachineAuthenticator> _log;

    public KerberosMachineAuthenticator(ILogger<KerberosMachineAuthenticator> log)
    {
        _log = log;
    }

    public Task<MachineAuthResult> AuthenticateAsync(HttpContext ctx, CancellationToken ct)
        => Task.FromResult(Authenticate(ctx));

    private MachineAuthResult Authenticate(HttpContext ctx)
    {
        // An absent header is reported as NoAttempt, separate from a failed one, so the caller can
        // send a Negotiate challenge.
        var header = ctx.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
            return MachineAuthResult.NoAttempt();

        // "Negotiate <base64>" — tolerate any whitespace run after the scheme.
        var sep = header.IndexOf(' ');
        var scheme = sep < 0 ? header : header[..sep];
        // A header with the scheme alone gives an empty blob, which later fails classification
        // rather than throwing here.
        var base64 = sep < 0 ? string.Empty : header[(sep + 1)..].Trim();

        if (scheme.Equals(NtlmScheme, StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning("Enrollment refused: client offered NTLM directly; this endpoint is Kerberos-only");
            return MachineAuthResult.WrongMechanism(NegotiateMechanism.Ntlm);
        }

        if (!scheme.Equals(NegotiateScheme, StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning("Enrollment refused: unsupported Authorization scheme '{Scheme}'", scheme);
            return MachineAuthResult.WrongMechanism(NegotiateMechanism.Unknown);
        }

        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            _log.LogWarning("Enrollment refused: Negotiate token was not valid base64");
            return MachineAuthResult.WrongMechanism(NegotiateMechanism.Unknown);
        }

        // The mechanism is checked in the raw token before it is handed to the OS, so an NTLM
        // token inside Negotiate is refused with no further processing.
        var mech = NegotiateTokenInspector.Classify(blob);
        if (mech != NegotiateMechanism.Kerberos)
        {
            _log.LogWarning("Enrollment refused: Negotiate token carries {Mechanism}, not Kerberos", mech);
            return MachineAuthResult.WrongMechanism(mech);
        }

        return AcceptKerberos(ctx, blob);
    }

    private MachineAuthResult AcceptKerberos(HttpContext ctx, byte[] blob)
    {
        var options = new NegotiateAuthenticationServerOptions
        {
            Package = "Kerberos", // belt and braces alongside the inspector
        };

        using var negotiate = new NegotiateAuthentication(options);

        // Only a single round is supported: ContinueNeeded and any other status other than
        // Completed are treated as failure.
        var outgoing = negotiate.GetOutgoingBlob(blob, out var status);
        if (status != NegotiateAuthenticationStatusCode.Completed)
        {
            _log.LogWarning("Enrollment refused: Kerberos exchange did not complete ({Status})", status);
            return MachineAuthResult.Failed(status.ToString());
        }

        if (!negotiate.IsAuthenticated || negotiate.RemoteIdentity is not System.Security.Principal.WindowsIdentity identity)
            return MachineAuthResult.Failed("Kerberos completed without producing a Windows identity");

        // A second mechanism check on the result, in case the package setting and the inspector
        // both let something other than Kerberos through.
        if (!string.Equals(identity.AuthenticationType, NegotiateMechanism.Kerberos.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning("Enrollment refused: authenticated with {Type}, not Kerberos", identity.AuthenticationType);
            return MachineAuthResult.WrongMechanism(NegotiateMechanism.Unknown);
        }

        if (identity.User is not { } sid)
            return MachineAuthResult.Failed("authenticated identity carried no SID");

        // Mutual auth: hand the outgoing blob back so the client can validate our side.
        if (outgoing is { Length: > 0 })
            ctx.Response.Headers.WWWAuthenticate = NegotiateScheme + " " + Convert.ToBase64String(outgoing);

        var account = identity.Name;
        _log.LogInformation("Enrollment authenticated machine {Account} (SID {Sid}) via Kerberos",
            account, sid.Value);
        return MachineAuthResult.Authenticated(sid.Value, account);
    }
}
