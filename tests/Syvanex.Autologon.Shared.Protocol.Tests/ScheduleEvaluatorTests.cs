/*
 * Tests ScheduleEvaluator on local DateTime values in January 2024, with a shared overnight
 * schedule as the main fixture. IsOpen and BlockAutoLogon are expected to be opposites whenever an
 * enabled schedule has windows. Firings lists window opens, window closes and events that fall in
 * the half-open interval after prev up to and including now, back-filling no more than eight days.
 * NextAction looks ahead within a horizon in days. TryParseTime accepts only H:mm or HH:mm times
 * within one day, and a window with an unreadable time is skipped.
 */
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Shared.Protocol.Tests;

public class ScheduleEvaluatorTests
{
    // 2024-01-01 is a Monday (DayOfWeek 1).
    static DateTime At(int day, int h, int m = 0) => new(2024, 1, day, h, m, 0);

    // Monday 22:00 -> Tuesday 06:00 (locks on close), plus a Wednesday 12:00 logoff event.
    static Schedule Overnight() => new()
    {
        Enabled = true,
        Windows = { new ScheduleWindow { Start = "22:00", End = "06:00", Days = { 1 }, ClosedAction = ScheduleAction.Lock } },
        Events = { new ScheduleEvent { Action = ScheduleAction.Logoff, Time = "12:00", Days = { 3 } } },
    };

    /// <summary>
    /// The start is inclusive and the end exclusive: Monday 22:00 is open and Tuesday 06:00 is
    /// closed. Tuesday 23:00 is closed because the window runs only on Mondays.
    /// </summary>
    [Theory]
    [InlineData(1, 21, 59, false)]
    [InlineData(1, 22, 0, true)]
    [InlineData(2, 5, 59, true)]
    [InlineData(2, 6, 0, false)]
    [InlineData(2, 23, 0, false)]
    public void Overnight_window_is_open_across_midnight_and_blocks_outside(int day, int h, int m, bool open)
    {
        var s = Overnight();
        Assert.Equal(open, ScheduleEvaluator.IsOpen(s, At(day, h, m)));
        Assert.Equal(!open, ScheduleEvaluator.BlockAutoLogon(s, At(day, h, m)));
    }

    [Fact]
    public void Disabled_or_windowless_schedules_never_block()
    {
        var s = Overnight();
        s.Enabled = false;
        Assert.False(ScheduleEvaluator.BlockAutoLogon(s, At(2, 12)));
        Assert.False(ScheduleEvaluator.IsOpen(s, At(1, 23)));
        Assert.Empty(ScheduleEvaluator.Firings(s, At(1, 0), At(3, 0)));
        Assert.Null(ScheduleEvaluator.NextAction(s, At(1, 0)));
        // An enabled schedule with events but no windows still does not block auto-logon.
        Assert.False(ScheduleEvaluator.BlockAutoLogon(new Schedule { Enabled = true, Events = Overnight().Events }, At(2, 12)));
    }

    [Fact]
    public void Firings_report_each_boundary_in_the_half_open_interval_once()
    {
        var s = Overnight();

        // An opening window yields Logon, a closing window yields its ClosedAction (Lock here),
        // and firings come in time order. The upper bound is inclusive, since the Wednesday 12:00
        // event equals now and is listed.
        Assert.Equal(
            [new(ScheduleAction.Logon, At(1, 22), ScheduleFiringKind.WindowOpen),
             new(ScheduleAction.Lock, At(2, 6), ScheduleFiringKind.WindowClose),
             new ScheduleFiring(ScheduleAction.Logoff, At(3, 12), ScheduleFiringKind.Event)],
            ScheduleEvaluator.Firings(s, At(1, 21), At(3, 12)));
        // The lower bound is exclusive: a boundary at prev is not replayed.
        Assert.Equal([At(2, 6)], ScheduleEvaluator.Firings(s, At(1, 22), At(2, 7)).Select(f => f.WhenLocal));
        // A clock moving backwards yields nothing.
        Assert.Empty(ScheduleEvaluator.Firings(s, At(2, 7), At(1, 21)));
    }

    [Fact]
    public void NextAction_crosses_midnight_and_days()
    {
        var s = Overnight();

        // NextAction looks strictly after the given time. From Tuesday 06:00 it skips the close at
        // that instant and returns Wednesday's event. From Wednesday 12:00 it returns the next
        // Monday 22:00 open. A two-day horizon is too short to reach that open, which is over five
        // days ahead.
        Assert.Equal(new ScheduleFiring(ScheduleAction.Lock, At(2, 6), ScheduleFiringKind.WindowClose), ScheduleEvaluator.NextAction(s, At(1, 23)));
        Assert.Equal(new ScheduleFiring(ScheduleAction.Logoff, At(3, 12), ScheduleFiringKind.Event), ScheduleEvaluator.NextAction(s, At(2, 6)));
        Assert.Equal(new ScheduleFiring(ScheduleAction.Logon, At(8, 22), ScheduleFiringKind.WindowOpen), ScheduleEvaluator.NextAction(s, At(3, 12)));
        Assert.Null(ScheduleEvaluator.NextAction(s, At(3, 12), horizonDays: 2));
    }

    [Fact]
    public void One_shot_window_and_event_fire_once_at_their_instants()
    {
        // The one-shot instants override the daily 00:00–23:59 times. The window is closed at
        // 11:00 on Friday, and no recurring firing appears over the ten days.
        var s = new Schedule
        {
            Enabled = true,
            Windows = { new ScheduleWindow { OneShotStartLocal = At(5, 10), OneShotEndLocal = At(5, 11), Start = "00:00", End = "23:59", Days = { 5 } } },
            Events = { new ScheduleEvent { Action = ScheduleAction.Lock, OneShotLocal = At(5, 10, 30) } },
        };

        Assert.True(ScheduleEvaluator.IsOpen(s, At(5, 10)));
        Assert.False(ScheduleEvaluator.IsOpen(s, At(5, 11)));
        Assert.Equal([ScheduleFiringKind.WindowOpen, ScheduleFiringKind.Event, ScheduleFiringKind.WindowClose],
            ScheduleEvaluator.Firings(s, At(1, 0), At(10, 0)).Select(f => f.Kind));
    }

    /// <summary>
    /// Eight days back from January 21 12:00 is January 13 12:00, so the first firing is the open
    /// on January 14 09:00. January 14 through 21 gives eight days with an open and a close each,
    /// 16 firings.
    /// </summary>
    [Fact]
    public void Long_gaps_back_fill_at_most_eight_days()
    {
        var s = new Schedule { Enabled = true, Windows = { new ScheduleWindow { Start = "09:00", End = "10:00", Days = { 0, 1, 2, 3, 4, 5, 6 } } } };

        var firings = ScheduleEvaluator.Firings(s, At(1, 0), At(21, 12));

        Assert.Equal(16, firings.Count);
        Assert.Equal(At(14, 9), firings[0].WhenLocal);
    }

    /// <summary>
    /// Single-digit hours are accepted. Hour 24, minute 60, a seconds part and null are all
    /// rejected.
    /// </summary>
    [Theory]
    [InlineData("7:05", true)]
    [InlineData("24:00", false)]
    [InlineData("12:60", false)]
    [InlineData("12:00:00", false)]
    [InlineData(null, false)]
    public void Times_parse_only_as_H_mm_within_a_day(string? text, bool ok)
    {
        Assert.Equal(ok, ScheduleEvaluator.TryParseTime(text, out _));
        // A window with an unreadable time is skipped rather than treated as open.
        var s = new Schedule { Enabled = true, Windows = { new ScheduleWindow { Start = "00:00", End = text, Days = { 1 } } } };
        // At Monday 00:01 the window from 00:00 to a valid end, such as 7:05, is open. With an
        // invalid end it is ignored, so the schedule reads as closed.
        Assert.Equal(ok, ScheduleEvaluator.IsOpen(s, At(1, 0, 1)));
    }
}
