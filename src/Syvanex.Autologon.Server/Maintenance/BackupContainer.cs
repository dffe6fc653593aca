using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syvanex.Autologon.Server.Maintenance;

/// <summary>
/// The encrypted backup file format: a zip of named entries, sealed as a whole with AES-GCM under
/// a key derived from a passphrase with PBKDF2-SHA256.
///
/// <para>File layout: <c>"SKYRBAK1"</c> | salt(16) | iterations(int32) | nonce(12) | tag(16) | cipher.</para>
/// </summary>
public static class BackupContainer
{
    /// <summary>Default PBKDF2 iteration count; the count used is stored in the header.</summary>
    public const int Iterations = 600_000;
    public const int MinPassphraseLength = 12;

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SKYRBAK1");
    private const int SaltLen = 16, NonceLen = 12, TagLen = 16;

    /// <summary>
    /// 8 magic bytes, 16 salt bytes and a 4-byte count give a 28-byte header; the nonce and tag
    /// come after it, outside the associated data.
    /// </summary>
    private static int HeaderLen => Magic.Length + SaltLen + sizeof(int);

    /// <summary>
    /// <paramref name="entries"/> maps entry name → bytes; each becomes an entry of the zip.
    /// </summary>
    public static byte[] Seal(IReadOnlyDictionary<string, byte[]> entries, string passphrase, int iterations = Iterations)
    {
        CheckPassphrase(passphrase);

        byte[] zip;
        using (var ms = new MemoryStream())
        {
            // The archive must be disposed before ToArray so its central directory is written;
            // leaveOpen keeps the stream readable for that.
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in entries)
            {
                using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
                stream.Write(bytes);
            }

            zip = ms.ToArray();
        }

        var salt = RandomNumberGenerator.GetBytes(SaltLen);
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);

        // The header is the AEAD's associated data: altering the magic, salt or iteration count
        // makes the tag check fail.
        var header = new byte[HeaderLen];
        Magic.CopyTo(header, 0);
        salt.CopyTo(header, Magic.Length);
        // The count is written in machine byte order, and Open reads it with BitConverter in the
        // same order.
        BitConverter.TryWriteBytes(header.AsSpan(Magic.Length + SaltLen), iterations);

        // A new random salt and nonce for every seal, so one passphrase never reuses a key and
        // nonce pair.
        var key = DeriveKey(passphrase, salt, iterations);
        var cipher = new byte[zip.Length];
        var tag = new byte[TagLen];
        try
        {
            using var aes = new AesGcm(key, TagLen);
            aes.Encrypt(nonce, zip, cipher, tag, associatedData: header);
        }
        finally
        {
            // Do not leave the key or the plaintext zip in memory.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(zip);
        }

        // The file is header, then nonce, then tag, then ciphertext; Open reads the fields back at
        // these same offsets.
        var file = new byte[header.Length + NonceLen + TagLen + cipher.Length];
        header.CopyTo(file, 0);
        nonce.CopyTo(file, header.Length);
        tag.CopyTo(file, header.Length + NonceLen);
        cipher.CopyTo(file, header.Length + NonceLen + TagLen);
        return file;
    }

    /// <summary>Entry name → bytes. Throws <see cref="BackupException"/> on a wrong passphrase or a damaged file.</summary>
    public static Dictionary<string, byte[]> Open(byte[] file, string passphrase)
    {
        // The shortest valid file is 56 bytes: a 28-byte header, a 12-byte nonce and a 16-byte tag
        // with empty ciphertext.
        if (file.Length < HeaderLen + NonceLen + TagLen
            || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new BackupException("This is not an Autologon Manager backup file (or it is a newer format).");
        }

        // The whole header is copied so it can be passed as the associated data, exactly as Seal
        // bound it.
        var header = file.AsSpan(0, HeaderLen).ToArray();
        var salt = file.AsSpan(Magic.Length, SaltLen).ToArray();
        var iterations = BitConverter.ToInt32(file, Magic.Length + SaltLen);
        // An iteration count outside this range means the header is damaged.
        if (iterations < 100_000 || iterations > 10_000_000)
            throw new BackupException("The backup file header is damaged.");

        var nonce = file.AsSpan(HeaderLen, NonceLen).ToArray();
        var tag = file.AsSpan(HeaderLen + NonceLen, TagLen).ToArray();
        var cipher = file.AsSpan(HeaderLen + NonceLen + TagLen).ToArray();

        var key = DeriveKey(passphrase, salt, iterations);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(key, TagLen);
            aes.Decrypt(nonce, cipher, tag, plain, associatedData: header);
        }
        catch (AuthenticationTagMismatchException)
        {
            // Same message whether the passphrase is wrong or the file is altered.
            throw new BackupException("Wrong passphrase, or the backup file has been altered or damaged.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        using var archive = new ZipArchive(new MemoryStream(plain), ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            // Names are matched ordinally, and a repeated name in the zip keeps the last entry
            // read.
            entries[entry.FullName] = buffer.ToArray();
        }

        return entries;
    }

    public static void CheckPassphrase(string passphrase)
    {
        // Length counts UTF-16 code units, not characters as users see them.
        if (string.IsNullOrEmpty(passphrase) || passphrase.Length < MinPassphraseLength)
        {
            throw new BackupException(
                $"The backup passphrase must be at least {MinPassphraseLength} characters.");
        }
    }

    /// <summary>
    /// Gives a 32-byte key, so AES-GCM runs as AES-256; the passphrase is encoded as UTF-8.
    /// </summary>
    private static byte[] DeriveKey(string passphrase, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase), salt, iterations, HashAlgorithmName.SHA256, outputLength: 32);

    public static byte[] Json<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions { WriteIndented = true });

    public static T FromJson<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes)!;
}

/// <summary>A backup failure whose message can be shown to the user.</summary>
public sealed class BackupException : Exception
{
    public BackupException(string message) : base(message) { }
}

/// <summary>
/// Describes the contents of a backup.
/// </summary>
public sealed record BackupManifest(
    int FormatVersion,
    string ProductVersion,
    DateTimeOffset CreatedUtc,
    string SourceHost,
    string CaThumbprintSha256,
    string LastMigration,
    int SecretColumnValues,
    IReadOnlyList<string> SecretFiles,
    IReadOnlyList<string> PlainFiles);
