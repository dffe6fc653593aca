using System.Security.Cryptography;

namespace Syvanex.Autologon.Licensing.Client;

/// <summary>Request nonce generation: 16 random bytes as 32 lowercase hex chars.</summary>
public static class Nonce
{
    /// <summary>
    /// 16 bytes from the cryptographic generator give 128 bits, rendered as 32 lowercase hex
    /// characters.
    /// </summary>
    public static string New() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
