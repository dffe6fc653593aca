using System.Security.Cryptography;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Generates a random admin password using a cryptographically secure RNG. Excludes
/// characters frequently confused for one another (0/O, 1/l/I) so admins don't have to
/// squint while reading from the modal or typing it back.
/// </summary>
/// <remarks>
/// Characters kept:
///
/// Lower: a b c d e f g h i j k   m n   p q r s t u v w x y z
/// Upper: A B C D E F G H   J K L M N   P Q R S T U V W X Y Z
/// Digit: 2 3 4 5 6 7 8 9
/// Symbol: ! # $ % &amp;   * +   - = ? @
/// </remarks>
public sealed class PasswordGenerator
{
    private const string Lower  = "abcdefghijkmnpqrstuvwxyz";
    private const string Upper  = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Digits = "23456789";
    private const string Symbol = "!#$%&*+-=?@";
    /// <summary>
    /// The combined pool has 24 + 24 + 8 + 11 = 67 characters.
    /// </summary>
    private static readonly string All = Lower + Upper + Digits + Symbol;

    /// <summary>Length used when the generator is invoked without an explicit length.</summary>
    public const int DefaultLength = 20;

    public string Generate(int length = DefaultLength)
    {
        // Lengths below 8, including zero or negative, become 8. This also guarantees the four
        // seeded slots exist.
        if (length < 8)
        {
            length = 8;
        }

        var chars = new char[length];

        // Seed one of each class so even a short password covers all four — the
        // remaining slots are filled from the combined pool.
        chars[0] = Pick(Lower);
        chars[1] = Pick(Upper);
        chars[2] = Pick(Digits);
        chars[3] = Pick(Symbol);
        for (var i = 4; i < length; i++)
        {
            chars[i] = Pick(All);
        }

        // Without the shuffle, the first four characters would always be lower, upper, digit,
        // symbol.
        Shuffle(chars);
        return new string(chars);
    }

    private static char Pick(string set)
        => set[RandomNumberGenerator.GetInt32(set.Length)];

    private static void Shuffle(char[] a)
    {
        for (var i = a.Length - 1; i > 0; i--)
        {
            // Drawing j from 0 to i inclusive gives every ordering equal odds.
            var j = RandomNumberGenerator.GetInt32(i + 1);
            (a[i], a[j]) = (a[j], a[i]);
        }
    }
}
