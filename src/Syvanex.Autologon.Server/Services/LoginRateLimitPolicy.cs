namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Per-IP+time-window cap on failed login attempts across local and SSO admin sign-ins.
/// The login pages above this are reachable from anywhere, so this guards against
/// credential stuffing/brute force.
///
/// <para>Static and read before every failed-login check, so a change takes effect on
/// the next attempt without a restart.</para>
/// </summary>
public static class LoginRateLimitPolicy
{
    public static bool Enabled { get; set; } = true;

    /// <summary>Allowed failed attempts per IP per window.</summary>
    public static int MaxAttempts { get; set; } = 10;

    /// <summary>
    /// Length of the fixed window. An IP's count resets once this much time has passed since its
    /// window started.
    /// </summary>
    public static int WindowMinutes { get; set; } = 5;
}
