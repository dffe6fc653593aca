using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syvanex.Autologon.Shared.Protocol;

/// <summary>
/// A contiguous window over which the account's managed session exists: it opens
/// at Start and closes at End with the configured close action. Either recurring
/// (Start/End on the given days) or one-shot (both one-shot boundaries set).
/// </summary>
public sealed class ScheduleWindow
{
    /// <summary>HH:mm local, open/close of the managed session.</summary>
    public string? Start { get; set; }
    /// <summary>
    /// HH:mm local; an End at or before Start makes the window run past midnight into the next day.
    /// </summary>
    public string? End { get; set; }
    /// <summary>Action when the window closes.</summary>
    public ScheduleAction ClosedAction { get; set; } = ScheduleAction.Logoff;
    /// <summary>Local days (0=Sunday..6=Saturday) the window applies to.</summary>
    public List<int> Days { get; set; } = new();
    /// <summary>One-shot form, in local time. A window is one-shot when BOTH
    /// boundaries are set; Start/End/Days are then ignored and the window is
    /// open during [OneShotStartLocal, OneShotEndLocal).</summary>
    public DateTime? OneShotStartLocal { get; set; }
    public DateTime? OneShotEndLocal { get; set; }

    /// <summary>
    /// Derived and not serialized, so it cannot disagree with the two boundary fields on the wire.
    /// </summary>
    [JsonIgnore]
    public bool IsOneShot => OneShotStartLocal.HasValue && OneShotEndLocal.HasValue;
}

/// <summary>
/// An instantaneous lifecycle action at a local time, recurring on the given
/// days or once.
/// </summary>
public sealed class ScheduleEvent
{
    public ScheduleAction Action { get; set; }
    /// <summary>HH:mm local.</summary>
    public string? Time { get; set; }
    public List<int> Days { get; set; } = new();
    /// <summary>Local-time one-shot.</summary>
    public DateTime? OneShotLocal { get; set; }

    [JsonIgnore]
    public bool IsOneShot => OneShotLocal.HasValue;
}

public sealed class Schedule
{
    /// <summary>
    /// Enums are written by name, nulls are dropped and property names keep their C# casing; agents
    /// and server must share these options for the JSON to round-trip.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = null
    };

    public bool Enabled { get; set; }
    /// <summary>Contiguous managed-session windows.</summary>
    public List<ScheduleWindow> Windows { get; set; } = new();
    /// <summary>Instantaneous events.</summary>
    public List<ScheduleEvent> Events { get; set; } = new();

    public static string Serialize(Schedule schedule) => JsonSerializer.Serialize(schedule, JsonOptions);

    /// <summary>Null when JSON is absent or unreadable — callers fall back to their defaults.</summary>
    public static Schedule? TryParse(string? json)
    {
        // Null, empty or whitespace input yields null rather than an empty schedule.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<Schedule>(json, JsonOptions); }
        catch (JsonException) { return null; }
    }
}

/// <summary>A lifecycle act at a schedule boundary.</summary>
public enum ScheduleAction
{
    /// <summary>Log on to the managed session.</summary>
    Logon = 0,
    /// <summary>End the session.</summary>
    Logoff = 1,
    /// <summary>Lock the session.</summary>
    Lock = 2
}
