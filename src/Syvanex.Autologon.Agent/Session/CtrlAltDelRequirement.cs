using Microsoft.Win32;
using Syvanex.Autologon.Agent.Enrollment;

namespace Syvanex.Autologon.Agent.Session;

/// <summary>
/// Whether this machine's logon screen requires Ctrl+Alt+Del ("Interactive logon: Do not require
/// CTRL+ALT+DEL"). Windows loads no credential provider until it is pressed, so the server warns
/// when it is required and not handled. <c>DisableCAD</c> under the policy key wins over the one
/// under Winlogon; with neither set, Windows requires it on a domain member and not otherwise.
/// </summary>
public static class CtrlAltDelRequirement
{
    /// <param name="root">Base key; HKLM when null.</param>
    /// <param name="policyKeyPath">Policy key; <see cref="LogonPolicyManager.DefaultPolicyKeyPath"/> when null.</param>
    /// <param name="winlogonKeyPath">Winlogon key; <see cref="LogonPolicyManager.DefaultWinlogonKeyPath"/> when null.</param>
    /// <param name="isDomainJoined">Domain membership probe; the machine account's when null.</param>
    /// <returns>True when required; null when it cannot be read (and off Windows).</returns>
    public static bool? Read(RegistryKey? root, string? policyKeyPath, string? winlogonKeyPath, Func<bool>? isDomainJoined)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            root ??= Registry.LocalMachine;
            using var policy = root.OpenSubKey(policyKeyPath ?? LogonPolicyManager.DefaultPolicyKeyPath);
            using var winlogon = root.OpenSubKey(winlogonKeyPath ?? LogonPolicyManager.DefaultWinlogonKeyPath);
            var disableCad = policy?.GetValue("DisableCAD") as int? ?? winlogon?.GetValue("DisableCAD") as int?;
            if (disableCad is { } v) return v == 0;
            return (isDomainJoined ?? (() => new WindowsMachineKerberosIdentity().IsDomainJoined))();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
