using System.Net.NetworkInformation;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Resolves the host an agent uses to reach back to <b>this</b> Console Server.
/// </summary>
/// <remarks>
/// Precedence: the Server FQDN setting → <c>Console:Hostname</c> → this machine's own
/// fully-qualified name, as a last resort.
/// </remarks>
public static class AgentAddress
{
    /// <summary>
    /// A blank Console:Hostname is treated as unset, so a whitespace value falls through to the
    /// machine name.
    /// </summary>
    public static string Resolve(ServerSettingsSnapshot settings, Microsoft.Extensions.Configuration.IConfiguration config)
        => settings.AgentFacingHost
           ?? NullIfBlank(config["Console:Hostname"])
           ?? MachineFqdn();

    /// <summary>Human-readable description of what <see cref="Resolve"/> would pick, for warnings.</summary>
    public static string Source(ServerSettingsSnapshot settings, Microsoft.Extensions.Configuration.IConfiguration config)
        => settings.AgentFacingHost != null ? "Server FQDN setting"
         : NullIfBlank(config["Console:Hostname"]) != null ? "Console:Hostname setting"
         : "this machine's own name";

    /// <summary>
    /// This machine's own fully-qualified name (host name plus domain name). Falls back
    /// to the bare computer name, then <c>localhost</c>.
    /// </summary>
    public static string MachineFqdn()
    {
        try
        {
            var props = IPGlobalProperties.GetIPGlobalProperties();
            var host = props.HostName;
            var domain = props.DomainName;
            if (!string.IsNullOrWhiteSpace(host))
            {
                // The domain is appended only when the host name doesn't already end with it, so
                // "pc1.corp.local" isn't doubled. With no domain the bare host is returned.
                return !string.IsNullOrWhiteSpace(domain) && !host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)
                    ? $"{host}.{domain}"
                    : host;
            }
        }
        catch (Exception)
        {
            // Fall through to the bare name.
        }

        // Reached when network properties throw or give an empty host name.
        if (!string.IsNullOrWhiteSpace(Environment.MachineName))
        {
            return Environment.MachineName;
        }

        return "localhost";
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
