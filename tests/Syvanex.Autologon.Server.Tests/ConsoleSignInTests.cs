using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>
/// Through the running server's console: local sign-in, forced password change,
/// lockout, sign-out, the Users role refused on admin pages, and the profile. (The server throttles
/// sign-in posts per address, 10 per 5 minutes: this class stays under that.)
/// </summary>
public class ConsoleSignInTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task BootstrapAdminSignsIn_MustChangePassword_ThenUsesConsole_AndSignsOut()
    {
        using var s = new ConsoleSession(server);
        Assert.Equal("/Account/Profile", ConsoleSession.Location(await s.SignInAsync(ServerFixture.AdminUpn, server.AdminPassword)));
        Assert.Equal("/Account/Profile", ConsoleSession.Location(await s.GetAsync("/Fleet")));

        await s.GetAsync("/Account/Profile");
        Assert.Contains("choose a new password", s.Html);
        await s.PostAsync("/Account/Profile?handler=ChangePassword", ("CurrentPassword", server.AdminPassword),
            ("NewPassword", "Changed-Admin-Pass-1"), ("ConfirmPassword", "Changed-Admin-Pass-1"));
        await s.GetAsync("/Account/Profile");
        Assert.Contains("Password changed.", s.Alerts);

        Assert.Equal(HttpStatusCode.OK, (await s.GetAsync("/")).StatusCode);
        Assert.Contains("Fleet overview", s.Html);
        Assert.Contains("href=\"/Settings\"", s.Html);          // admin-only navigation

        Assert.Equal("/Account/Login", ConsoleSession.Location(await s.PostAsync("/Account/Logout")));
        Assert.StartsWith("/Account/Login", ConsoleSession.Location(await s.GetAsync("/")));
    }

    [Fact]
    public async Task FiveWrongPasswordsLockTheAccount_RightPasswordThenRefused()
    {
        await ConsoleSession.CreateUserAsync(server, "locky", "Locky-Pass-123", AdminRole.Users);
        using var s = new ConsoleSession(server);
        for (var i = 1; i <= 4; i++)
        {
            await s.SignInAsync("locky", "wrong-password-" + i);
            Assert.Contains("Invalid username or password.", s.Alerts);
        }
        await s.SignInAsync("locky", "wrong-password-5");
        Assert.Contains("temporarily locked", s.Alerts);

        var right = await s.SignInAsync("locky", "Locky-Pass-123");
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
        Assert.Contains("temporarily locked", s.Alerts);
    }

    [Fact]
    public async Task UsersRoleGetsAccessDeniedOnAdminPages_ButOperatesTheFleet()
    {
        await ConsoleSession.CreateUserAsync(server, "operator", "Operator-Pass-1", AdminRole.Users);
        using var s = new ConsoleSession(server);
        Assert.Equal("/", ConsoleSession.Location(await s.SignInAsync("operator", "Operator-Pass-1")));

        foreach (var page in new[] { "/Settings/General", "/Settings/Users", "/License", "/Tokens" })
            Assert.StartsWith("/Account/AccessDenied", ConsoleSession.Location(await s.GetAsync(page)));
        await s.GetAsync("/Account/AccessDenied");
        Assert.Contains("Access denied", s.Html);

        Assert.Equal(HttpStatusCode.OK, (await s.GetAsync("/Fleet")).StatusCode);
        Assert.DoesNotContain("href=\"/Settings\"", s.Html);
    }

    [Fact]
    public async Task ProfileUpdatesNameAndEmail_AndChangesPasswordOnlyWithTheCurrentOne()
    {
        await ConsoleSession.CreateUserAsync(server, "pat", "Pat-Password-1", AdminRole.Users);
        using var s = new ConsoleSession(server);
        await s.SignInAsync("pat", "Pat-Password-1");
        await s.GetAsync("/Account/Profile");
        await s.PostAsync("/Account/Profile?handler=UpdateProfile", ("DisplayName", "Pat Smith"), ("Email", "pat@example.test"));
        await s.GetAsync("/Account/Profile");
        Assert.Contains("Profile updated.", s.Alerts);
        Assert.Contains("value=\"pat@example.test\"", s.Html);
        Assert.Contains(">Pat Smith</a>", s.Html);            // the re-issued cookie names the user in the top bar

        await s.PostAsync("/Account/Profile?handler=ChangePassword", ("CurrentPassword", "not-the-password-1"),
            ("NewPassword", "Pat-Password-2"), ("ConfirmPassword", "Pat-Password-2"));
        await s.GetAsync("/Account/Profile");
        Assert.DoesNotContain("Password changed.", s.Alerts);
        await s.PostAsync("/Account/Profile?handler=ChangePassword", ("CurrentPassword", "Pat-Password-1"),
            ("NewPassword", "Pat-Password-2"), ("ConfirmPassword", "Pat-Password-2"));
        await s.GetAsync("/Account/Profile");
        Assert.Contains("Password changed.", s.Alerts);
    }
}

/// <summary>
/// A console user's browser for tests: keeps cookies, follows no redirect, and sends the antiforgery token
/// of the last page it loaded (as a form field, or the X-CSRF-TOKEN header for script requests).
/// </summary>
public sealed class ConsoleSession : IDisposable
{
    private readonly HttpClient _http;

    public ConsoleSession(ServerFixture server)
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
            AllowAutoRedirect = false,
            CookieContainer = new CookieContainer(),
        };
        _http = new HttpClient(handler) { BaseAddress = server.HttpsUri, Timeout = TimeSpan.FromSeconds(30) };
    }

    public string Html { get; private set; } = "";

    /// <summary>The text of the page's alert boxes.</summary>
    public string Alerts => string.Join(" | ", Regex.Matches(Html, "class=\"alert[^\"]*\"[^>]*>([^<]*)")
        .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value.Trim())));

    private string Token => Regex.Match(Html, "name=\"csrf-token\" content=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>Where a redirect points, as a local path and query.</summary>
    public static string? Location(HttpResponseMessage r) =>
        r.Headers.Location is not { } l ? null : l.IsAbsoluteUri ? l.PathAndQuery : l.OriginalString;

    public async Task<HttpResponseMessage> GetAsync(string path) => await Keep(await _http.GetAsync(path));

    public async Task<HttpResponseMessage> PostAsync(string path, params (string Name, string Value)[] fields)
    {
        var form = fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))
            .Append(new("__RequestVerificationToken", Token));
        return await Keep(await _http.PostAsync(path, new FormUrlEncodedContent(form)));
    }

    public async Task<HttpResponseMessage> PostJsonAsync(string path, string json)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(json, new MediaTypeHeaderValue("application/json")),
        };
        req.Headers.Add("X-CSRF-TOKEN", Token);
        // Not a page: the token of the page that made the request stays in use, as in a browser.
        var r = await _http.SendAsync(req);
        Body = await r.Content.ReadAsStringAsync();
        return r;
    }

    /// <summary>The body of the last script (JSON) request.</summary>
    public string Body { get; private set; } = "";

    /// <summary>The two-step local sign-in: the username, then the password.</summary>
    public async Task<HttpResponseMessage> SignInAsync(string username, string password)
    {
        await GetAsync("/Account/Login");
        await PostAsync("/Account/Login?handler=Identify", ("Username", username));
        return await PostAsync("/Account/Login?handler=Local", ("Username", username), ("Password", password));
    }

    /// <summary>A local account made through the server's own LocalAccountService, without a forced password change.</summary>
    public static async Task CreateUserAsync(ServerFixture server, string username, string password, AdminRole role)
    {
        await using var db = server.NewDbContext();
        var (ok, error) = await new LocalAccountService(db, NullLogger<LocalAccountService>.Instance)
            .CreateLocalAsync(username, username + "@example.test", username, role, password, mustChange: false);
        Assert.True(ok, error);
    }

    /// <summary>The RFC 6238 code (HMAC-SHA1, 30 s, 6 digits) for a base32 secret, <paramref name="stepOffset"/> steps from now.</summary>
    public static string TotpCode(string base32Secret, int stepOffset = 0)
    {
        var bits = string.Concat(base32Secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + stepOffset);
        var h = HMACSHA1.HashData(key, counter);
        var o = h[^1] & 0x0F;
        return ((BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(o)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }

    private async Task<HttpResponseMessage> Keep(HttpResponseMessage r)
    {
        var body = await r.Content.ReadAsStringAsync();
        // A redirect has no page; the last page's token stays.
        if ((int)r.StatusCode is < 300 or >= 400) Html = body;
        return r;
    }

    public void Dispose() => _http.Dispose();
}
