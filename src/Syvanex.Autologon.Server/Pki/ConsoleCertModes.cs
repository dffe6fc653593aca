using Microsoft.Extensions.Configuration;

namespace Syvanex.Autologon.Server.Pki;

/// <summary>Resolves the configured console certificate source to the provider's view
/// of it — the one place the legacy-empty fallback lives (empty defers to
/// Acme:Enabled).</summary>
public static class ConsoleCertModes
{
    public static ConsoleCertMode Resolve(IConfiguration config)
    {
        // Console:CertSource takes precedence; Acme:Enabled is consulted only when it is empty or
        // blank.
        string? configured = config["Console:CertSource"];
        if (string.IsNullOrWhiteSpace(configured))
            configured = config.GetValue<bool>("Acme:Enabled", false) ? "Acme" : "SelfSigned";
        // Matching ignores case and surrounding spaces; "external" is an alias for Manual, and any
        // unknown value falls back to SelfSigned.
        return configured.Trim().ToLowerInvariant() switch
        {
            "acme" => ConsoleCertMode.Acme,
            "manual" or "external" => ConsoleCertMode.Manual,
            _ => ConsoleCertMode.SelfSigned,
        };
    }

    /// <summary>True only in Manual mode, the mode in which a pushed certificate is
    /// served.</summary>
    public static bool AllowsRemotePush(this ConsoleCertMode mode) => mode == ConsoleCertMode.Manual;
}
