using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Syvanex.Autologon.Agent.Session;

/// <summary>
/// Self-heal for the credential provider's registration: the CLSID's friendly name, its
/// <c>InprocServer32</c> DLL path, <i>and</i> the <c>Credential Providers</c> enumeration
/// entry all have to exist for Windows to even list our tile — and Windows Update /
/// uninstall residue / cleaning tools can delete or rewrite any of them.
/// Idempotent: reads first, writes only what's missing or wrong.
/// </summary>
public sealed class ProviderRegistrationGuard
{
    public const string ClsidString = "{5F9FEBE7-0E86-42D2-9467-CB814B38B3D4}";
    public const string FriendlyName = "Syvanex Autologon Manager Credential Provider";
    public const string DefaultCredentialProvidersKeyPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
    public const string DefaultClsidKeyPath = @"SOFTWARE\Classes\CLSID";

    private readonly ILogger _log;
    private readonly RegistryKey _root;
    private readonly string _providerDllPath;
    private readonly string _clsidKeyPath;
    private readonly string _credentialProvidersKeyPath;

    /// <param name="providerDllPath">The DLL the InprocServer32 should point at (resolved at
    /// the call site).</param>
    public ProviderRegistrationGuard(
        ILogger log,
        string providerDllPath,
        RegistryKey? root = null,
        string? clsidKeyPath = null,
        string? credentialProvidersKeyPath = null)
    {
        _log = log;
        _providerDllPath = providerDllPath;
        _root = root ?? Registry.LocalMachine;
        _clsidKeyPath = clsidKeyPath ?? DefaultClsidKeyPath;
        _credentialProvidersKeyPath = credentialProvidersKeyPath ?? DefaultCredentialProvidersKeyPath;
    }

    public void EnsureRegistered()
    {
        try
        {
            bool clsidFix = EnsureClsidDefault();
            bool inprocFix = EnsureInprocServer32();
            // All three checks always run, so one repair pass fixes every drifted entry instead of
            // stopping at the first.
            bool listFix = EnsureCredentialProvidersEntry();
            if (clsidFix || inprocFix || listFix)
            {
                _log.LogWarning(
                    "Credential provider registration was missing or drifted and has been repaired (CLSID friendly name={Clsid}, InprocServer32={Inproc}, Credential Providers entry={Cp})",
                    clsidFix, inprocFix, listFix);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to verify/repair credential provider registration");
        }
    }

    private bool EnsureClsidDefault()
    {
        using RegistryKey key = _root.CreateSubKey($@"{_clsidKeyPath}\{ClsidString}")
            ?? throw new InvalidOperationException($"Cannot open {_clsidKeyPath}\\{ClsidString}");
        // The friendly name comparison is case-sensitive, so a name differing only in case is
        // rewritten.
        if (string.Equals(key.GetValue(null) as string, FriendlyName, StringComparison.Ordinal))
        {
            return false;
        }
        key.SetValue(null, FriendlyName);
        return true;
    }

    private bool EnsureInprocServer32()
    {
        using RegistryKey key = _root.CreateSubKey($@"{_clsidKeyPath}\{ClsidString}\InprocServer32")
            ?? throw new InvalidOperationException($@"Cannot open {_clsidKeyPath}\{ClsidString}\InprocServer32");
        bool changed = false;
        // Paths compare case-insensitively as Windows file paths do, so a case-only difference
        // causes no rewrite.
        if (!string.Equals(key.GetValue(null) as string, _providerDllPath, StringComparison.OrdinalIgnoreCase))
        {
            key.SetValue(null, _providerDllPath);
            changed = true;
        }
        // ThreadingModel is forced to "Apartment" whenever it differs in any way, including case.
        if (!string.Equals(key.GetValue("ThreadingModel") as string, "Apartment", StringComparison.Ordinal))
        {
            key.SetValue("ThreadingModel", "Apartment");
            changed = true;
        }
        return changed;
    }

    private bool EnsureCredentialProvidersEntry()
    {
        using RegistryKey key = _root.CreateSubKey($@"{_credentialProvidersKeyPath}\{ClsidString}")
            ?? throw new InvalidOperationException($@"Cannot open {_credentialProvidersKeyPath}\{ClsidString}");
        if (string.Equals(key.GetValue(null) as string, FriendlyName, StringComparison.Ordinal))
        {
            return false;
        }
        key.SetValue(null, FriendlyName);
        return true;
    }

    /// <summary>Current OS build, "26100.4351"-style (build number plus UBR when present).
    /// Returns "unknown" when the build number cannot be read.</summary>
    public static string ReadCurrentOsBuild(RegistryKey? root = null)
    {
        using RegistryKey? key = (root ?? Registry.LocalMachine)
            .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        string build = key?.GetValue("CurrentBuildNumber") as string ?? "unknown";
        object? ubr = key?.GetValue("UBR");
        // UBR is appended as read; a missing build number with a UBR present gives "unknown.N".
        return ubr is null ? build : $"{build}.{ubr}";
    }
}
