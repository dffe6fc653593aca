using Microsoft.Win32;

namespace Syvanex.Autologon.Agent.Session;

/// <summary>
/// The "Exclude credential providers" group policy: a comma-separated list of provider CLSIDs in
/// the <c>ExcludedCredentialProviders</c> value of
/// <c>HKLM\SOFTWARE\Policies\Microsoft\Windows\System</c>. Windows loads none of the listed providers.
/// </summary>
public static class ExcludedProvidersPolicy
{
    public const string PolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\System";
    public const string ValueName = "ExcludedCredentialProviders";

    /// <summary>The policy's value under <paramref name="hklm"/>; null when it is not set.</summary>
    public static string? Read(RegistryKey hklm)
    {
        using var key = hklm.OpenSubKey(PolicyKeyPath);
        return key?.GetValue(ValueName) as string;
    }

    /// <summary>Whether <paramref name="value"/> lists <paramref name="clsid"/> (case-insensitive).</summary>
    public static bool Lists(string? value, string clsid)
        => value is not null
           && value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
               .Any(entry => string.Equals(entry, clsid, StringComparison.OrdinalIgnoreCase));
}
