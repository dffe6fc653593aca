using Microsoft.Extensions.Configuration;

namespace Syvanex.Autologon.Server.Maintenance;

/// The value of one machine-bound (protected) column: its table, column and row
/// id, together with the plaintext as base64.
public sealed record SecretColumnValue(string Table, string Column, string Id, string PlainBase64);

/// Machine-bound secrets that a migration has to carry over: every
/// **database column** the server protects at rest, and every **protected file**.
public static class MachineBoundSecrets
{
    /// Every protected column. (Table, Column).
    public static readonly IReadOnlyList<(string Table, string Column)> Columns =
    [
        ("Credentials", "EncryptedPassword"),
        ("AdDomainConfigs", "BindSecretProtected"),
        ("AdminUsers", "TotpSecretProtected"),
        ("AdminUsers", "BootstrapPasswordProtected"),
        ("EnrollmentTokens", "TokenProtected"),
        ("AdminApiTokens", "TokenProtected"),
        // Entra SSO — both the general table and the company-scoped settings.
        ("SsoProviderConfigs", "ClientSecretProtected"),
        ("SsoSettings", "ClientSecretProtected"),
        // External ACME — the EAB secret and the account key.
        ("AcmeSettings", "SecretProtected"),
        ("AcmeSettings", "AccountKeyProtected"),
    ];

    /// Every protected file. `DirKey` is the configuration key the store's
    /// `DataDir` comes from; `DefaultDir` the fallback. `Files` lists the file
    /// names in that directory that must travel.
    public static readonly IReadOnlyList<(string DirKey, string DefaultDir, string[] Files)> Files =
    [
        // CA key + rollover slots + agent-facing cert + the persisted console certs.
        ("Pki:DataDir", "pki-data", ["ca.dpapi", "ca-next.dpapi", "ca-previous.dpapi", "ca-rotation.dpapi",
                                    "agent-server.dpapi", "console-dev.dpapi", "console-pushed.dpapi", "console-acme.dpapi"]),
        ("License:DataDir", "license-data", ["license.dat"]),
    ];

    /// Files that travel as **plaintext** — nothing to protect. The branding logo
    /// is a public image, so it is listed here explicitly.
    public static readonly IReadOnlyList<(string DirKey, string DefaultDir, string[] Files)> PlainFiles =
    [
        ("Branding:DataDir", "branding-data", ["logo.png"]),
    ];

    /// Resolve a machine-bound directory exactly like the stores do.
    public static string ResolveDir(IConfiguration config, string key, string defaultDir)
    {
        // A key that is missing, empty or only whitespace falls back to the default directory, so
        // an empty setting never resolves to the base directory itself.
        var dir = config[key];
        if (string.IsNullOrWhiteSpace(dir)) dir = defaultDir;
        // A relative path is resolved against the application's base directory, not the current
        // working directory; for example "pki-data" becomes "<base>/pki-data", while a rooted path
        // is returned unchanged.
        return Path.IsPathRooted(dir) ? dir : Path.Combine(AppContext.BaseDirectory, dir);
    }
}
