/*
 * Drives TOTP multi-factor sign-in through ConsoleSession, which keeps cookies, sends the last
 * page's antiforgery token and computes codes with ConsoleSession.TotpCode. The first test enrols
 * on the Profile page by reading the secret out of the HTML, confirms it, then checks that sign-in
 * stops at /Account/Mfa until a right code is posted, and that disabling MFA restores direct
 * sign-in. The second test enrols straight through LocalAccountService on the database and checks
 * that a code accepted at one sign-in is refused at the next.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>TOTP multi-factor sign-in through the running server's console pages.</summary>
public class ConsoleTotpTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task TotpSetUpOnProfile_ThenSignInAsksForTheCode_WrongCodeRefused_ThenDisabled()
    {
        await ConsoleSession.CreateUserAsync(server, "tina", "Tina-Password-1", AdminRole.Users);
        using var s = new ConsoleSession(server);
        await s.SignInAsync("tina", "Tina-Password-1");
        await s.GetAsync("/Account/Profile");
        await s.PostAsync("/Account/Profile?handler=SetupMfa");
        await s.GetAsync("/Account/Profile");
        Assert.Contains("src=\"data:image/png;base64,", s.Html);
        // The secret is the text of the mono code element made only of A–Z and 2–7, the alphabet
        // TotpCode decodes.
        var secret = Regex.Match(s.Html, "<code class=\"mono\"[^>]*>([A-Z2-7]+)</code>").Groups[1].Value;
        await s.PostAsync("/Account/Profile?handler=ConfirmMfa", ("MfaCode", ConsoleSession.TotpCode(secret)));
        await s.GetAsync("/Account/Profile");
        Assert.Contains("Multi-factor authentication is now enabled.", s.Alerts);
        await s.PostAsync("/Account/Logout");

        Assert.Equal("/Account/Mfa", ConsoleSession.Location(await s.SignInAsync("tina", "Tina-Password-1")));
        // While only the password step is done, other console pages send the session back to
        // /Account/Mfa as well.
        Assert.Equal("/Account/Mfa", ConsoleSession.Location(await s.GetAsync("/Fleet")));
        await s.GetAsync("/Account/Mfa");
        // A fixed code is posted as the wrong one; the page re-renders with an alert instead of
        // redirecting.
        await s.PostAsync("/Account/Mfa", ("Code", "000000"));
        Assert.Contains("Incorrect or expired code.", s.Alerts);
        Assert.Equal("/", ConsoleSession.Location(await s.PostAsync("/Account/Mfa", ("Code", ConsoleSession.TotpCode(secret)))));
        Assert.Equal(HttpStatusCode.OK, (await s.GetAsync("/Fleet")).StatusCode);

        await s.GetAsync("/Account/Profile");
        await s.PostAsync("/Account/Profile?handler=DisableMfa");
        await s.PostAsync("/Account/Logout");
        // With MFA disabled, the same sign-in goes straight to the root again.
        Assert.Equal("/", ConsoleSession.Location(await s.SignInAsync("tina", "Tina-Password-1")));
    }

    [Fact]
    public async Task ACodeAcceptedAtSignInIsRefusedWhenReplayed()
    {
        await ConsoleSession.CreateUserAsync(server, "ray", "Ray-Password-1", AdminRole.Users);
        string secret;
        await using (var db = server.NewDbContext())
        {
            var accounts = new LocalAccountService(db, NullLogger<LocalAccountService>.Instance);
            var id = (await db.AdminUsers.SingleAsync(u => u.Upn == "ray")).Id;
            // Enrolment and confirmation happen here without the console, so this test's session
            // only meets the MFA step at sign-in.
            secret = (await accounts.BeginTotpEnrollmentAsync(id, "test"))!.Value.secret;
            Assert.True(await accounts.ConfirmTotpAsync(id, ConsoleSession.TotpCode(secret)));
        }
        // Computed once so that both sign-ins post the identical code.
        var code = ConsoleSession.TotpCode(secret);

        using var s = new ConsoleSession(server);
        await s.SignInAsync("ray", "Ray-Password-1");
        await s.GetAsync("/Account/Mfa");
        Assert.Equal("/", ConsoleSession.Location(await s.PostAsync("/Account/Mfa", ("Code", code))));
        await s.GetAsync("/");
        await s.PostAsync("/Account/Logout");

        await s.SignInAsync("ray", "Ray-Password-1");
        await s.GetAsync("/Account/Mfa");
        // The replayed code gets an OK page with the alert rather than a redirect to the root.
        Assert.Equal(HttpStatusCode.OK, (await s.PostAsync("/Account/Mfa", ("Code", code))).StatusCode);
        Assert.Contains("Incorrect or expired code.", s.Alerts);
    }
}
