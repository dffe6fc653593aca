/*
 * Starts a server on an empty database and checks that it builds its own schema and seed data, and
 * that a restart leaves every table unchanged. The test reads /health over HTTPS and queries the
 * database directly, then compares per-table digests taken before and after RestartAsync.
 * Port80Collection keeps these tests from running alongside each other.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Syvanex.Autologon.Server.Auth;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>Servers on an empty database bind the default HTTP port 80: one at a time, after the rest.</summary>
[CollectionDefinition("Port80", DisableParallelization = true)]
public class Port80Collection;

/// <summary>The server's own start on an empty database.</summary>
[Collection("Port80")]
public class ServerStartupTests
{
    [Fact]
    public async Task FirstStartCreatesSchemaAndSeeds_SecondStartChangesNothing()
    {
        // await using disposes the fixture, which kills the process and drops its database even
        // when an assertion fails.
        await using var server = await ServerFixture.StartAsync(emptyDatabase: true);

        using var http = server.CreateClient(server.HttpsUri);
        var health = await http.GetFromJsonAsync<JsonElement>("health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal("20260710062235_InitialCreate",
            await server.ScalarAsync<string>("SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\""));
        Assert.Equal(1L, await server.ScalarAsync<long>("SELECT count(*) FROM \"Groups\" WHERE \"IsDefault\""));
        var hash = await server.ScalarAsync<string>(
            "SELECT \"PasswordHash\" FROM \"AdminUsers\" WHERE \"Upn\" = @p0 AND \"IsLocal\" AND \"MustChangePassword\"",
            ServerFixture.AdminUpn);
        // The bootstrap admin row must be local, must have to change its password, and must hold a
        // hash of the fixture's AdminPassword.
        Assert.True(PasswordHasher.Verify(server.AdminPassword, hash!));

        var before = await ContentsAsync(server);
        await server.RestartAsync();
        Assert.Equal(before, await ContentsAsync(server));
    }

    /// <summary>Every table's rows, hashed per table.</summary>
    private static async Task<string> ContentsAsync(ServerFixture server)
    {
        // array_agg sorts the table names, so the before and after digests line up line by line;
        // coalesce keeps an empty table from giving null, and ordering rows by their text form
        // makes each md5 independent of storage order.
        var tables = (await server.ScalarAsync<string[]>(
            "SELECT array_agg(table_name::text ORDER BY table_name) FROM information_schema.tables WHERE table_schema = 'public'"))!;
        var lines = new List<string>();
        foreach (var t in tables)
            lines.Add(t + " " + await server.ScalarAsync<string>(
                $"SELECT md5(coalesce(string_agg(x::text, '|' ORDER BY x::text), '')) FROM \"{t}\" x"));
        return string.Join("\n", lines);
    }
}
