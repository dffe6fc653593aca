using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Outcome of a local admin login attempt: result of a local password check, including the
/// lockout end so the page can surface a friendly "try again after X" message.
/// </summary>
/// <param name="Outcome">The result class.</param>
/// <param name="User">The matched user on a Success outcome; null otherwise.</param>
/// <param name="LockedUntilUtc">For LockedOut, the instant until which login stays locked (for the message); null otherwise.</param>
public sealed record LocalLoginResult(
    LocalLoginOutcome Outcome,
    AdminUser? User = null,
    DateTimeOffset? LockedUntilUtc = null)
{
    /// <summary>
    /// Shared instance for every rejected attempt. Records are immutable, so one copy can serve all
    /// callers; it carries no user and no lockout time.
    /// </summary>
    public static LocalLoginResult Invalid { get; } = new(LocalLoginOutcome.Invalid);
}
