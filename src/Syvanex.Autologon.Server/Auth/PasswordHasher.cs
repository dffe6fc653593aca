using Microsoft.AspNetCore.Identity;

namespace Syvanex.Autologon.Server.Auth;

/// <summary>
/// Hashes local console passwords with ASP.NET Core Identity's password hasher (PBKDF2 with a
/// random salt, self-describing format).
/// </summary>
public static class PasswordHasher
{
    private static readonly PasswordHasher<object> Hasher = new();

    public static string Hash(string password) => Hasher.HashPassword(null!, password);

    public static bool Verify(string password, string hash)
        => Hasher.VerifyHashedPassword(null!, hash, password) != PasswordVerificationResult.Failed;
}
