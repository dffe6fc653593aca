using System.Text.RegularExpressions;

namespace Syvanex.Autologon.Agent.Diagnostics;

/// <summary>
/// Masks secrets in a log line before it leaves the machine: the value of any password, secret or
/// token field (<c>password=…</c>, <c>"InstallToken": "…"</c>, <c>pwd: …</c>) and the blob of an
/// Authorization header (<c>Negotiate …</c>, <c>Bearer …</c>, <c>Basic …</c>).
/// </summary>
public static partial class LogRedactor
{
    public const string Mask = "***";

    [GeneratedRegex("""(?<key>\b\w*(?:password|passwd|pwd|secret|token)\w*)(?<sep>["']?\s*[:=]\s*)(?<value>"[^"]*"|'[^']*'|[^\s"',;&}\]]+)""",
        RegexOptions.IgnoreCase)]
    private static partial Regex SecretField();

    [GeneratedRegex(@"\b(?<scheme>Negotiate|Bearer|Basic|NTLM)\s+[A-Za-z0-9+/=._~-]{8,}", RegexOptions.IgnoreCase)]
    private static partial Regex AuthorizationBlob();

    public static string Redact(string text)
    {
        text = SecretField().Replace(text, m =>
        {
            var value = m.Groups["value"].Value;
            var quote = value.Length > 0 && value[0] is '"' or '\'' ? value[0].ToString() : "";
            return m.Groups["key"].Value + m.Groups["sep"].Value + quote + Mask + quote;
        });
        return AuthorizationBlob().Replace(text, m => m.Groups["scheme"].Value + " " + Mask);
    }
}
