using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Validates an admin-entered time schedule before it's saved and renders the small
/// human-readable summary shown in tables. <see cref="Canonicalize"/> normalizes the schedule
/// and rejects anything that can't be read.
/// </summary>
public static class ScheduleValidation
{
    /// <summary>
    /// Validates <paramref name="raw"/> and returns it re-serialized in canonical form.
    /// </summary>
    public static (bool Ok, string? Value, string? Error) Canonicalize(string? raw)
    {
        // Blank input clears the schedule rather than failing validation.
        if (string.IsNullOrWhiteSpace(raw)) return (true, null, null); // cleared

        Schedule? parsed = Schedule.TryParse(raw);
        if (parsed is null)
            return (false, null, "The schedule could not be parsed. Please re-check the entries.");

        foreach (ScheduleWindow window in parsed.Windows)
        {
            if (window.IsOneShot)
            {
                // The end-after-start check only runs when both ends are set; a one-off window
                // with an open end passes.
                if (window.OneShotEndLocal is not null && window.OneShotStartLocal is not null
                    && window.OneShotEndLocal <= window.OneShotStartLocal)
                    return (false, null, "A one-off window's end must be after its start.");
            }
            else
            {
                if (window.Days.Count == 0)
                    return (false, null, "A weekly window must have at least one day selected.");
                // Weekly times are checked with the evaluator's own parser so anything saved here
                // can also be evaluated later.
                if (!ScheduleEvaluator.TryParseTime(window.Start, out _) || !ScheduleEvaluator.TryParseTime(window.End, out _))
                    return (false, null, "A window has an invalid time (use HH:mm).");
            }
        }

        foreach (ScheduleEvent ev in parsed.Events)
        {
            // One-off events are not checked here beyond what TryParse already accepts.
            if (ev.IsOneShot) continue;
            if (ev.Days.Count == 0)
                return (false, null, "A weekly event must have at least one day selected.");
            if (!ScheduleEvaluator.TryParseTime(ev.Time, out _))
                return (false, null, "An event has an invalid time (use HH:mm).");
        }

        // The schedule is saved re-serialized from the parsed object, so equivalent input always
        // stores the same text.
        return (true, Schedule.Serialize(parsed), null);
    }

    /// <summary>Short summary for a table cell: "none", "2 window(s), 1 event(s)", etc.</summary>
    public static string Describe(string? scheduleJson)
    {
        Schedule? parsed = Schedule.TryParse(scheduleJson);
        // A disabled schedule reads "none" even when it contains windows or events, matching an
        // absent or unparsable one.
        if (parsed is null || !parsed.Enabled) return "none";

        var parts = new List<string>();
        if (parsed.Windows.Count > 0) parts.Add($"{parsed.Windows.Count} window(s)");
        if (parsed.Events.Count > 0) parts.Add($"{parsed.Events.Count} event(s)");
        // An enabled schedule with no windows and no events is shown separately so it isn't
        // mistaken for "none".
        return parts.Count == 0 ? "enabled (empty)" : string.Join(", ", parts);
    }
}
