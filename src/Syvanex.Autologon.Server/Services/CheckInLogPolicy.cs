namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Decides which agent check-ins are significant enough to write to the
/// per-agent activity log. Logging every routine check-in would bury the
/// meaningful events in noise, so these rules keep the log to: the agent
/// going away and coming back, a change in its reported config version,
/// config delivery and command traffic.
///
/// Pure: no server state.
/// </summary>
public static class CheckInLogPolicy
{
    /// <summary>
    /// Absences shorter than this never mark an away/back transition — poll
    /// jitter, a slow SSL handshake or a brief network blip stay silent.
    /// </summary>
    public static readonly TimeSpan MinAwayGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Away threshold in poll intervals: an agent that has missed three
    /// consecutive check-ins has gone away.
    /// </summary>
    public const int AwayIntervals = 3;

    /// <summary>
    /// Poll intervals below 5 seconds count as 5, and the result never drops under MinAwayGap. A 60
    /// s poll gives 180 s, so 5 minutes applies; a 300 s poll gives 15 minutes.
    /// </summary>
    public static TimeSpan AwayThreshold(int pollIntervalSeconds)
    {
        var poll = TimeSpan.FromSeconds(Math.Max(5, pollIntervalSeconds) * (double)AwayIntervals);
        return poll < MinAwayGap ? MinAwayGap : poll;
    }

    /// <summary>
    /// Reasons this check-in warrants an activity-log entry; empty when it is
    /// routine. Multiple reasons can hold at once.
    /// </summary>
    public static IReadOnlyList<string> Reasons(
        DateTimeOffset? previousSeenUtc, long previousConfigVersion,
        long reportedConfigVersion, bool configSent,
        int commandsAcked, int commandsDelivered,
        int pollIntervalSeconds, DateTimeOffset nowUtc)
    {
        var reasons = new List<string>();
        // With no previous sighting there is no gap and no prior version to compare, so only
        // "first check-in" applies.
        if (previousSeenUtc is null)
        {
            reasons.Add("first check-in");
        }
        else if (nowUtc - previousSeenUtc.Value > AwayThreshold(pollIntervalSeconds))
        {
            // The gap is recomputed here so the text matches the value that crossed the threshold.
            reasons.Add("back after " + Describe(nowUtc - previousSeenUtc.Value) + " without a check-in");
        }

        // On a first check-in the previous version is not a real baseline, so a version change is
        // reported only once the agent has been seen before.
        if (previousSeenUtc is not null && reportedConfigVersion != previousConfigVersion)
        {
            reasons.Add($"now holds config v{reportedConfigVersion} (was v{previousConfigVersion})");
        }

        if (configSent)
        {
            reasons.Add("config update sent");
        }
        if (commandsAcked > 0)
        {
            reasons.Add($"{commandsAcked} command result(s) received");
        }
        if (commandsDelivered > 0)
        {
            reasons.Add($"{commandsDelivered} command(s) delivered");
        }

        return reasons;
    }

    /// <summary>
    /// Picks the largest whole unit: 90 minutes reads "1.5 hours", 36 hours reads "1.5 days", and
    /// under an hour it rounds to whole minutes.
    /// </summary>
    private static string Describe(TimeSpan gap)
    {
        if (gap.TotalDays >= 1)
        {
            return gap.TotalDays.ToString("0.#") + " days";
        }
        if (gap.TotalHours >= 1)
        {
            return gap.TotalHours.ToString("0.#") + " hours";
        }
        return Math.Round(gap.TotalMinutes) + " minutes";
    }
}
