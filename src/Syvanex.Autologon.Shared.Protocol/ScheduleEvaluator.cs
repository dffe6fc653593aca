namespace Syvanex.Autologon.Shared.Protocol;

/// <summary>
/// One boundary the agent must act on: an action that takes effect at a local
/// instant.
/// </summary>
public sealed record ScheduleFiring(ScheduleAction Action, DateTime WhenLocal, ScheduleFiringKind Kind);

public enum ScheduleFiringKind { WindowOpen, WindowClose, Event }

/// <summary>
/// Boundary math for schedules: recurring windows (open/close), instantaneous
/// events, and one-shot forms of both — all evaluated in local time. Pure and
/// side-effect-free.
/// </summary>
public static class ScheduleEvaluator
{
    /// <summary>
    /// Boundaries older than this are never back-filled.
    /// </summary>
    private const int MaxLookbackDays = 8;

    /// <summary>
    /// True when nowLocal falls inside an open window (or a window's one-shot span).
    /// A window whose End is at or before its Start runs across midnight.
    /// Spans are half-open: open at Start, closed at End.
    /// </summary>
    public static bool IsOpen(Schedule schedule, DateTime nowLocal)
    {
        if (schedule is null || !schedule.Enabled) return false;

        foreach (var window in schedule.Windows)
        {
            if (window.IsOneShot)
            {
                if (window.OneShotStartLocal <= nowLocal && nowLocal < window.OneShotEndLocal)
                    return true;
                continue;
            }

            if (!TryParseTime(window.Start, out var start) || !TryParseTime(window.End, out var end)) continue;

            // Yesterday is checked as well because a window that crosses midnight and opened
            // yesterday may still be open now.
            DateTime[] candidateMornings = { nowLocal.Date.AddDays(-1), nowLocal.Date };
            foreach (var day in candidateMornings)
            {
                if (!window.Days.Contains((int)day.DayOfWeek)) continue;
                var opensAt = day + start;
                // Example: Start 22:00, End 06:00 on Monday gives Monday 22:00 to Tuesday 06:00.
                var closesAt = day + (end <= start ? end + TimeSpan.FromDays(1) : end);
                if (opensAt <= nowLocal && nowLocal < closesAt) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when autologon must be blocked: the schedule is enabled, has windows,
    /// and nowLocal is outside all of them.
    /// </summary>
    public static bool BlockAutoLogon(Schedule schedule, DateTime nowLocal)
    {
        // A schedule with no windows never blocks, even when enabled; events alone do not restrict
        // autologon.
        return schedule is not null
            && schedule.Enabled
            && schedule.Windows.Count > 0
            && !IsOpen(schedule, nowLocal);
    }

    /// <summary>
    /// Every boundary whose instant lies in (prevLocal, nowLocal], ordered by time.
    /// Recurring windows contribute one open and one close per day; one-shot
    /// windows and events contribute their own boundaries.
    /// </summary>
    public static IReadOnlyList<ScheduleFiring> Firings(Schedule schedule, DateTime prevLocal, DateTime nowLocal)
    {
        var acc = new List<ScheduleFiring>();
        // An empty or reversed interval yields no firings, so a clock moving backwards never
        // replays boundaries.
        if (schedule is null || !schedule.Enabled || nowLocal <= prevLocal) return acc;

        // Clamp the recurring span model: don't back-fill beyond MaxLookbackDays.
        var from = prevLocal;
        var cutoff = nowLocal.AddDays(-MaxLookbackDays);
        // After a long gap, for example ten days offline, only the last eight days are
        // back-filled.
        if (from < cutoff) from = cutoff;

        // Starts a day early so overnight windows opened the previous day still produce their
        // close.
        for (var day = from.Date.AddDays(-1); day <= nowLocal.Date; day = day.AddDays(1))
        {
            var dow = (int)day.DayOfWeek;

            foreach (var window in schedule.Windows)
            {
                if (window.IsOneShot || !window.Days.Contains(dow)
                    || !TryParseTime(window.Start, out var startTime)
                    || !TryParseTime(window.End, out var endTime)) continue;

                var opens = day + startTime;
                var closes = day + (endTime <= startTime ? endTime + TimeSpan.FromDays(1) : endTime);
                Add(acc, from, nowLocal, new ScheduleFiring(ScheduleAction.Logon, opens, ScheduleFiringKind.WindowOpen));
                Add(acc, from, nowLocal, new ScheduleFiring(window.ClosedAction, closes, ScheduleFiringKind.WindowClose));
            }

            foreach (var evt in schedule.Events)
            {
                if (evt.IsOneShot || !evt.Days.Contains(dow) || !TryParseTime(evt.Time, out var time)) continue;
                Add(acc, from, nowLocal, new ScheduleFiring(evt.Action, day + time, ScheduleFiringKind.Event));
            }
        }

        // One-shot boundaries are added outside the day loop, so each appears at most once and is
        // also limited by the lookback clamp.
        foreach (var window in schedule.Windows)
        {
            if (!window.IsOneShot) continue;
            Add(acc, from, nowLocal, new ScheduleFiring(ScheduleAction.Logon,
                window.OneShotStartLocal!.Value, ScheduleFiringKind.WindowOpen));
            Add(acc, from, nowLocal, new ScheduleFiring(window.ClosedAction,
                window.OneShotEndLocal!.Value, ScheduleFiringKind.WindowClose));
        }

        foreach (var evt in schedule.Events)
            if (evt.IsOneShot)
                Add(acc, from, nowLocal, new ScheduleFiring(evt.Action, evt.OneShotLocal!.Value, ScheduleFiringKind.Event));

        // The list is sorted by time; firings at the same instant keep no guaranteed order because
        // List.Sort is not stable.
        acc.Sort((a, b) => a.WhenLocal.CompareTo(b.WhenLocal));
        return acc;
    }

    /// <summary>The next action after fromLocal within the horizon, else null.</summary>
    public static ScheduleFiring? NextAction(Schedule schedule, DateTime fromLocal, int horizonDays = 8)
    {
        if (schedule is null || !schedule.Enabled) return null;

        var end = fromLocal.AddDays(horizonDays);
        // Because Firings takes (from, to], a firing exactly at fromLocal is excluded, so the >=
        // check only ever passes firings that lie after it.
        for (var start = fromLocal; start < end; start = start.AddDays(MaxLookbackDays))
        {
            var to = start.AddDays(MaxLookbackDays) < end ? start.AddDays(MaxLookbackDays) : end;
            foreach (var firing in Firings(schedule, start, to))
                if (firing.WhenLocal >= fromLocal) return firing;
        }

        return null;
    }

    /// <summary>
    /// Adds the firing when its instant lies in (from, now].
    /// </summary>
    private static void Add(List<ScheduleFiring> acc, DateTime from, DateTime now, ScheduleFiring firing)
    {
        // The lower bound is exclusive and the upper inclusive, so consecutive polls with the same
        // boundary report each firing exactly once.
        if (firing.WhenLocal > from && firing.WhenLocal <= now) acc.Add(firing);
    }

    /// <summary>
    /// Accepts H:mm or HH:mm within 00:00 to 23:59; 24:00, seconds or extra parts are rejected, and
    /// the caller then skips that window or event.
    /// </summary>
    public static bool TryParseTime(string? hhmm, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(hhmm)) return false;
        var parts = hhmm.Split(':');
        if (parts.Length != 2) return false;
        if (!int.TryParse(parts[0], out var hh) || !int.TryParse(parts[1], out var mm)) return false;
        if (hh is < 0 or > 23 || mm is < 0 or > 59) return false;
        time = new TimeSpan(hh, mm, 0);
        return true;
    }
}
