using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Auth;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>Issue 4, job 3: PasswordHasher and Totp as local sign-in (LocalAccountService) uses them, on the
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

    [Fact]
    public async Task TotpCodeSignsInOnce_ReplayOfTheSameStepIsRefused()
    {
        await using var db = server.NewDbContext();
        var accounts = new LocalAccountService(db, NullLogger<LocalAccountService>.Instance);
        var user = await db.AdminUsers.SingleAsync(u => u.Upn == ServerFixture.AdminUpn);

        var (secret, uri) = (await accounts.BeginTotpEnrollmentAsync(user.Id, "Autologon Test"))!.Value;
        Assert.StartsWith("otpauth://totp/", uri);
        var code = CodeNow(secret);
        Assert.True(await accounts.ConfirmTotpAsync(user.Id, code));

        Assert.Equal(MfaVerifyOutcome.Success, await accounts.VerifyTotpAsync(user, code));
        Assert.Equal(MfaVerifyOutcome.InvalidCode, await accounts.VerifyTotpAsync(user, code));
    }

    // RFC 6238 appendix B (SHA-1 key "12345678901234567890"), last six digits of the eight-digit codes.
    [Theory]
    [InlineData(59L, "287082", 1L)]
    [InlineData(1111111109L, "081804", 37037036L)]
    [InlineData(2000000000L, "279037", 66666666L)]
    public void TotpMatchesRfc6238Vectors(long unixTime, string code, long expectedStep)
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(unixTime);
        Assert.True(Totp.TryVerify("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", code, now, out var step, 0));
        Assert.Equal(expectedStep, step);
        Assert.False(Totp.Verify("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", code, now.AddSeconds(60), 0));
    }

    /// <summary>The current code, computed here from RFC 6238 (HMAC-SHA1, 30 s, 6 digits).</summary>
    private static string CodeNow(string base32Secret)
    {
        var bits = string.Concat(base32Secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var h = HMACSHA1.HashData(key, counter);
        var o = h[^1] & 0x0F;
        return ((BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(o)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }
}
