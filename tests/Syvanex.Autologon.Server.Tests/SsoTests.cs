/*
 * Tests the console's single-sign-on through a real server process and a separate OIDC provider
 * process, following each browser redirect by hand. SsoFixture starts the provider on a free
 * loopback port, waits for its discovery document and CA file, and starts a server that trusts
 * that CA. It then signs the local admin in, configures the provider with two group mappings and
 * keeps the provider's id for later edits. SignInAsync runs one sign-in per call with a fresh
 * client, passing the user's claims to the provider's authorize endpoint as query parameters, and
 * returns where the callback sends the browser. All tests share one server, so each uses its own
 * subject and e-mail, and a test that changes the provider or the MFA policy saves the defaults
 * again in a finally block.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>
/// The console's SSO sign-in, run against the OIDC provider stand-in (stubs/OidcProvider) through the
/// real server process: the browser's redirects are followed by hand with a cookie-keeping client.
/// </summary>
public class SsoTests(SsoFixture fx) : IClassFixture<SsoFixture>
{
    [Fact]
    public async Task AdminConfiguresStandInAsGenericProvider_DiscoveryFound_LoginOffersSso()
    {
        // The discovery test ran during the fixture's setup, and its decoded result names the
        // provider's issuer.
        Assert.Contains("Discovery succeeded", fx.DiscoveryTestResult);
        Assert.Contains("issuer: " + fx.Authority, fx.DiscoveryTestResult);
        var list = await fx.Admin.GetStringAsync("Settings/Authentication");
        // The provider is listed as Generic; the lazy match runs on to the first active badge
        // after its name.
        Assert.Matches("Stand-in IdP</a></td>\\s*<td>Generic</td>[\\s\\S]*?badge-good\">active", list);

        using var anonymous = fx.Server.CreateClient(fx.Server.HttpsUri);
        // Anonymous visitors are offered the provider by its display name.
        Assert.Contains("Sign in with Stand-in IdP", await anonymous.GetStringAsync("Account/Login"));
    }

    /// <summary>
    /// A bootstrap e-mail is trusted only when verified. Groups match mappings regardless of case,
    /// as Console-Admins gives Admin, and with several matches the highest role wins. With no match
    /// and no default role the user is refused.
    /// </summary>
    [Theory]
    [InlineData("boss@example.test", true, "", "Admin")]                       // bootstrap e-mail, verified
    [InlineData("boss@example.test", false, "", null)]                         // bootstrap e-mail, unverified
    [InlineData("ann@example.test", true, "console-users", "Users")]            // group mapping
    [InlineData("cat@example.test", true, "console-users,Console-Admins", "Admin")] // highest mapped role
    [InlineData("dan@example.test", true, "other-group", null)]                // no mapping, no default role
    public async Task SsoSignInProvisionsUserByBootstrapOrGroupMapping(string email, bool verified, string groups, string? role)
    {
        // Each case has its own subject, built from the e-mail.
        var landing = await fx.SignInAsync($"sub=sub-{email}&email={email}&email_verified={verified}&groups={groups}");

        // A refused user lands on the login page with error=denied, and an admitted one on the
        // root.
        Assert.Equal(role is null ? "/Account/Login?error=denied" : "/", landing);
        // The role is read back by e-mail as its integer value.
        if (role is not null)
            Assert.Equal(Enum.Parse<Data.Models.AdminRole>(role),
                (Data.Models.AdminRole)await fx.Server.ScalarAsync<int>("SELECT \"Role\" FROM \"AdminUsers\" WHERE \"Email\" = @p0", email));
    }

    [Fact]
    public async Task ProviderDefaultRoleProvisionsNewcomers_ExistingUserKeepsRole()
    {
        // The first sign-in provisions this user as Admin through the console-admins mapping.
        Assert.Equal("/", await fx.SignInAsync("sub=sub-fay&email=fay@example.test&groups=console-admins"));
        await fx.SaveProviderAsync(defaultRole: "Users");
        try
        {
            // A newcomer whose groups match no mapping is provisioned with the default role,
            // stored as 0.
            Assert.Equal("/", await fx.SignInAsync("sub=sub-gus&email=gus@example.test&groups=unmapped"));
            // The existing user keeps role 1, Admin, although the same groups give a newcomer only
            // Users.
            Assert.Equal("/", await fx.SignInAsync("sub=sub-fay&email=fay@example.test&groups=unmapped"));
            Assert.Equal(0, await fx.Server.ScalarAsync<int>("SELECT \"Role\" FROM \"AdminUsers\" WHERE \"Subject\" = 'sub-gus'"));
            Assert.Equal(1, await fx.Server.ScalarAsync<int>("SELECT \"Role\" FROM \"AdminUsers\" WHERE \"Subject\" = 'sub-fay'"));
        }
        finally { await fx.SaveProviderAsync(); }
    }

    [Fact]
    public async Task UnverifiedEmailDoesNotSignInAsItsExistingUser_VerifiedEmailLinks()
    {
        // The first sign-in omits email_verified and is admitted through the console-users
        // mapping.
        const string jan = "email=jan@example.test&groups=console-users";
        const string janRowSubject = "SELECT \"Subject\" FROM \"AdminUsers\" WHERE \"Upn\" = 'jan@example.test'";
        Assert.Equal("/", await fx.SignInAsync("sub=sub-jan&" + jan));

        // An unverified copy of the address under another subject still signs in, but the existing
        // row keeps its subject, so it was not linked.
        Assert.Equal("/", await fx.SignInAsync("sub=sub-jan-other&email_verified=false&" + jan));
        Assert.Equal("sub-jan", await fx.Server.ScalarAsync<string>(janRowSubject));
        // A verified address links the existing row to the new subject.
        Assert.Equal("/", await fx.SignInAsync("sub=sub-jan-new&email_verified=true&" + jan));
        Assert.Equal("sub-jan-new", await fx.Server.ScalarAsync<string>(janRowSubject));
    }

    [Fact]
    public async Task SameSubjectFromAnotherProviderIsNotItsUser()
    {
        // Matches the provisioned row only once it has been moved to the other provider id.
        const string kimRow = "SELECT \"Role\" FROM \"AdminUsers\" WHERE \"Subject\" = 'sub-kim' AND \"ProviderId\" = '00000000-0000-0000-0000-00000000000b'";
        Assert.Equal("/", await fx.SignInAsync("sub=sub-kim&email=kim@example.test&groups=console-admins"));
        // As if kim had been provisioned through another configured provider.
        await fx.Server.ExecuteSqlAsync("UPDATE \"AdminUsers\" SET \"ProviderId\" = '00000000-0000-0000-0000-00000000000b' WHERE \"Subject\" = 'sub-kim'");

        // With a default role set, an unmapped newcomer would be admitted. Even so, the same
        // subject under this provider is not let in as the other provider's user.
        await fx.SaveProviderAsync(defaultRole: "Users");
        try
        {
            Assert.NotEqual("/", await fx.SignInAsync("sub=sub-kim&email=kit@example.test&email_verified=false"));
            // The moved row keeps role 1, Admin.
            Assert.Equal(1, await fx.Server.ScalarAsync<int>(kimRow));
        }
        finally { await fx.SaveProviderAsync(); }
    }

    [Fact]
    public async Task DisabledUserIsRefused()
    {
        Assert.Equal("/", await fx.SignInAsync("sub=sub-eve&email=eve@example.test&groups=console-users"));
        // Disabled directly in the database rather than through the console.
        await fx.Server.ExecuteSqlAsync("UPDATE \"AdminUsers\" SET \"IsActive\" = false WHERE \"Subject\" = 'sub-eve'");

        // A disabled user gets error=disabled rather than denied.
        Assert.Equal("/Account/Login?error=disabled", await fx.SignInAsync("sub=sub-eve&email=eve@example.test&groups=console-users"));
    }

    [Fact]
    public async Task ProviderRequiringMfa_AdmitsOnlyMultiFactorAmrOrAcr()
    {
        const string user = "sub=sub-hal&email=hal@example.test&preferred_username=hal@example.test&groups=console-users";
        // With the provider's MFA toggle on and acr values set, amr pwd alone or a low acr is
        // refused. amr mfa, an amr list containing otp, a two-factor acr or the configured acr is
        // admitted.
        await fx.SaveProviderAsync(requireMfa: true, acrValues: "urn:example:loa:high");
        try
        {
            Assert.Equal("/Account/Login?error=denied", await fx.SignInAsync(user + "&amr=pwd"));
            Assert.Equal("/Account/Login?error=denied", await fx.SignInAsync(user + "&amr=wia&acr=urn:example:loa:low"));
            Assert.Equal("/", await fx.SignInAsync(user + "&amr=mfa"));
            Assert.Equal("/", await fx.SignInAsync(user + "&amr=pwd,otp"));
            Assert.Equal("/", await fx.SignInAsync(user + "&amr=pwd&acr=urn:okta:loa:2fa:any"));
            Assert.Equal("/", await fx.SignInAsync(user + "&amr=pwd&acr=urn:example:loa:high"));
        }
        finally { await fx.SaveProviderAsync(); }
        // With the provider restored, a password-only sign-in is admitted.
        Assert.Equal("/", await fx.SignInAsync(user + "&amr=pwd"));

        // Without the provider's toggle the console's MFA policy decides, unless it is for local accounts only.
        await fx.SaveMfaPolicyAsync(required: true, localOnly: false);
        try
        {
            // A console MFA policy for all accounts refuses the password-only SSO sign-in; scoped
            // to local accounts, the policy admits it.
            Assert.Equal("/Account/Login?error=denied", await fx.SignInAsync(user + "&amr=pwd"));
            await fx.SaveMfaPolicyAsync(required: true, localOnly: true);
            Assert.Equal("/", await fx.SignInAsync(user + "&amr=pwd"));
        }
        finally { await fx.SaveMfaPolicyAsync(required: false, localOnly: true); }
        // Three denials were logged: two under the provider's toggle and one under the console
        // policy.
        Assert.Equal(3L, await fx.Server.ScalarAsync<long>(
            "SELECT count(*) FROM \"ServerLogEntries\" WHERE \"Message\" LIKE '%DENIED%hal@example.test: MFA required%'"));
    }

    [Fact]
    public async Task ProtocolFailureIsReportedAsSuch()
    {
        // The server's client secret no longer matches the one the provider was started with, so
        // the callback fails at the protocol level.
        await fx.SaveProviderAsync(clientSecret: "not-the-secret");
        try
        {
            Assert.Equal("/Account/Login?error=protocol", await fx.SignInAsync("sub=sub-ida&email=ida@example.test&groups=console-users"));
        }
        finally { await fx.SaveProviderAsync(clientSecret: SsoFixture.ClientSecret); }
    }
}

/// <summary>
/// The OIDC provider stand-in (on a free loopback port, with its generated CA) and a server that trusts it
/// (SSL_CERT_FILE), with "boss@example.test" as a bootstrap admin; the local admin then configures the stand-in
/// on Settings → Authentication (Test discovery, Save with two group mappings - the first provider is active).
/// </summary>
public sealed class SsoFixture : IAsyncLifetime
{
    /// <summary>
    /// Given both to the provider process at start and to the provider form, so the two agree.
    /// </summary>
    public const string ClientSecret = "sso-test-secret";
    /// <summary>
    /// A temporary folder unique to this fixture, holding the provider's CA file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "autologon-sso-test-" + Guid.NewGuid().ToString("N")[..12]);
    private Process? _idp;

    public ServerFixture Server { get; private set; } = null!;
    public string Authority { get; private set; } = "";
    public HttpClient Admin { get; private set; } = null!;
    public string DiscoveryTestResult { get; private set; } = "";
    private Guid _providerId;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        // Port 0 makes the system pick a free loopback port, which is read and released for the
        // provider to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Authority = $"https://127.0.0.1:{port}";
        // The provider writes its CA certificate to this path, passed as Oidc:CaCertOut.
        var ca = Path.Combine(_dir, "ca.pem");
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Runs the provider's assembly with its URL, CA output path and client secret as
        // command-line configuration.
        foreach (var a in new[] { Path.Combine(StandInDirectory(), "OidcProvider.dll"), "--urls", Authority,
                     "--Oidc:CaCertOut=" + ca, "--Oidc:ClientSecret=" + ClientSecret })
            psi.ArgumentList.Add(a);
        _idp = Process.Start(psi)!;
        // Both streams are redirected, so they are read and discarded; an unread pipe could fill
        // up and stall the process.
        _idp.OutputDataReceived += (_, _) => { };
        _idp.ErrorDataReceived += (_, _) => { };
        _idp.BeginOutputReadLine();
        _idp.BeginErrorReadLine();

        // Any certificate is accepted while polling, since this client does not trust the
        // provider's CA.
        using (var probe = new HttpClient(new HttpClientHandler
               { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator }))
        {
            // Polls every 200 ms for up to 30 seconds until the CA file exists and discovery
            // answers with success. Connection errors mean the provider is not listening yet, and
            // an exited process or a timeout fails the fixture.
            for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
            {
                try { if (File.Exists(ca) && (await probe.GetAsync(Authority + "/.well-known/openid-configuration")).IsSuccessStatusCode) break; }
                catch (HttpRequestException) { }
                if (_idp.HasExited || DateTime.UtcNow > until) throw new InvalidOperationException("OIDC stand-in did not start");
            }
        }

        // SSL_CERT_FILE points the server's TLS trust at the provider's CA. In the other key the
        // double underscore is the nesting separator of environment-variable configuration, making
        // it index 1 of Authentication:BootstrapAdmins.
        Server = await ServerFixture.StartAsync(new Dictionary<string, string?>
        {
            ["SSL_CERT_FILE"] = ca,
            ["Authentication__BootstrapAdmins__1"] = "boss@example.test",
        });
        // Cleared so the local sign-in below ends at / instead of a password-change step.
        await Server.ExecuteSqlAsync("UPDATE \"AdminUsers\" SET \"MustChangePassword\" = false WHERE \"Upn\" = @p0", ServerFixture.AdminUpn);
        Admin = Server.CreateClient(Server.HttpsUri);
        var login = await Admin.GetStringAsync("Account/Login");
        // Sign-in takes two posts, Identify with the username and then Local with the password,
        // each carrying the antiforgery token of the page it follows.
        var step2 = await (await Admin.PostAsync("Account/Login?handler=Identify",
            Form(login, ("Username", ServerFixture.AdminUpn)))).Content.ReadAsStringAsync();
        var signedIn = await Admin.PostAsync("Account/Login?handler=Local",
            Form(step2, ("Username", ServerFixture.AdminUpn), ("Password", Server.AdminPassword)));
        Assert.Equal("/", signedIn.Headers.Location?.OriginalString);

        // Test runs discovery with the form's values and shows the result in a pre-wrap block,
        // which is read and HTML-decoded here.
        var edit = await Admin.GetStringAsync("Settings/Authentication/Edit");
        var test = await Admin.PostAsync("Settings/Authentication/Edit?handler=Test", Form(edit, ProviderFields()));
        DiscoveryTestResult = WebUtility.HtmlDecode(Regex.Match(await test.Content.ReadAsStringAsync(), "white-space:pre-wrap\">([^<]*)<").Groups[1].Value);
        // Saves with console-admins mapped to Admin and console-users to Users; the id in the
        // redirect's query is kept for later edits.
        var saved = await Admin.PostAsync("Settings/Authentication/Edit?handler=Save", Form(edit, [.. ProviderFields(),
            ("PendingMappings[0].IdpGroup", "console-admins"), ("PendingMappings[0].Role", "Admin"),
            ("PendingMappings[1].IdpGroup", "console-users"), ("PendingMappings[1].Role", "Users")]));
        _providerId = Guid.Parse(Regex.Match(saved.Headers.Location!.OriginalString, "id=([0-9a-f-]+)").Groups[1].Value);
    }

    /// <summary>Saves the provider again from its Edit page, as an admin changes it.</summary>
    public async Task SaveProviderAsync(bool requireMfa = false, string defaultRole = "", string? acrValues = null, string? clientSecret = null)
    {
        // Every field is posted, so omitted arguments restore the baseline: no MFA, no default
        // role, no acr values. A null clientSecret posts an empty field, and sign-ins keep working
        // after such saves, so an empty field leaves the stored secret in place.
        var edit = await Admin.GetStringAsync($"Settings/Authentication/Edit?id={_providerId}");
        var saved = await Admin.PostAsync("Settings/Authentication/Edit?handler=Save", Form(edit, [.. ProviderFields(clientSecret),
            ("Input.Id", _providerId.ToString()), ("Input.RequireMfa", requireMfa ? "true" : "false"),
            ("Input.DefaultRole", defaultRole), ("Input.AcrValues", acrValues ?? "")]));
        // Only a redirect counts as a successful save here.
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
    }

    /// <summary>Saves the console's MFA policy on Settings → Authentication.</summary>
    public async Task SaveMfaPolicyAsync(bool required, bool localOnly)
    {
        var page = await Admin.GetStringAsync("Settings/Authentication");
        var saved = await Admin.PostAsync("Settings/Authentication?handler=SaveMfa",
            Form(page, ("MfaRequired", required ? "true" : "false"), ("MfaLocalOnly", localOnly ? "true" : "false")));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
    }

    /// <summary>Runs the browser's SSO sign-in from the Login page: the user is given to the stand-in's authorize
    /// endpoint as query parameters. Returns where the server sends the browser after the callback.</summary>
    public async Task<string> SignInAsync(string user)
    {
        // A new client per sign-in, so no cookie from an earlier sign-in is sent.
        using var http = Server.CreateClient(Server.HttpsUri);
        // Posting the Sso handler with the login page's antiforgery token starts the challenge,
        // which is answered with a redirect to the provider's authorize endpoint.
        var challenge = await http.PostAsync("Account/Login?handler=Sso", Form(await http.GetStringAsync("Account/Login")));
        var authorize = challenge.Headers.Location!.AbsoluteUri;
        Assert.StartsWith(Authority + "/authorize?", authorize);
        // The user's claims ride on the authorize URL, and the provider answers with a form to
        // post back to the server.
        var page = await (await http.GetAsync(authorize + "&" + user)).Content.ReadAsStringAsync();
        var action = WebUtility.HtmlDecode(Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value);
        // Every name-value pair on that page becomes a callback field, HTML-decoded like the
        // action URL.
        var fields = Regex.Matches(page, "name=\"([^\"]+)\" value=\"([^\"]*)\"")
            .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)));
        var callback = await http.PostAsync(action, new FormUrlEncodedContent(fields));
        // The callback's Location, either / or the login page with an error, is the result.
        return callback.Headers.Location!.OriginalString;
    }

    /// <summary>
    /// The fields every provider save posts; the lifecycle days here are 90 and 30.
    /// </summary>
    private (string, string)[] ProviderFields(string? clientSecret = ClientSecret) =>
    [
        ("Input.Provider", "Generic"), ("Input.DisplayName", "Stand-in IdP"), ("Input.Authority", Authority),
        ("Input.ClientId", "autologon-console"), ("Input.ClientSecret", clientSecret ?? ""),
        ("Input.Scopes", "openid profile email groups"), ("Input.CallbackPath", "/signin-oidc"),
        ("Input.SignedOutCallbackPath", "/signout-callback-oidc"),
        ("Input.DisableAfterInactiveDays", "90"), ("Input.DeleteAfterDisabledDays", "30"),
    ];

    /// <summary>The posted fields plus the antiforgery token of the page they are posted from.</summary>
    private static FormUrlEncodedContent Form(string page, params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)).Append(new(
            "__RequestVerificationToken", Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value)));

    public async Task DisposeAsync()
    {
        Admin?.Dispose();
        if (Server is not null) await Server.DisposeAsync();
        // The provider process and its children are killed only if still running.
        if (_idp is { HasExited: false }) { _idp.Kill(entireProcessTree: true); await _idp.WaitForExitAsync(); }
        _idp?.Dispose();
        // A temporary folder that cannot be deleted is left behind without failing teardown.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>stubs/OidcProvider/bin/&lt;Configuration&gt;/net10.0, found like ServerFixture finds the server.</summary>
    private static string StandInDirectory()
    {
        // From the server's configuration/framework output directory, five parents up is the root.
        // The provider's build output is looked up under the same configuration and framework
        // folder names.
        var server = new DirectoryInfo(ServerFixture.ServerDirectory);
        var root = server.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        return Path.Combine(root, "stubs", "OidcProvider", "bin", server.Parent.Name, server.Name);
    }
}
