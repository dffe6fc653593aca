/*
 * Two test classes for single-sign-on code that is called directly rather than through the running
 * server. The overage tests check how EntraGroupOverage recognises a token whose groups were left
 * out and how it asks Microsoft Graph for them. For that, an HttpMessageHandler answers in Graph's
 * place and records the request. The lifecycle tests give each test a PostgreSQL database of its
 * own: InitializeAsync migrates it, the test seeds users through the DbContext, runs one
 * UserLifecycleService pass at a time and reads the users back, and DisposeAsync drops the
 * database.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Syvanex.Autologon.Server.Auth;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>
/// Entra group overage, through its own code. Graph is a fixed cloud host, so its answer comes
/// from a handler in the HttpClient that EntraGroupOverage is given.
/// </summary>
public class SsoEntraOverageTests
{
    /// <summary>
    /// Overage is signalled by hasgroups, or by a _claim_names JSON object with a groups key. A
    /// roles key, text that isn't JSON, or an ordinary groups claim are not overage, and bad JSON
    /// gives false rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("hasgroups", "true", true)]
    [InlineData("_claim_names", "{\"groups\":\"src1\"}", true)]
    [InlineData("_claim_names", "{\"roles\":\"src1\"}", false)]
    [InlineData("_claim_names", "not json", false)]
    [InlineData("groups", "g1", false)]
    public void EntraOverageIsSignalledByHasgroupsOrAClaimNamesPointer(string type, string value, bool overage) =>
        Assert.Equal(overage, EntraGroupOverage.IsOverage(new ClaimsPrincipal(new ClaimsIdentity([new Claim(type, value)]))));

    /// <summary>
    /// The non-string 7 in the first answer is skipped, giving g1,g2. A 403, an answer without
    /// value, or too many groups give null and pass a reason to the callback.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "{\"value\":[\"g1\",\"g2\",7]}", "g1,g2", null)]
    [InlineData(HttpStatusCode.Forbidden, "{\"error\":\"Authorization_RequestDenied\"}", null, "403")]
    [InlineData(HttpStatusCode.OK, "{}", null, "no 'value'")]
    [InlineData(HttpStatusCode.OK, null, null, "more than 5000")]
    public async Task EntraOverageResolvesGroupsFromGraph(HttpStatusCode status, string? body, string? groups, string? error)
    {
        // With no body given, the answer lists MaxGroups + 1 groups, g0 up to gMaxGroups, one more
        // than ResolveAsync accepts.
        body ??= "{\"value\":[" + string.Join(",", Enumerable.Range(0, EntraGroupOverage.MaxGroups + 1).Select(i => $"\"g{i}\"")) + "]}";
        var graph = new GraphHandler(status, body);
        string? why = null;

        var resolved = await EntraGroupOverage.ResolveAsync(new HttpClient(graph), "access-token", m => why = m, default);

        Assert.Equal(groups, resolved is null ? null : string.Join(",", resolved));
        // A reason is reported exactly when an error is expected, and it contains the expected
        // text.
        Assert.Equal(error is null, why is null);
        if (error is not null) Assert.Contains(error, why);
        // Every case sends the same request: a POST to getMemberObjects with the access token as
        // bearer and securityEnabledOnly set.
        Assert.Equal("POST https://graph.microsoft.com/v1.0/me/getMemberObjects Bearer access-token {\"securityEnabledOnly\":true}", graph.Seen);
    }

    /// <summary>Answers in Graph's place and records the request it was sent.</summary>
    private sealed class GraphHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public string Seen { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Method, URI, Authorization header and body in one string for the assertion.
            Seen = $"{request.Method} {request.RequestUri} {request.Headers.Authorization} {await request.Content!.ReadAsStringAsync(ct)}";
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }
}

/// <summary>The SSO user lifecycle sweep, through its own code on a database of its own.</summary>
public class SsoLifecycleTests : IAsyncLifetime
{
    /// <summary>
    /// 12 hex digits of a new GUID, so databases from parallel or earlier runs do not collide.
    /// </summary>
    private readonly string _database = "autologon_test_" + Guid.NewGuid().ToString("N")[..12];
    private string ConnectionString => $"{ServerFixture.PgBase};Database={_database}";

    [Fact]
    public async Task LifecycleDisablesInactiveSsoUsers_DeletesLongDisabled_NeverTheLastAdmin()
    {
        var now = DateTimeOffset.UtcNow;
        // With the lifecycle on, users are disabled after 30 days without sign-in and deleted
        // after 10 days disabled; the second provider leaves the lifecycle off.
        var on = new SsoProviderConfig { Id = Guid.NewGuid(), UserLifecycleEnabled = true, DisableAfterInactiveDays = 30, DeleteAfterDisabledDays = 10 };
        var off = new SsoProviderConfig { Id = Guid.NewGuid(), DisplayName = "off" };
        await using (var db = NewDb())
        {
            db.SsoProviderConfigs.AddRange(on, off);
            // Traced against the 30/10-day provider: 31 days idle is past 30, so disabled, while 5
            // days idle stays active. No sign-in but created 40 days ago is also disabled. The
            // sole admin, idle 60 days, is kept. The local user and the other provider's user are
            // untouched. Disabled 11 days is past 10, so deleted; disabled 3 days stays disabled.
            db.AdminUsers.AddRange(
                User("stale", on.Id, lastLogin: now.AddDays(-31)),
                User("fresh", on.Id, lastLogin: now.AddDays(-5)),
                User("never", on.Id, created: now.AddDays(-40)),
                User("admin", on.Id, lastLogin: now.AddDays(-60), role: AdminRole.Admin),
                User("local", null, lastLogin: now.AddDays(-99), local: true),
                User("other", off.Id, lastLogin: now.AddDays(-99)),
                User("gone", on.Id, disabledAt: now.AddDays(-11)),
                User("lately", on.Id, disabledAt: now.AddDays(-3)));
            await db.SaveChangesAsync();
        }

        // Two users disabled and one deleted in this pass.
        Assert.Equal((2, 1), await RunLifecycleAsync());
        // Users sorts before Admin among the active users, and the deleted user no longer appears.
        Assert.Equal("fresh,local,other,admin,lately-,never-,stale-", await StatesAsync());

        // A second active admin makes the stale one no longer the last.
        await using (var db = NewDb())
        {
            db.AdminUsers.Add(User("admin2", on.Id, lastLogin: now, role: AdminRole.Admin));
            await db.SaveChangesAsync();
        }
        // With a second active admin, the idle admin is disabled. No disabled user has reached 10
        // days, so nothing is deleted.
        Assert.Equal((1, 0), await RunLifecycleAsync());
        Assert.Contains("admin-", await StatesAsync());
    }

    private async Task<(int, int)> RunLifecycleAsync()
    {
        // A provider holding only the DbContext, since the service takes a scope factory rather
        // than a context.
        await using var sp = new ServiceCollection()
            .AddDbContext<AutologonDbContext>(o => o.UseNpgsql(ConnectionString)).BuildServiceProvider();
        // The system clock is used, so the seeded dates only work relative to the time read at the
        // start of the test.
        return await new UserLifecycleService(sp.GetRequiredService<IServiceScopeFactory>(), TimeProvider.System,
            NullLogger<UserLifecycleService>.Instance).RunOnceAsync();
    }

    /// <summary>Remaining users by name ("-" marks a disabled one), active first.</summary>
    private async Task<string> StatesAsync()
    {
        await using var db = NewDb();
        var users = await db.AdminUsers.OrderByDescending(u => u.IsActive).ThenBy(u => u.Role).ThenBy(u => u.Subject).ToListAsync();
        return string.Join(",", users.Select(u => u.Subject + (u.IsActive ? "" : "-")));
    }

    /// <summary>
    /// Unless given, a user was created 100 days ago and is active; disabledAt both disables the
    /// user and dates the disabling.
    /// </summary>
    private static AdminUser User(string name, Guid? provider, DateTimeOffset? lastLogin = null, DateTimeOffset? created = null,
        DateTimeOffset? disabledAt = null, AdminRole role = AdminRole.Users, bool local = false) => new()
    {
        Id = Guid.NewGuid(), Subject = name, Upn = name + "@example.test", Email = name + "@example.test", DisplayName = name,
        Role = role, ProviderId = provider, IsLocal = local, LastLoginAt = lastLogin, CreatedAt = created ?? DateTimeOffset.UtcNow.AddDays(-100),
        IsActive = disabledAt is null, DisabledAtUtc = disabledAt,
    };

    /// <summary>
    /// A new context for each use, so every read sees what earlier passes saved.
    /// </summary>
    private AutologonDbContext NewDb() => new(new DbContextOptionsBuilder<AutologonDbContext>().UseNpgsql(ConnectionString).Options);

    public async Task InitializeAsync()
    {
        await using var db = NewDb();
        // MigrateAsync creates the database if it does not exist, then applies every migration.
        await db.Database.MigrateAsync();
    }

    public async Task DisposeAsync()
    {
        // Pooled connections would keep the database in use; FORCE also ends any connection still
        // open.
        NpgsqlConnection.ClearAllPools();
        // The drop runs from the postgres database because a database cannot be dropped over a
        // connection to itself.
        await using var conn = new NpgsqlConnection(ServerFixture.PgBase + ";Database=postgres");
        await conn.OpenAsync();
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", conn).ExecuteNonQueryAsync();
    }
}
