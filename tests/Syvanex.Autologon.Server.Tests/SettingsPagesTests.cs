/*
 * Drives the running server's Settings pages over HTTP as a signed-in admin and checks both the
 * rendered alerts and the rows written to PostgreSQL. Each test creates its own local Admin
 * through SettingsConsole.AdminAsync and works through a ConsoleSession, mostly loading a page
 * before posting to it; PostFileAsync takes its antiforgery token from that last page's HTML.
 * Results are read back either from a following GET's alerts or straight from the database with
 * the fixture's ScalarAsync, ExecuteSqlAsync and NewDbContext. All tests share one ServerFixture,
 * so they use distinct user names and row markers. DiscoveryServer serves a small OIDC discovery
 * document on loopback for the discovery check.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Server.Auth;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>
/// Through the running server's Settings pages: General, Branding,
/// Authentication, AD domains, Server log and Users. (Sign-ins are throttled 10 per 5 minutes per
/// address: each test signs in once.)
/// </summary>
public class SettingsPagesTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Saves every General field, then checks three effects: the page shows the current time in the
    /// chosen zone and date format, the GeneralSettings row holds the level and retention values,
    /// and LogRetentionService deletes by the saved server-log window.
    /// </summary>
    [Fact]
    public async Task General_SavesZoneFormatsLevelRetention_DisplayAndRetentionSweepUseThem()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-general");
        await s.GetAsync("/Settings/General");
        await s.PostAsync("/Settings/General", ("TimeZoneId", "Europe/Berlin"), ("DateFormat", "dd.MM.yyyy"),
            ("TimeFormat", "HH:mm"), ("LogLevel", "Debug"), ("ServerLogRetentionDays", "30"), ("CommandAuditRetentionDays", "400"));
        await s.GetAsync("/Settings/General");
        Assert.Contains("General settings saved.", s.Alerts);
        // Only the date part of the rendered "Now:" value is compared, using the same dd.MM.yyyy
        // pattern that was just saved.
        var berlin = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
        Assert.Contains($"Now: <span class=\"mono\">{berlin:dd.MM.yyyy}", s.Html);
        Assert.Contains("(Europe/Berlin)", s.Html);
        await using (var db = server.NewDbContext())
        {
            // SingleAsync also asserts that exactly one GeneralSettings row exists.
            var row = await db.GeneralSettings.SingleAsync();
            Assert.Equal(("Debug", 30, 400), (row.LogLevel, row.ServerLogRetentionDays, row.CommandAuditRetentionDays));
        }

        // The retention sweep reads the saved window: 40 days old goes, 10 days old stays.
        await server.ExecuteSqlAsync("INSERT INTO \"ServerLogEntries\" (\"TimestampUtc\", \"Category\", \"Message\") VALUES " +
            "(now() - interval '40 days', 0, 'retention-old'), (now() - interval '10 days', 0, 'retention-recent')");
        // A service provider holding just the EF context gives LogRetentionService its scope
        // factory, so one sweep runs in the test process against the server's database.
        await using var services = new ServiceCollection()
            .AddDbContext<AutologonDbContext>(o => o.UseNpgsql(server.ConnectionString)).BuildServiceProvider();
        await new LogRetentionService(services.GetRequiredService<IServiceScopeFactory>(), TimeProvider.System,
            NullLogger<LogRetentionService>.Instance).RunOnceAsync();
        // Filtering on the retention- prefix ignores other log rows the shared server writes; a
        // result of only 'retention-recent' proves both the deletion and the survival.
        Assert.Equal("retention-recent", await server.ScalarAsync<string>(
            "SELECT string_agg(\"Message\", ',') FROM \"ServerLogEntries\" WHERE \"Message\" LIKE 'retention-%'"));
    }

    /// <summary>
    /// Each invalid field must be refused with its own message, and no refused form may be saved.
    /// </summary>
    [Fact]
    public async Task General_RefusesUnknownZoneFormatLevelAndRetentionBelowOneDay_SavingNothing()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-general-bad");
        await s.GetAsync("/Settings/General");
        (string Field, string Value, string Error)[] cases =
        [
            ("TimeZoneId", "Mars/Olympus_Mons", "Unknown time zone."),
            ("DateFormat", "yyyyMMdd", "Unknown date format."),
            ("TimeFormat", "HHmm", "Unknown time format."),
            ("LogLevel", "Trace", "Unknown log level."),
            ("ServerLogRetentionDays", "0", "Server log retention must be at least 1 day."),
            ("CommandAuditRetentionDays", "0", "Command audit retention must be at least 1 day."),
        ];
        foreach (var (field, value, error) in cases)
        {
            // [field] = value comes last in the initializer, so it overwrites that key's valid
            // default; for example the LogLevel case posts Trace with every other field valid, so
            // the expected error can only come from that field.
            var fields = new Dictionary<string, string>
            {
                ["TimeZoneId"] = "UTC", ["DateFormat"] = "yyyy-MM-dd", ["TimeFormat"] = "HH:mm", ["LogLevel"] = "Information",
                ["ServerLogRetentionDays"] = "5", ["CommandAuditRetentionDays"] = "5", [field] = value,
            };
            // The alert is read from the post's own response here, with no following GET, unlike
            // the successful saves.
            var r = await s.PostAsync("/Settings/General", fields.Select(f => (f.Key, f.Value)).ToArray());
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);       // re-rendered in place, not redirected
            Assert.Contains(error, s.Alerts);
        }
        // Every case posts retention 5 for both windows, so any row with 5 would mean a refused
        // form was stored; other tests may have saved General settings, which is why the check
        // looks for that value rather than for any row.
        Assert.Equal(0L, await server.ScalarAsync<long>("SELECT count(*) FROM \"GeneralSettings\" WHERE \"ServerLogRetentionDays\" = 5"));
    }

    /// <summary>
    /// Follows the logo through the console and an enrolled agent: a non-PNG upload is refused, a
    /// PNG is shown inline and announced to agents by its SHA-256, and removal clears both.
    /// </summary>
    [Fact]
    public async Task Branding_PngUploadedShownAndServedToAgentsByHash_NonPngRefused_Removed()
    {
        // An enrolled agent is needed for the PollAsync calls and the api/agent/logo download
        // below.
        await TestAgent.AllowWorkgroupEnrollmentAsync(server);
        using var agent = await TestAgent.EnrollAsync(server, (await TestAgent.CreateTokenAsync(server)).Token, "SET-BRANDING");
        using var s = await SettingsConsole.AdminAsync(server, "set-branding");
        await s.GetAsync("/Settings/Branding");

        // A non-PNG upload must produce the rejection alert on the next page load.
        await SettingsConsole.PostFileAsync(s, "/Settings/Branding?handler=Upload", "LogoFile", "logo.gif", "GIF89a-not-png"u8.ToArray());
        await s.GetAsync("/Settings/Branding");
        Assert.Contains("Logo rejected: The file is not a PNG image.", s.Alerts);

        // The first eight bytes are the PNG file signature and the rest is arbitrary text, which
        // also makes the hash specific to this test.
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, .. "settings-test-logo"u8];
        // Lower-case hex SHA-256 of the exact bytes is the form expected both on the page and in
        // the agent's poll reply.
        var hash = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
        await SettingsConsole.PostFileAsync(s, "/Settings/Branding?handler=Upload", "LogoFile", "logo.png", png);
        await s.GetAsync("/Settings/Branding");
        Assert.Contains("Logo updated.", s.Alerts);
        // The page embeds the stored logo as a base64 data URI, so this shows the upload was kept
        // byte for byte.
        Assert.Contains("src=\"data:image/png;base64," + Convert.ToBase64String(png) + "\"", s.Html);
        Assert.Contains(hash, s.Html);
        // A default PollRequest is enough to read the current logo hash from the poll reply.
        Assert.Equal(hash, (await agent.PollAsync(new PollRequest())).LogoHash);
        Assert.Equal(png, await agent.Http.GetByteArrayAsync("api/agent/logo"));

        await s.PostAsync("/Settings/Branding?handler=Remove");
        await s.GetAsync("/Settings/Branding");
        Assert.Contains("Logo removed.", s.Alerts);
        // After removal the poll reports no hash, and the logo endpoint answers 404.
        Assert.Null((await agent.PollAsync(new PollRequest())).LogoHash);
        Assert.Equal(HttpStatusCode.NotFound, (await agent.Http.GetAsync("api/agent/logo")).StatusCode);
    }

    /// <summary>
    /// Manages SSO providers end to end: two are created and one renamed, and mappings are added
    /// with a provider and on its edit page, then deleted. The second provider is activated and
    /// shown on the sign-in page, the MFA flags are saved, and discovery is tried against a live
    /// and a closed address before both providers are deleted.
    /// </summary>
    [Fact]
    public async Task Authentication_ProvidersAddedEditedActivatedDeleted_MappingsMfaPolicy_DiscoveryTest()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-auth");
        // PendingMappings fields create a group-to-role mapping in the same save as the provider.
        var a = await SaveProviderAsync(s, null, "IdP Alpha", ("PendingMappings[0].IdpGroup", "console-admins"), ("PendingMappings[0].Role", "Admin"));
        Assert.Contains("console-admins", s.Html);                       // created with the provider
        var b = await SaveProviderAsync(s, null, "IdP Beta");
        await SaveProviderAsync(s, b, "IdP Beta Renamed");
        await s.PostAsync($"/Settings/Authentication/Edit?handler=AddMapping&id={b}", ("NewIdpGroup", "ops"), ("NewRole", "Users"));
        await s.GetAsync($"/Settings/Authentication/Edit?id={b}");
        Assert.Contains("Mapping added: ops → Users.", s.Alerts);
        // The mapping id is read from the database because the delete handler takes it in the
        // query string.
        var mapping = await server.ScalarAsync<Guid>("SELECT \"Id\" FROM \"GroupRoleMappings\" WHERE \"ProviderId\" = @p0", b);
        await s.PostAsync($"/Settings/Authentication/Edit?handler=DeleteMapping&id={b}&mappingId={mapping}");
        Assert.Equal(0L, await server.ScalarAsync<long>("SELECT count(*) FROM \"GroupRoleMappings\" WHERE \"ProviderId\" = @p0", b));

        await s.GetAsync("/Settings/Authentication");
        // Whitespace is collapsed so the lazy .*? can span the markup between the provider's name
        // link and its badge; the first provider saved is expected to show as active.
        Assert.Matches("IdP Alpha</a>.*?badge-good\">active", Regex.Replace(s.Html, @"\s+", " "));
        await s.PostAsync($"/Settings/Authentication?handler=Activate&id={b}");
        // A separate session with no sign-in sees the login page as anyone would, and after
        // Activate it must offer the renamed Beta provider.
        using (var anonymous = new ConsoleSession(server))
        {
            await anonymous.GetAsync("/Account/Login");
            Assert.Contains("Sign in with IdP Beta Renamed", anonymous.Html);
        }

        await s.GetAsync("/Settings/Authentication");
        await s.PostAsync("/Settings/Authentication?handler=SaveMfa", ("MfaRequired", "true"), ("MfaLocalOnly", "false"));
        // boolean::text gives 'true' or 'false', and initcap turns these into True or False, so
        // one scalar checks both flags.
        Assert.Equal("True,False", await server.ScalarAsync<string>(
            "SELECT initcap(\"MfaRequired\"::text) || ',' || initcap(\"MfaLocalOnly\"::text) FROM \"SecuritySettings\""));
        // This saves MFA as not required again, leaving the shared server that way for the other
        // tests in this class.
        await s.PostAsync("/Settings/Authentication?handler=SaveMfa", ("MfaRequired", "false"), ("MfaLocalOnly", "true"));

        // Test discovery: a loopback discovery document, then an address nothing listens on.
        using var idp = DiscoveryServer.Start(out var authority);
        // The Add page is loaded without an id before the Test post, which sends only
        // Input.Authority.
        await s.GetAsync("/Settings/Authentication/Edit");
        await s.PostAsync("/Settings/Authentication/Edit?handler=Test", ("Input.Authority", authority));
        // HtmlDecode undoes the HTML encoding of the rendered text before the plain-text
        // comparison.
        Assert.Contains($"Discovery succeeded: {authority}/.well-known/openid-configuration", WebUtility.HtmlDecode(s.Html));
        Assert.Contains($"token_endpoint: {authority}/token", WebUtility.HtmlDecode(s.Html));
        // A port just released by FreePorts has nothing listening on it, so discovery against it
        // is expected to fail.
        var closed = $"http://127.0.0.1:{SettingsConsole.FreePorts(1)[0]}";
        await s.PostAsync("/Settings/Authentication/Edit?handler=Test", ("Input.Authority", closed));
        Assert.Contains($"Discovery failed: {closed}/.well-known/openid-configuration", WebUtility.HtmlDecode(s.Html));

        await s.GetAsync("/Settings/Authentication");
        // Deleting both providers created here must leave the list empty; no other test in this
        // class adds SSO providers.
        await s.PostAsync($"/Settings/Authentication?handler=Delete&id={a}");
        await s.PostAsync($"/Settings/Authentication?handler=Delete&id={b}");
        await s.GetAsync("/Settings/Authentication");
        Assert.Contains("No SSO providers configured.", s.Html);
    }

    /// <summary>
    /// A new AD domain needs a bind password, and a test bind fails when no directory server
    /// answers. Editing without a new secret keeps the stored one, ClearBindSecret empties it, and
    /// delete removes the row.
    /// </summary>
    [Fact]
    public async Task AdDomains_SavedTestedEdited_BindSecretKeptOrCleared_Deleted()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-ad");
        await s.GetAsync("/Settings/AdDomains");
        (string, string)[] form = [("Input.Domain", "corp.example.test"), ("Input.LdapsHost", "127.0.0.1"),
            ("Input.LdapsPort", SettingsConsole.FreePorts(1)[0].ToString()), ("Input.BindUsername", "svc@corp.example.test")];
        // The first save leaves out Input.BindSecret, which a new configuration must have, so it
        // is refused with an alert.
        await s.PostAsync("/Settings/AdDomains?handler=Save", form);
        await s.GetAsync("/Settings/AdDomains");
        Assert.Contains("A bind password is required for a new domain configuration.", s.Alerts);

        await s.PostAsync("/Settings/AdDomains?handler=Save", [.. form, ("Input.BindSecret", "Bind-Secret-1")]);
        var id = await server.ScalarAsync<Guid>("SELECT \"Id\" FROM \"AdDomainConfigs\" WHERE \"Domain\" = 'corp.example.test'");
        await s.GetAsync("/Settings/AdDomains");
        // LdapsHost is loopback and LdapsPort a port nothing listens on, so the test ends in the
        // bad alert carrying some message text.
        await s.PostAsync($"/Settings/AdDomains?handler=Test&id={id}");
        await s.GetAsync("/Settings/AdDomains");
        Assert.Matches("alert alert-bad\"[^>]*id=\"adTestResult\">[^<]+", s.Html);   // no domain controller here

        // Saving with Input.Id but no BindSecret edits the row, and the protected secret must
        // still be non-empty.
        await s.PostAsync("/Settings/AdDomains?handler=Save", [.. form, ("Input.Id", id.ToString())]);
        Assert.True(await SecretLengthAsync() > 0);
        // length() gives 0 for an empty value and NULL for a missing one, which ScalarAsync turns
        // into default 0, so either form of clearing passes.
        await s.PostAsync("/Settings/AdDomains?handler=Save", [.. form, ("Input.Id", id.ToString()), ("Input.ClearBindSecret", "true")]);
        Assert.Equal(0, await SecretLengthAsync());

        await s.GetAsync("/Settings/AdDomains");
        await s.PostAsync($"/Settings/AdDomains?handler=Delete&id={id}");
        await s.GetAsync("/Settings/AdDomains");
        Assert.Contains("AD domain 'corp.example.test' deleted.", s.Alerts);
        Assert.Equal(0L, await server.ScalarAsync<long>("SELECT count(*) FROM \"AdDomainConfigs\""));

        // Captures id, so it reads the stored secret of this configuration only.
        Task<int> SecretLengthAsync() => server.ScalarAsync<int>(
            "SELECT length(\"BindSecretProtected\") FROM \"AdDomainConfigs\" WHERE \"Id\" = @p0", id);
    }

    /// <summary>
    /// Seeds 130 log rows and checks text search, the category filter and paging on the Server log
    /// page.
    /// </summary>
    [Fact]
    public async Task ServerLog_FiltersByCategoryAndText_Pages()
    {
        // g % 2 gives Category 0 to even rows and 1 to odd ones (65 each), and every tenth row
        // gets " Needle", which makes 13 rows: 10, 20, … 130.
        await server.ExecuteSqlAsync("INSERT INTO \"ServerLogEntries\" (\"TimestampUtc\", \"Category\", \"Message\") " +
            "SELECT now(), g % 2, 'log-test entry ' || g || CASE WHEN g % 10 = 0 THEN ' Needle' ELSE '' END FROM generate_series(1, 130) g");
        using var s = await SettingsConsole.AdminAsync(server, "set-log");

        // All rows share one timestamp, yet page 3 must list entries 30 down to 1, so the newest
        // insert comes first; at 50 a page (the size=50 in the previous-page link), page 3 holds
        // items 101–130.
        await s.GetAsync("/Settings/ServerLog?Q=log-test&p=3");
        Assert.Contains("101–130 of 130", s.Html);
        // " Needle" is stripped before the comparison because entries 10, 20 and 30 on this page
        // carry it.
        Assert.Equal(Enumerable.Range(1, 30).Reverse().Select(i => "log-test entry " + i), Messages(s).Select(m => m.Replace(" Needle", "")));
        Assert.Contains("href=\"/Settings/ServerLog?Q=log-test&amp;p=2&amp;size=50\"", s.Html);

        // Category=AgentIdentity must match exactly the 65 odd-numbered rows, which were stored
        // with Category 1; size=20 shows the first 20 of them.
        await s.GetAsync("/Settings/ServerLog?Q=log-test&Category=AgentIdentity&size=20");
        Assert.Contains("1–20 of 65", s.Html);
        // The third word of each message is its number, and it must be odd.
        Assert.All(Messages(s), m => Assert.True(int.Parse(m.Split(' ')[2]) % 2 == 1));

        // The upper-case NEEDLE must still find all 13 marked rows, so the search ignores case,
        // and 13 rows fit on one page.
        await s.GetAsync("/Settings/ServerLog?Q=NEEDLE");
        Assert.Equal(13, Messages(s).Count);

        // Pulls the message cells out of the table HTML in page order.
        static List<string> Messages(ConsoleSession s) => Regex.Matches(s.Html, "<td>(log-test entry [^<]*)</td>")
            .Select(m => m.Groups[1].Value).ToList();
    }

    /// <summary>
    /// Creates and administers a local user, then checks that an admin cannot disable, demote,
    /// delete or reset their own account from this page.
    /// </summary>
    [Fact]
    public async Task Users_CreatedResetDisabledEnabledRoleChangedDeleted_SelfProtected()
    {
        using var s = await SettingsConsole.AdminAsync(server, "set-users");
        await s.GetAsync("/Settings/Users");
        (string, string)[] create = [("New.Username", "alice"), ("New.DisplayName", "Alice"), ("New.Email", "alice@example.test"), ("New.Role", "Users")];
        // A five-character password is under the 10-character minimum, and the next attempt shows
        // that a blank username is refused even with a valid password.
        await s.PostAsync("/Settings/Users?handler=Create", [.. create, ("New.Password", "short")]);
        await s.GetAsync("/Settings/Users");
        Assert.Contains("Password must be at least 10 characters.", s.Alerts);
        // create[1..] drops the username pair so that the blank one takes its place.
        await s.PostAsync("/Settings/Users?handler=Create", [("New.Username", ""), .. create[1..], ("New.Password", "Alice-Temp-Pass-1")]);
        await s.GetAsync("/Settings/Users");
        Assert.Contains("Username (UPN) is required.", s.Alerts);
        await s.PostAsync("/Settings/Users?handler=Create", [.. create, ("New.Password", "Alice-Temp-Pass-1")]);
        await s.GetAsync("/Settings/Users");
        Assert.Contains("Local user 'alice' created", s.Alerts);

        // This context stays open for the rest of the test; the later reads use AsNoTracking so
        // they see the server's changes rather than the entities already tracked.
        await using var db = server.NewDbContext();
        var alice = await db.AdminUsers.SingleAsync(u => u.Upn == "alice");
        var me = await db.AdminUsers.SingleAsync(u => u.Upn == "set-users");
        await s.PostAsync("/Settings/Users?handler=Reset", ("Reset.Id", alice.Id.ToString()), ("Reset.Password", "Alice-Reset-Pass-2"));
        // MFA is switched on directly in the database so that ResetMfa has something to clear.
        await server.ExecuteSqlAsync("UPDATE \"AdminUsers\" SET \"MfaEnabled\" = true, \"TotpConfirmed\" = true WHERE \"Id\" = @p0", alice.Id);
        await s.PostAsync($"/Settings/Users?handler=ResetMfa&id={alice.Id}");
        await s.PostAsync($"/Settings/Users?handler=ToggleActive&id={alice.Id}&active=false");
        Assert.False((await db.AdminUsers.AsNoTracking().SingleAsync(u => u.Id == alice.Id)).IsActive);
        await s.PostAsync($"/Settings/Users?handler=ToggleActive&id={alice.Id}&active=true");
        await s.PostAsync($"/Settings/Users?handler=SetRole&id={alice.Id}", ("role", "Admin"));
        var after = await db.AdminUsers.AsNoTracking().SingleAsync(u => u.Id == alice.Id);
        // After the reset, MFA reset, disable, enable and role change, the user must be active and
        // Admin, with MFA cleared and a password change required.
        Assert.Equal((true, AdminRole.Admin, false, false, true), (after.IsActive, after.Role, after.MfaEnabled, after.TotpConfirmed, after.MustChangePassword));
        Assert.True(PasswordHasher.Verify("Alice-Reset-Pass-2", after.PasswordHash!));

        // Yourself (and so the last admin): no disabling, demoting, deleting or resetting here.
        foreach (var (path, error) in new[]
        {
            ($"ToggleActive&id={me.Id}&active=false", "You cannot disable your own account."),
            ($"SetRole&id={me.Id}&role=Users", "You cannot remove your own Admin role."),
            ($"Delete&id={me.Id}", "You cannot delete your own account."),
        })
        {
            // These handlers take their arguments in the query string; SetRole takes role here
            // instead of as the form field used above.
            await s.PostAsync("/Settings/Users?handler=" + path);
            await s.GetAsync("/Settings/Users");
            Assert.Contains(error, s.Alerts);
        }
        // Resetting one's own password here is refused too, with an alert that points to My
        // profile.
        await s.PostAsync("/Settings/Users?handler=Reset", ("Reset.Id", me.Id.ToString()), ("Reset.Password", "Whatever-Pass-3"));
        await s.GetAsync("/Settings/Users");
        Assert.Contains("use My profile instead", s.Alerts);
        // The account must still be active and Admin after every refused attempt.
        var mine = await db.AdminUsers.AsNoTracking().SingleAsync(u => u.Id == me.Id);
        Assert.Equal((true, AdminRole.Admin), (mine.IsActive, mine.Role));

        // AnyAsync queries the database, so the still-tracked alice entity does not affect the
        // check.
        await s.PostAsync($"/Settings/Users?handler=Delete&id={alice.Id}");
        Assert.False(await db.AdminUsers.AnyAsync(u => u.Upn == "alice"));
    }

    /// <summary>Saves a provider on Settings → Authentication → Add/Edit and returns its id.</summary>
    private async Task<Guid> SaveProviderAsync(ConsoleSession s, Guid? id, string name, params (string, string)[] extra)
    {
        // Loads the Add page, or Edit when an id is given, before posting the save.
        await s.GetAsync("/Settings/Authentication/Edit" + (id is null ? "" : $"?id={id}"));
        // An empty Input.Id means a new provider. Authority is built from the name with spaces
        // removed, so "IdP Beta" gives …/IdPBeta, and the extra pairs go last.
        var r = await s.PostAsync("/Settings/Authentication/Edit?handler=Save",
        [
            ("Input.Id", id?.ToString() ?? ""), ("Input.Provider", "Okta"), ("Input.DisplayName", name),
            ("Input.Authority", "https://idp.example.test/" + name.Replace(" ", "")), ("Input.ClientId", "console"),
            ("Input.ClientSecret", "s3cret"), ("Input.Scopes", "openid profile email groups"),
            ("Input.CallbackPath", "/signin-oidc"), ("Input.SignedOutCallbackPath", "/signout-callback-oidc"), .. extra,
        ]);
        // The saved id comes from the id= value in the redirect's Location; with no header or no
        // id, Guid.Parse of an empty string throws and the test fails.
        var saved = Guid.Parse(Regex.Match(ConsoleSession.Location(r) ?? "", "id=([0-9a-f-]{36})").Groups[1].Value);
        await s.GetAsync($"/Settings/Authentication/Edit?id={saved}");
        Assert.Contains("Provider saved.", s.Alerts);
        return saved;
    }
}

/// <summary>Helpers for the Settings tests on top of <see cref="ConsoleSession"/>.</summary>
internal static class SettingsConsole
{
    /// <summary>A new local Admin (no forced password change), signed in.</summary>
    public static async Task<ConsoleSession> AdminAsync(ServerFixture server, string name)
    {
        // The user is created directly with the Admin role and a fixed password, then signs in
        // through the form; the sign-in must redirect to / and not to another step.
        await ConsoleSession.CreateUserAsync(server, name, "Settings-Pass-1!", AdminRole.Admin);
        var s = new ConsoleSession(server);
        Assert.Equal("/", ConsoleSession.Location(await s.SignInAsync(name, "Settings-Pass-1!")));
        return s;
    }

    /// <summary>The session's own HttpClient (its cookies), for requests ConsoleSession has no method for.</summary>
    public static HttpClient Http(ConsoleSession s) =>
        (HttpClient)typeof(ConsoleSession).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(s)!;

    /// <summary>A multipart form post (file upload) with the last page's antiforgery token.</summary>
    public static async Task<HttpResponseMessage> PostFileAsync(ConsoleSession s, string path, string field, string fileName, byte[] bytes,
        params (string Name, string Value)[] fields)
    {
        // The token comes from the csrf-token meta tag of the last loaded page and is sent as the
        // __RequestVerificationToken part.
        var form = new MultipartFormDataContent
        {
            { new StringContent(Regex.Match(s.Html, "name=\"csrf-token\" content=\"([^\"]+)\"").Groups[1].Value), "__RequestVerificationToken" },
            { new ByteArrayContent(bytes), field, fileName },
        };
        // Extra fields are added as plain text parts after the file.
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        // The post goes through the session's own client, so its sign-in cookies go with the
        // upload.
        return await Http(s).PostAsync(path, form);
    }

    /// <summary>Distinct loopback ports nothing listens on.</summary>
    public static int[] FreePorts(int count)
    {
        // Binding to port 0 lets the OS pick a free port; all listeners are started before any is
        // stopped, so the ports returned are distinct.
        var listeners = Enumerable.Range(0, count).Select(_ => new TcpListener(IPAddress.Loopback, 0)).ToList();
        listeners.ForEach(l => l.Start());
        var ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
        listeners.ForEach(l => l.Stop());
        return ports;
    }
}

/// <summary>A loopback OIDC discovery document, for the Test discovery button.</summary>
internal sealed class DiscoveryServer : IDisposable
{
    /// <summary>
    /// Answers only the discovery path with JSON; any other path gets a 404.
    /// </summary>
    private readonly HttpListener _listener = new();

    public static DiscoveryServer Start(out string authority)
    {
        var d = new DiscoveryServer();
        authority = $"http://127.0.0.1:{SettingsConsole.FreePorts(1)[0]}";
        // authority has no trailing slash, and the listener prefix needs one.
        d._listener.Prefixes.Add(authority + "/");
        d._listener.Start();
        var issuer = authority;
        // Serves requests in the background until Dispose closes the listener; GetContextAsync
        // then throws and the loop returns.
        _ = Task.Run(async () =>
        {
            while (d._listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await d._listener.GetContextAsync(); } catch { return; }
                // The $$ raw string makes {{issuer}} the interpolation, so the JSON braces stay
                // literal; every endpoint is built under the issuer.
                var body = Encoding.UTF8.GetBytes($$"""{"issuer":"{{issuer}}","authorization_endpoint":"{{issuer}}/authorize","token_endpoint":"{{issuer}}/token","jwks_uri":"{{issuer}}/jwks"}""");
                // Other paths get status 404 but the same JSON body.
                ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath == "/.well-known/openid-configuration" ? 200 : 404;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return d;
    }

    /// <summary>
    /// Closing the listener also ends the background loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
