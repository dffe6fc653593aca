/*
 * Declares the results of activate, heartbeat and deactivate calls, plus CallHomeException, which
 * tags a failure with a code, an optional HTTP status and a transient flag.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Syvanex.Autologon.Licensing.Client;

/// <summary>
/// Instance metadata attached to activate/heartbeat requests.
/// </summary>
public sealed record InstanceInfo(string Hostname, string Version, string Os);

public sealed record ActivateResult(string ActivationId, string Token);

public sealed record HeartbeatResult(string Token, string Status);

public sealed record DeactivateResult(string Status);

/// <summary>
/// A call-home failure classified by its `code` and HTTP status.
/// </summary>
public sealed class CallHomeException : Exception
{
    /// <summary>
    /// IsTransient is stored as passed; nothing here derives it from the code or the status.
    /// </summary>
    public CallHomeException(string code, string message, HttpStatusCode? status, bool isTransient)
        : base(message)
    {
        Code = code;
        Status = status;
        IsTransient = isTransient;
    }

    public string Code { get; }
    public HttpStatusCode? Status { get; }
    public bool IsTransient { get; }

    /// <summary>
    /// Revocation needs both the "revoked" code and HTTP 410 Gone; that code with any other status
    /// is not revoked.
    /// </summary>
    public bool IsRevoked => Code == "revoked" && Status == HttpStatusCode.Gone;
    public bool IsSiteMismatch => Code == "site_mismatch";
    public bool IsSeatLimit => Code == "seat_limit";
}
