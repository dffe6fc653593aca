/*
 * Tests forced MFA enrolment and passkey registration and sign-in through the console pages, with
 * a software authenticator in place of a browser. The passkey test takes the rp id, user handle
 * and challenge from the server's options JSON. It builds authenticator data and clientDataJSON
 * from them and signs the assertion with its own P-256 key. The helpers at the end assemble the
 * WebAuthn byte formats: base64url text, clientDataJSON, authenticator data with an optional COSE
 * key, and a "none" attestation object.
 */
using System.Formats.Cbor;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>
/// Forced MFA enrolment (Authentication → Require MFA) and passkeys, through the running
/// server's console pages. The passkey is made by a software authenticator here (a P-256 key, "none"
/// attestation), standing in for the browser and device.
/// </summary>
public class ConsoleMfaEnrolmentTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task RequiredMfaKeepsTheUserOnProfile_EvenAfterAProfileUpdate_UntilTotpIsEnrolled()
    {
        await ConsoleSession.CreateUserAsync(server, "mona", "Mona-Password-1", AdminRole.Users);
        // The requirement is saved in the shared database, so the finally block clears it again
        // for the fixture's other tests.
        await SetMfaRequiredAsync(true);
        try
        {
            using var s = new ConsoleSession(server);
            // With MFA required and none enrolled, sign-in redirects to the profile page.
            Assert.Equal("/Account/Profile", ConsoleSession.Location(await s.SignInAsync("mona", "Mona-Password-1")));
            await s.GetAsync("/Account/Profile");
            Assert.Contains("Multi-factor authentication is required.", s.Alerts);

            // Saving the profile re-issues the cookie; the enrolment is still forced.
            await s.PostAsync("/Account/Profile?handler=UpdateProfile", ("DisplayName", "Mona"), ("Email", "mona@example.test"));
            Assert.Equal("/Account/Profile", ConsoleSession.Location(await s.GetAsync("/Fleet")));

            await s.GetAsync("/Account/Profile");
            await s.PostAsync("/Account/Profile?handler=SetupMfa");
            await s.GetAsync("/Account/Profile");
            // The TOTP secret is the base32 text ([A-Z2-7]) shown in a mono code element;
            // confirming a code computed from it ends the forced enrolment.
            var secret = Regex.Match(s.Html, "<code class=\"mono\"[^>]*>([A-Z2-7]+)</code>").Groups[1].Value;
            await s.PostAsync("/Account/Profile?handler=ConfirmMfa", ("MfaCode", ConsoleSession.TotpCode(secret)));
            Assert.Equal(HttpStatusCode.OK, (await s.GetAsync("/Fleet")).StatusCode);
        }
        finally { await SetMfaRequiredAsync(false); }
    }

    [Fact]
    public async Task PasskeyRegisteredOnProfile_SignsInAtMfa_ThenDeleted()
    {
        await ConsoleSession.CreateUserAsync(server, "kim", "Kim-Password-1", AdminRole.Users);
        // clientDataJSON carries this origin, which has to be the server's own HTTPS address.
        var origin = $"https://127.0.0.1:{server.HttpsPort}";
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var credentialId = RandomNumberGenerator.GetBytes(16);

        using var s = new ConsoleSession(server);
        await s.SignInAsync("kim", "Kim-Password-1");
        await s.GetAsync("/Account/Profile");
        await s.PostJsonAsync("/Account/Profile?handler=PasskeyOptions", "");
        var create = JsonDocument.Parse(s.Body).RootElement;
        var rpId = create.GetProperty("rp").GetProperty("id").GetString()!;
        var userHandle = create.GetProperty("user").GetProperty("id").GetString()!;
        var p = key.ExportParameters(false);
        var registration = new
        {
            attestation = new
            {
                id = B64Url(credentialId), rawId = B64Url(credentialId), type = "public-key",
                response = new
                {
                    attestationObject = B64Url(AttestationObject(AuthData(rpId, 0x41, 0, credentialId, p))),
                    clientDataJSON = B64Url(ClientData("webauthn.create", create.GetProperty("challenge").GetString()!, origin)),
                    transports = Array.Empty<string>(),
                },
                clientExtensionResults = new { },
            },
            nickname = "Test key",
        };
        var registered = await s.PostJsonAsync("/Account/Profile?handler=PasskeyRegister", JsonSerializer.Serialize(registration));
        Assert.True(registered.IsSuccessStatusCode, s.Body);
        await s.GetAsync("/Account/Profile");
        Assert.Contains("Test key", s.Html);
        await s.PostAsync("/Account/Logout");

        // Once a passkey exists, password sign-in goes on to the MFA page, which offers it.
        Assert.Equal("/Account/Mfa", ConsoleSession.Location(await s.SignInAsync("kim", "Kim-Password-1")));
        await s.GetAsync("/Account/Mfa");
        Assert.Contains("Use a passkey", s.Html);
        await s.PostJsonAsync("/Account/Mfa?handler=PasskeyAssertionOptions", "");
        var get = JsonDocument.Parse(s.Body).RootElement;
        // For the assertion, only the user-present flag is set, and the counter (1) is above the 0
        // from registration.
        var authData = AuthData(rpId, 0x01, 1);
        var clientData = ClientData("webauthn.get", get.GetProperty("challenge").GetString()!, origin);
        var assertion = new
        {
            id = B64Url(credentialId), rawId = B64Url(credentialId), type = "public-key",
            response = new
            {
                authenticatorData = B64Url(authData),
                clientDataJSON = B64Url(clientData),
                signature = B64Url(key.SignData([.. authData, .. SHA256.HashData(clientData)], HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence)),
                userHandle,
            },
            clientExtensionResults = new { },
        };
        var signedIn = await s.PostJsonAsync("/Account/Mfa?handler=PasskeyAssertionComplete", JsonSerializer.Serialize(assertion));
        Assert.True(signedIn.IsSuccessStatusCode, s.Body);
        Assert.Equal("/", JsonDocument.Parse(s.Body).RootElement.GetProperty("redirect").GetString());
        Assert.Equal(HttpStatusCode.OK, (await s.GetAsync("/Account/Profile")).StatusCode);

        // The delete URL comes from the passkey's form action; HtmlDecode turns &amp; back into &
        // before posting.
        var deleteUrl = Regex.Match(s.Html, "action=\"(/Account/Profile\\?id=[0-9a-f-]{36}&amp;handler=DeletePasskey)\"").Groups[1].Value;
        await s.PostAsync(WebUtility.HtmlDecode(deleteUrl));
        await s.GetAsync("/Account/Profile");
        Assert.Contains("Passkey removed.", s.Alerts);
        Assert.DoesNotContain("Test key", s.Html);
    }

    private async Task SetMfaRequiredAsync(bool required)
    {
        await using var db = server.NewDbContext();
        // Saves the MFA requirement through the same service the settings use, with mfaLocalOnly
        // set to true.
        await new SecuritySettingsService(db).SaveMfaAsync(required, mfaLocalOnly: true, "test");
    }

    /// <summary>
    /// base64url: the base64 alphabet with - and _ and the trailing padding removed.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] ClientData(string type, string challenge, string origin) =>
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type, challenge, origin, crossOrigin = false }));

    /// <summary>Authenticator data: RP id hash, flags, counter and, when registering, the credential and its COSE key.</summary>
    private static byte[] AuthData(string rpId, byte flags, uint counter, byte[]? credentialId = null, ECParameters? key = null)
    {
        // Starts with the 32-byte SHA-256 of the rp id, then the flags byte. The counter's bytes
        // are reversed so it is written most significant byte first.
        var data = new List<byte>(SHA256.HashData(Encoding.UTF8.GetBytes(rpId))) { flags };
        data.AddRange(BitConverter.GetBytes(counter).Reverse());
        // Without a credential id and key, the data ends after the counter, which is the form an
        // assertion uses.
        if (credentialId is null || key is not { } k) return [.. data];
        data.AddRange(new byte[16]);                                   // AAGUID
        // The credential id length comes as two bytes, high byte first; 16 gives 0x00 0x10.
        data.AddRange(new[] { (byte)(credentialId.Length >> 8), (byte)credentialId.Length });
        data.AddRange(credentialId);
        var cose = new CborWriter();
        // A COSE EC2 public key as a five-entry map: kty, alg, crv and the x and y coordinates of
        // the public point.
        cose.WriteStartMap(5);
        cose.WriteInt32(1); cose.WriteInt32(2);                        // kty: EC2
        cose.WriteInt32(3); cose.WriteInt32(-7);                       // alg: ES256
        cose.WriteInt32(-1); cose.WriteInt32(1);                       // crv: P-256
        cose.WriteInt32(-2); cose.WriteByteString(k.Q.X!);
        cose.WriteInt32(-3); cose.WriteByteString(k.Q.Y!);
        cose.WriteEndMap();
        data.AddRange(cose.Encode());
        return [.. data];
    }

    private static byte[] AttestationObject(byte[] authData)
    {
        var w = new CborWriter();
        // A "none" attestation: the format name, an empty statement map and the authenticator
        // data.
        w.WriteStartMap(3);
        w.WriteTextString("fmt"); w.WriteTextString("none");
        w.WriteTextString("attStmt"); w.WriteStartMap(0); w.WriteEndMap();
        w.WriteTextString("authData"); w.WriteByteString(authData);
        w.WriteEndMap();
        return w.Encode();
    }
}
