/*
 * Drives the Security settings page of the class's shared server through an admin console session.
 * Each save posts a whole form built by Form, so every field is set and any field a test does not
 * name falls back to its default. The tests cover the per-address sign-in rate limit from
 * throttling to unblocking, the password rules on user creation and on the profile's password
 * change, the workgroup enrollment switch as the agent enrollment API sees it, and the values Save
 * refuses. Tests that change a setting save the defaults again before they finish, so the other
 * tests on the same server start from them.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>Settings → Security through the running server (its own server, as it throttles
/// this machine's sign-ins).</summary>
public class SettingsSecurityTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task LoginRateLimit_ThrottlesAnAddressOverTheLimit_UntilItIsUnblocked()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-ratelimit");
        await s.GetAsync("/Settings/Security");
        // With a limit of 3 and the default 5-minute window, the fourth sign-in from one address
        // inside the window is the first one refused.
        await s.PostAsync("/Settings/Security?handler=Save", Form(("LoginRateLimitMaxAttempts", "3")));
        await s.GetAsync("/Settings/Security");
        Assert.Contains("Security settings saved.", s.Alerts);
        // The first address cell of the rate-limit table. The admin session's own sign-in put this
        // machine's address there, and the guessing session below signs in from that same address.
        var ip = Regex.Match(s.Html, "<td class=\"mono\">([^<]+)</td>").Groups[1].Value;   // counted by the sign-in above
        // Clears that earlier sign-in from the window, so the guesser's count starts at 0 and the
        // fourth attempt, not the third, crosses the limit.
        await s.PostAsync("/Settings/Security?handler=UnblockIp", ("ip", ip));
        Assert.Contains($"Cleared the rate-limit window for {ip}.", s.Alerts);

        using var guesser = new ConsoleSession(server);
        // Attempts 1 to 3 stay within the limit and get the ordinary 200 login page.
        for (var i = 1; i <= 3; i++)
            Assert.Equal(HttpStatusCode.OK, (await guesser.SignInAsync(ServerFixture.AdminUpn, "wrong-password-" + i)).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await guesser.SignInAsync(ServerFixture.AdminUpn, "wrong-password-4")).StatusCode);
        Assert.Contains("Too many sign-in attempts", guesser.Alerts);
        await s.GetAsync("/Settings/Security");
        // The table shows 4 attempts because the refused attempt is counted too, and the address
        // is marked blocked.
        Assert.Matches($"{Regex.Escape(ip)}</td>\\s*<td>4</td>\\s*<td>\\s*<span class=\"badge badge-bad\">blocked", s.Html);

        // After another unblock, a fifth wrong password is checked as credentials again and gets
        // the invalid-credentials answer instead of 429.
        await s.PostAsync("/Settings/Security?handler=UnblockIp", ("ip", ip));
        Assert.Equal(HttpStatusCode.OK, (await guesser.SignInAsync(ServerFixture.AdminUpn, "wrong-password-5")).StatusCode);
        Assert.Contains("Invalid username or password.", guesser.Alerts);
        // Restores the default limit of 10 for the other tests on this server.
        await s.PostAsync("/Settings/Security?handler=Save", Form());
    }

    [Fact]
    public async Task PasswordRules_WeakPasswordRefusedOnUsersAndProfile()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-pwrules");
        await s.GetAsync("/Settings/Security");
        await s.PostAsync("/Settings/Security?handler=Save", Form(("PasswordMinLength", "14"),
            ("PasswordRequireUpperAndLower", "true"), ("PasswordRequireDigit", "true"), ("PasswordRequireSymbol", "true")));

        await s.GetAsync("/Settings/Users");
        // 'all-lowercase-123' is 17 characters long and has digits and a symbol, so only the
        // upper-and-lower rule refuses it.
        await s.PostAsync("/Settings/Users?handler=Create", ("New.Username", "weakling"), ("New.Role", "Users"), ("New.Password", "all-lowercase-123"));
        await s.GetAsync("/Settings/Users");
        Assert.Contains("Password must contain both uppercase and lowercase letters.", s.Alerts);

        await s.GetAsync("/Account/Profile");
        // Each password breaks one rule only: 'Short-Pass-1' has every character class but just 12
        // characters, and 'No-Digits-Here-At-All' has 21 characters but no digit.
        foreach (var (weak, error) in new[] { ("Short-Pass-1", "at least 14 characters"), ("No-Digits-Here-At-All", "digit") })
        {
            await s.PostAsync("/Account/Profile?handler=ChangePassword", ("CurrentPassword", "Settings-Pass-1!"),
                ("NewPassword", weak), ("ConfirmPassword", weak));
            await s.GetAsync("/Account/Profile");
            Assert.Contains(error, s.Alerts);
        }
        // 20 characters with upper and lower case, a digit and a symbol, so all four rules pass.
        await s.PostAsync("/Account/Profile?handler=ChangePassword", ("CurrentPassword", "Settings-Pass-1!"),
            ("NewPassword", "Strong-Enough-Pass-9"), ("ConfirmPassword", "Strong-Enough-Pass-9"));
        await s.GetAsync("/Account/Profile");
        Assert.Contains("Password changed.", s.Alerts);
        await s.PostAsync("/Settings/Security?handler=Save", Form());
    }

    [Fact]
    public async Task WorkgroupEnrollmentSwitch_IsFollowedByTheAgentApi()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-workgroup");
        var token = (await TestAgent.CreateTokenAsync(server)).Token;
        await s.GetAsync("/Settings/Security");
        // With workgroup enrollment off, an enrollment that carries only the token and no Windows
        // authentication is answered 401 with a single Negotiate challenge.
        await s.PostAsync("/Settings/Security?handler=Save", Form(("AllowWorkgroupEnrollment", "false")));
        using (var refused = await TestAgent.PostEnrollAsync(server, token, "SET-WORKGROUP", TestAgent.Csr(RSA.Create(2048))))
        {
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal("Negotiate", refused.Headers.WwwAuthenticate.Single().Scheme);
        }

        // Turning the switch back on, which is also its default, lets the same token enroll, and
        // the agent gets a non-empty id.
        await s.PostAsync("/Settings/Security?handler=Save", Form(("AllowWorkgroupEnrollment", "true")));
        using var agent = await TestAgent.EnrollAsync(server, token, "SET-WORKGROUP");
        Assert.NotEqual(Guid.Empty, agent.Id);
    }

    [Fact]
    public async Task Save_RefusesCountsBelowOneShortMinimumLengthAndBadProxyAddresses()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-security-bad");
        await s.GetAsync("/Settings/Security");
        // Each case changes one field from the defaults. The proxy list mixes a valid address with
        // a hostname, and only the hostname is named in the error.
        foreach (var (field, value, error) in new[]
        {
            ("MaxFailedAttempts", "0", "attempt counts and windows must be at least 1"),
            ("LoginRateLimitWindowMinutes", "0", "attempt counts and windows must be at least 1"),
            ("PasswordMinLength", "5", "minimum password length must be at least 6"),
            ("TrustedProxyIps", "10.0.0.1, proxy.example.test", "'proxy.example.test' under Trusted reverse proxy IPs isn't a valid IP address."),
        })
        {
            // A refused save answers 200 with the page re-rendered rather than a redirect, so the
            // error and the typed value are in this response.
            Assert.Equal(HttpStatusCode.OK, (await s.PostAsync("/Settings/Security?handler=Save", Form((field, value)))).StatusCode);
            Assert.Contains(error, s.Alerts);
            Assert.Contains($"value=\"{value}\"", s.Html);      // re-rendered with what was typed
        }
        // PasswordMinLength 5 was never stored, so the refused save wrote nothing.
        Assert.Equal(0L, await server.ScalarAsync<long>("SELECT count(*) FROM \"SecuritySettings\" WHERE \"PasswordMinLength\" = 5"));
    }

    /// <summary>The Security form with its default values, some replaced.</summary>
    private static (string, string)[] Form(params (string Name, string Value)[] changes)
    {
        var form = new Dictionary<string, string>
        {
            ["LockoutEnabled"] = "true", ["MaxFailedAttempts"] = "5", ["LockoutDurationMinutes"] = "15",
            ["LoginRateLimitEnabled"] = "true", ["LoginRateLimitMaxAttempts"] = "10", ["LoginRateLimitWindowMinutes"] = "5",
            ["TrustedProxyIps"] = "", ["PasswordMinLength"] = "10", ["AllowWorkgroupEnrollment"] = "true",
        };
        // Replaces a default by name; a name that is not among the defaults is added as an extra
        // field.
        foreach (var (name, value) in changes) form[name] = value;
        return form.Select(f => (f.Key, f.Value)).ToArray();
    }
}
