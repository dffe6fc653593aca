using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.Autologon.Server.Auth;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>PasswordHasher and Totp as local sign-in (LocalAccountService) uses them, on the
/// bootstrap admin the running server seeded.</summary>
public class SignInTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task WrongPasswordIsRefused_SeededPasswordSignsIn()
    {
        await using var db = server.NewDbContext();
        var accounts = new LocalAccountService(db, NullLogger<LocalAccountService>.Instance);

        Assert.Equal(LocalLoginOutcome.Invalid, (await accounts.VerifyLocalDetailedAsync(ServerFixture.AdminUpn, "wrong-password-1")).Outcome);
        var ok = await accounts.VerifyLocalDetailedAsync(ServerFixture.AdminUpn, server.AdminPassword);
        Assert.Equal(LocalLoginOutcome.Success, ok.Outcome);
        Assert.Equal(0, ok.User!.FailedLoginCount);
    }

    // RFC 6238 appendix B (SHA-1 key "12345678901234567890"), last six digits of the eight-digit code.
    [Fact]
    public void TotpMatchesAnRfc6238Vector()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1111111109L);
        Assert.True(Totp.TryVerify("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", "081804", now, out var step, 0));
        Assert.Equal(37037036L, step);
        Assert.False(Totp.Verify("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", "081804", now.AddSeconds(60), 0));
    }
}
