namespace Syvanex.Autologon.Server.Services;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Tunables for the automatic CA rotation, read from configuration (Pki:* keys).
/// Negative or unparsable values fall back to the default, and the interval is at least one second so the loop
/// cannot hot-loop.
/// </summary>
public sealed record CaAutoRotationOptions
{
    public bool Enabled { get; init; } = true;
    public double RotationLeadDays { get; init; } = 365;
    public double MinWindowDays { get; init; } = 30;
    public double AgentStaleDays { get; init; } = 30;
    public double DeadlineDays { get; init; } = 30;
    public double IntervalSeconds { get; init; } = 3600;
    public double StartupDelaySeconds { get; init; } = 60;

    public static CaAutoRotationOptions From(IConfiguration c)
    {
        // Parsing is culture-invariant so "1.5" reads the same under any server locale; negative,
        // missing or unparsable values take the default, and zero is kept.
        double N(string key, double def) =>
            double.TryParse(c["Pki:" + key], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : def;
        // Defaults come from a fresh instance so the property initializers stay the single source
        // of default values.
        var d = new CaAutoRotationOptions();
        // Only a value parsing as false disables rotation; a missing or misspelled value leaves it
        // enabled.
        var enabled = !bool.TryParse(c["Pki:AutoRotation"], out var b) || b; // anything but explicit false = on
        return new()
        {
            Enabled = enabled,
            RotationLeadDays = N("RotationLeadDays", d.RotationLeadDays),
            MinWindowDays = N("MinWindowDays", d.MinWindowDays),
            AgentStaleDays = N("AgentStaleDays", d.AgentStaleDays),
            DeadlineDays = N("RotationDeadlineDays", d.DeadlineDays),
            IntervalSeconds = Math.Max(1, N("AutoRotationIntervalSeconds", d.IntervalSeconds)), // hot-loop guard
            StartupDelaySeconds = N("AutoRotationStartupDelaySeconds", d.StartupDelaySeconds),
        };
    }
}

/// <summary>
/// One evaluation of the CA-rotation policy. <paramref name="Step"/> is what should happen on this tick; the
/// "blocked" fields are set when a step is due but unsafe (reported, not acted on); <paramref name="Note"/> is an
/// informational status line for the settings card.
/// </summary>
public sealed record CaAutoDecision(
    CaAutoStep Step,
    string? BlockedStep = null,
    string? BlockReason = null,
    int BlockingAgents = 0,
    string? Note = null);

/// <summary>A CA rotation status message, shown either as a warning or as information.</summary>
public sealed record CaRotationBanner(bool IsWarning, string Text);
