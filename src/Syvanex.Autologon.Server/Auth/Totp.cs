using System.Security.Cryptography;
using System.Text;

namespace Syvanex.Autologon.Server.Auth;

/// <summary>
/// Time-based one-time passwords (RFC 6238): HMAC-SHA1, 6 digits, 30-second steps, with the
/// secret in Base32 as authenticator apps expect.
/// </summary>
public static class Totp
{
    private const int Digits = 6;
    private const int StepSeconds = 30;
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>A random secret of <paramref name="bytes"/> bytes, Base32-encoded without padding.</summary>
    public static string GenerateSecret(int bytes) => ToBase32(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>The otpauth:// URI an authenticator app reads from the QR code.</summary>
    public static string BuildUri(string issuer, string account, string secret)
    {
        var label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account);
        return $"otpauth://totp/{label}?secret={secret}&issuer={Uri.EscapeDataString(issuer)}" +
               $"&algorithm=SHA1&digits={Digits}&period={StepSeconds}";
    }

    public static bool Verify(string secret, string code, DateTimeOffset now, int window)
        => TryVerify(secret, code, now, out _, window);

    /// <summary>
    /// True when <paramref name="code"/> matches a step within <paramref name="window"/> steps of
    /// <paramref name="now"/>; <paramref name="step"/> is the matched step, for replay checks.
    /// </summary>
    public static bool TryVerify(string secret, string code, DateTimeOffset now, out long step, int window)
    {
        step = 0;
        code = (code ?? "").Replace(" ", "");
        if (code.Length != Digits || !code.All(char.IsAsciiDigit)) return false;
        byte[] key;
        try { key = FromBase32(secret); }
        catch (FormatException) { return false; }

        var current = now.ToUnixTimeSeconds() / StepSeconds;
        var expected = Encoding.ASCII.GetBytes(code);
        for (var s = current - window; s <= current + window; s++)
        {
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(key, s)), expected))
            {
                step = s;
                return true;
            }
        }
        return false;
    }

    /// <summary>The code for one time step (RFC 4226 dynamic truncation).</summary>
    private static string Code(byte[] key, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0x0F;
        var binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1_000_000).ToString("D6");
    }

    private static string ToBase32(byte[] data)
    {
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0) sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static byte[] FromBase32(string text)
    {
        var clean = text.Trim().TrimEnd('=').Replace(" ", "").ToUpperInvariant();
        var output = new List<byte>(clean.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var c in clean)
        {
            var v = Base32Alphabet.IndexOf(c);
            if (v < 0) throw new FormatException("Invalid Base32 character.");
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                output.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return output.ToArray();
    }
}
