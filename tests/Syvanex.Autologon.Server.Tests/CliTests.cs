/*
 * Runs the server binary's CLI verbs against the test database and checks exit codes, console
 * output and the stored admin row. The break-glass test runs the verb twice, once with a given
 * password and once letting it generate one, and verifies each password against the stored hash.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Auth;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>The server's CLI verbs, run as the server binary against the test database.</summary>
public class CliTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task BreakGlassResetsTheBootstrapAdminsPasswordAndMfa()
    {
        // Turns MFA on and MustChangePassword off first, so the reset visibly flips both.
        await using (var db = server.NewDbContext())
            await db.AdminUsers.Where(u => u.Upn == ServerFixture.AdminUpn)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.MfaEnabled, true).SetProperty(x => x.MustChangePassword, false));

        var (code, stdout, stderr) = await server.RunCliAsync("break-glass", "--upn", ServerFixture.AdminUpn, "--new-password", "Break-Glass-Pass-1");
        Assert.True(code == 0, stdout + stderr);
        Assert.Contains("Password and MFA reset for 'admin'", stdout);

        await using (var db = server.NewDbContext())
        {
            var admin = await db.AdminUsers.SingleAsync(u => u.Upn == ServerFixture.AdminUpn);
            Assert.True(PasswordHasher.Verify("Break-Glass-Pass-1", admin.PasswordHash!));
            // After break-glass, the admin must change the password and MFA is off.
            Assert.Equal((true, false), (admin.MustChangePassword, admin.MfaEnabled));
        }

        (code, stdout, _) = await server.RunCliAsync("break-glass", "--upn", ServerFixture.AdminUpn);
        Assert.Equal(0, code);
        // Without --new-password, a password is generated and printed on a "Generated password: "
        // line, which is parsed here and checked against the stored hash.
        var generated = stdout.Split('\n').Single(l => l.StartsWith("Generated password: ")).Trim()["Generated password: ".Length..];
        await using (var db = server.NewDbContext())
            Assert.True(PasswordHasher.Verify(generated, (await db.AdminUsers.SingleAsync(u => u.Upn == ServerFixture.AdminUpn)).PasswordHash!));
    }

    [Theory]
    [InlineData("Usage: Syvanex.Autologon.Server break-glass", "break-glass")]
    [InlineData("'someone' is not configured as a bootstrap admin", "break-glass", "--upn", "someone")]
    [InlineData("Backup failed: Backup and restore run on the Windows server only.", "backup")]
    [InlineData("Restore failed: Backup and restore run on the Windows server only.", "restore", "backup.skybak")]
    public async Task CliVerbsRefuse(string message, params string[] args)
    {
        // Each refusal exits with code 1 and writes its message to stderr.
        var (code, _, stderr) = await server.RunCliAsync(args);
        Assert.Equal(1, code);
        Assert.Contains(message, stderr);
    }
}
