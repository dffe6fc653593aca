namespace Syvanex.Autologon.Server.Services;

using System.Runtime.InteropServices;
using System.Text;

public sealed record MsiProductInfo(string UpgradeCode, string ProductVersion);

/// <summary>Reads an MSI's product properties; null when the package cannot be read.</summary>
public interface IMsiPropertyReader
{
    MsiProductInfo? Read(string path);
}

/// <summary>
/// Locates the agent MSI the hub distributes to workstations. The packaged
/// installer lives in <c>&lt;base&gt;/agent-package</c> and is chosen by scanning that directory, reading each MSI's
/// Property table, and matching on the agent's own UpgradeCode - a package whose UpgradeCode does not match is
/// never served, so a stale file left in the folder cannot be mistaken for the agent installer. The newest
/// matching version wins; identical versions break on file date.
/// When more than one candidate matches, every agent package except the selected one is
/// reported as an informational note rather than silently ignored, so the operator can see why an installer in the
/// folder is not the one being served.
/// </summary>
public class AgentPackageLocator
{
    /// <summary>
    /// Must stay equal to the UpgradeCode the agent MSI is built with, or every package is
    /// rejected.
    /// </summary>
    public const string AgentUpgradeCode = "{3F6F7A9E-8376-4874-B7D1-FB93200ECB4D}";

    private readonly IConfiguration _config;
    private readonly ILogger<AgentPackageLocator> _log;
    private readonly IMsiPropertyReader _reader;
    private readonly string _packageDir;

    public AgentPackageLocator(IConfiguration config, ILogger<AgentPackageLocator> log)
        : this(config, log, new WindowsInstallerPropertyReader(), Path.Combine(AppContext.BaseDirectory, "agent-package")) { }

    public AgentPackageLocator(IConfiguration config, ILogger<AgentPackageLocator> log, IMsiPropertyReader reader, string packageDir)
    { _config = config; _log = log; _reader = reader; _packageDir = packageDir; }

    public string PackageDirectory => _packageDir;

    /// <summary>
    /// The currently selected agent package plus the files rejected during the scan and why - they are returned
    /// as notes instead of disappearing silently.
    /// </summary>
    public AgentPackageScan Scan()
    {
        var ignored = new List<string>();

        // An explicit, operator-configured path that holds a valid agent package is authoritative - no scan happens.
        var configured = _config["Agent:InstallerPath"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            if (!File.Exists(configured))
            {
                ignored.Add($"{configured}: Agent:InstallerPath is set but the file does not exist");
            }
            else
            {
                // A configured file that fails evaluation adds its reason to the notes and the
                // directory scan still runs as a fallback.
                var pkg = Evaluate(configured, ignored);
                if (pkg is not null)
                    return new AgentPackageScan(pkg, ignored);
            }
        }

        var candidates = new List<(AgentPackage Pkg, DateTime LastWriteUtc)>();
        if (Directory.Exists(_packageDir))
        {
            // Only the top directory is searched; a missing directory yields no candidates rather
            // than an error.
            foreach (var file in Directory.EnumerateFiles(_packageDir, "*.msi"))
            {
                var pkg = Evaluate(file, ignored);
                if (pkg is not null)
                    candidates.Add((pkg, File.GetLastWriteTimeUtc(file)));
            }
        }

        var selected = candidates
            .OrderByDescending(c => c.Pkg.Version)
            .ThenByDescending(c => c.LastWriteUtc)
            .Select(c => c.Pkg)
            .FirstOrDefault();

        // Everything that is not the selected package is an older (or duplicate) agent version the hub is not serving.
        if (selected is not null && candidates.Count > 1)
        {
            // Reference comparison keeps a second file with the same version and date from being
            // dropped along with the selected one; each non-selected candidate gets its own note.
            foreach (var (pkg, _) in candidates.Where(c => !ReferenceEquals(c.Pkg, selected)))
                ignored.Add($"{pkg.FileName}: older or duplicate agent version {pkg.Version} (serving {selected.Version})");
        }

        return new AgentPackageScan(selected, ignored);
    }

    /// <summary>
    /// Discards the notes; callers that show skip reasons must use Scan.
    /// </summary>
    public AgentPackage? Resolve() => Scan().Selected;

    private AgentPackage? Evaluate(string path, List<string> ignored)
    {
        var name = Path.GetFileName(path);
        MsiProductInfo? info;
        // Any reader exception is logged and treated like an unreadable package, so one bad file
        // cannot abort the whole scan.
        try { info = _reader.Read(path); }
        catch (Exception ex) { _log.LogWarning(ex, "Could not read MSI properties from {Path}", path); info = null; }

        if (info is null)
        {
            ignored.Add($"{name}: not a readable Windows Installer package");
            return null;
        }
        // UpgradeCode is matched case-insensitively because GUID text may be stored in either
        // case; ProductVersion is checked only after this match, so foreign MSIs are never
        // version-parsed.
        if (!string.Equals(info.UpgradeCode, AgentUpgradeCode, StringComparison.OrdinalIgnoreCase))
        {
            ignored.Add($"{name}: not the agent installer (UpgradeCode {info.UpgradeCode})");
            return null;
        }
        // A version such as "1.2" parses, but a bare "5" or one with a suffix like "1.2-beta" does
        // not, and the package is rejected.
        if (!Version.TryParse(info.ProductVersion, out var version))
        {
            ignored.Add($"{name}: agent installer with an unreadable ProductVersion '{info.ProductVersion}'");
            return null;
        }
        return new AgentPackage(path, name, version, new FileInfo(path).Length);
    }
}

/// <summary>
/// Reads UpgradeCode and ProductVersion from an MSI's Property table through msi.dll; returns null off Windows or
/// when the package cannot be read.
/// </summary>
public sealed class WindowsInstallerPropertyReader : IMsiPropertyReader
{
    [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string path, IntPtr persist, out IntPtr handle);

    [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(IntPtr db, string query, out IntPtr view);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(IntPtr view, IntPtr record);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

    [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref uint len);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(IntPtr handle);

    public MsiProductInfo? Read(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;

        const int MSIOPENDATABASEMODE_READONLY = 0;
        // A nonzero return means the open failed; the handle is then not closed because none was
        // obtained.
        if (MsiOpenDatabase(path, new IntPtr(MSIOPENDATABASEMODE_READONLY), out var db) != 0) return null;
        try
        {
            var upgradeCode = ReadProperty(db, "UpgradeCode");
            var productVersion = ReadProperty(db, "ProductVersion");
            // Both properties are required; a package missing either is reported as unreadable by
            // the caller.
            return upgradeCode is null || productVersion is null
                ? null
                : new MsiProductInfo(upgradeCode, productVersion);
        }
        finally
        {
            MsiCloseHandle(db);
        }
    }

    private static string? ReadProperty(IntPtr db, string name)
    {
        // SQL injection is not a concern - the name is a compile-time literal, not user input.
        if (MsiDatabaseOpenView(db, "SELECT `Value` FROM `Property` WHERE `Property`='" + name + "'", out var view) != 0)
            return null;
        try
        {
            // Each early return still reaches the finally that closes the view handle.
            if (MsiViewExecute(view, IntPtr.Zero) != 0) return null;
            if (MsiViewFetch(view, out var record) != 0) return null;
            try
            {
                // The buffer holds 256 characters; a longer value makes the call fail and the
                // property reads as null.
                uint len = 256;
                var buf = new StringBuilder((int)len);
                // Field 1 is the only column selected, the Value column.
                return MsiRecordGetString(record, 1, buf, ref len) == 0 ? buf.ToString() : null;
            }
            finally
            {
                MsiCloseHandle(record);
            }
        }
        finally
        {
            MsiCloseHandle(view);
        }
    }
}
