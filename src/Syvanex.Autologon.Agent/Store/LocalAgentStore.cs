using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syvanex.Autologon.Agent.Store;

/// <summary>
/// The agent's configuration cache: <c>config.json</c> in the data directory, read by the
/// credential provider as well. Writes are atomic (write temp, then replace) like
/// <see cref="AgentPersistence"/>, and every member is safe to call from the poll loop, the session
/// monitor and IPC at once. Credential passwords are sealed on disk with DPAPI (machine scope)
/// on Windows; elsewhere there is no DPAPI and they are stored as they are.
/// </summary>
public sealed class LocalAgentStore
{
    public const string FileName = "config.json";

    private static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string _path;
    private StoredConfig? _current;
    // A copy of the credential last written to disk, so a changed credential is noticed even when a
    // caller edited the Current object in place before writing it.
    private StoredCredential? _savedCredential;

    public LocalAgentStore(string dataDirectory)
    {
        DataDirectory = dataDirectory;
        _path = Path.Combine(dataDirectory, FileName);
    }

    public string DataDirectory { get; }

    /// <summary>The config in memory; null until one is loaded or written.</summary>
    public StoredConfig? Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>
    /// Loads config.json into <see cref="Current"/>. False when there is no file or it cannot be
    /// read, parsed or unsealed; <see cref="Current"/> is then left as it was.
    /// </summary>
    public bool TryLoad()
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return false;
            try
            {
                var node = JsonNode.Parse(File.ReadAllText(_path))!.AsObject();
                Unseal(node["Credential"]);
                Unseal(node["StagedCredential"]);
                var loaded = node.Deserialize<StoredConfig>();
                if (loaded is null) return false;
                _current = loaded;
                _savedCredential = Copy(loaded.Credential);
                return true;
            }
            catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException
                                           or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Persists <paramref name="config"/> and makes it <see cref="Current"/>. A failed write throws
    /// and leaves the file and <see cref="Current"/> as they were. A credential different from the one
    /// stored before clears the auto-logon failure marker: the recorded failure was the old one's.
    /// </summary>
    public void Write(StoredConfig config)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(DataDirectory);
            var node = JsonSerializer.SerializeToNode(config)!.AsObject();
            Seal(node["Credential"]);
            Seal(node["StagedCredential"]);

            var tmp = _path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(Encoding.UTF8.GetBytes(node.ToJsonString(WriteOpts)));
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, _path, overwrite: true);
            _current = config;

            if (!AutoLogonFailureMarker.SameCredential(_savedCredential, config.Credential))
                AutoLogonFailureMarker.Clear(DataDirectory);
            _savedCredential = Copy(config.Credential);
        }
    }

    /// <summary>Removes config.json and the credential it holds.</summary>
    public void Delete()
    {
        lock (_gate)
        {
            if (File.Exists(_path)) File.Delete(_path);
            _current = null;
            _savedCredential = null;
        }
    }

    private static void Seal(JsonNode? credential)
    {
        if (credential is not JsonObject o || o["Password"] is not JsonValue password) return;
        var plain = Encoding.UTF8.GetBytes(password.GetValue<string>());
        o.Remove("Password");
        o["PasswordProtected"] = Convert.ToBase64String(OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine)
            : plain);
    }

    private static void Unseal(JsonNode? credential)
    {
        if (credential is not JsonObject o || o["PasswordProtected"] is not JsonValue sealedValue) return;
        var raw = Convert.FromBase64String(sealedValue.GetValue<string>());
        o.Remove("PasswordProtected");
        o["Password"] = Encoding.UTF8.GetString(OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(raw, null, DataProtectionScope.LocalMachine)
            : raw);
    }

    private static StoredCredential? Copy(StoredCredential? c) => c is null ? null : new StoredCredential
    {
        Type = c.Type,
        Username = c.Username,
        Domain = c.Domain,
        Password = c.Password,
    };
}
