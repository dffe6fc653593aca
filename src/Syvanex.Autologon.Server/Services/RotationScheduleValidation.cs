using Cronos;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Shared validation for a rotation cron expression.
/// </summary>
public static class RotationScheduleValidation
{
    /// <summary>Validates a raw cron expression (empty is fine; non-empty must be valid 5-field cron).</summary>
    /// <returns>(ok, normalized expression or null when empty, error message or null).</returns>
    public static (bool Ok, string? Value, string? Error) Validate(string? raw)
    {
        // Empty input means no schedule and is valid; the null value tells the caller to clear the
        // stored expression.
        if (string.IsNullOrWhiteSpace(raw)) return (true, null, null);
        string trimmed = raw.Trim();
        try
        {
            CronExpression.Parse(trimmed, CronFormat.Standard);
        }
        catch (CronFormatException)
        {
            return (false, null, "Rotation schedule must be a valid 5-field cron expression (e.g. '0 3 * * *' for 3am daily).");
        }
        // Only the trimmed text is returned, which is the same form the scheduler parses after its
        // own Trim.
        return (true, trimmed, null);
    }
}
