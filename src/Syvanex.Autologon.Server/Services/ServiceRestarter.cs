using System.Diagnostics;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Restarts the SyvanexAutologonServer Windows service on demand — the v6
/// "operator-initiated restart" that the port settings page offers, both explicitly
/// (a Restart button) and implicitly (it schedules one after saving changed ports).
/// <para>
/// The server runs as a service, so a plain process exit wouldn't bring it back.
/// We shell a detached <c>cmd</c> that sleeps (briefly outliving our response and any
/// service-stop signal) and then bounces the service via <c>net stop</c>/<c>net start</c>.
/// That detached window is also what widens the port-conflict saga's brief "stopped"
/// gap: the OLD instance releases its binding before the NEW one begins starting.
/// </para>
/// </summary>
public sealed class ServiceRestarter
{
    /// <summary>Must match the service registration (install script / service work stream).</summary>
    public const string ServiceName = "SyvanexAutologonServer";

    private readonly ILogger<ServiceRestarter> _log;

    public ServiceRestarter(ILogger<ServiceRestarter> log)
    {
        _log = log;
    }

    /// <summary>False off-Windows (dev box) — the page uses this to disable the Restart button.</summary>
    public bool CanRestart => OperatingSystem.IsWindows();

    /// <summary>
    /// Schedules a detached restart of the service after <paramref name="delay"/>,
    /// returning immediately so the caller can render its confirmation page first.
    /// One-shot process start — no daemon/watchdog residue on the host.
    /// </summary>
    public void ScheduleRestart(TimeSpan delay)
    {
        if (!CanRestart)
        {
            throw new InvalidOperationException("Service restart is only supported on Windows.");
        }

        // Ceiling then clamp: 0.2s becomes 1s, 90s becomes 60s, and a negative delay becomes 1s.
        var seconds = (int)Math.Ceiling(delay.TotalSeconds);
        seconds = Math.Clamp(seconds, 1, 60);

        // ping-as-sleep: ~seconds before the net stop, so the HTTP 200 has been flushed
        // before the service dies. Plain & chaining means net start still runs even if
        // net stop fails (e.g. service already stopped mid-flight).
        var arguments =
            $"/c ping -n {seconds + 1} 127.0.0.1 >NUL & " +
            $"net stop \"{ServiceName}\" & " +
            $"net start \"{ServiceName}\"";

        // No shell execute and no window, so cmd runs hidden as a direct child.
        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        _log.LogWarning("Operator-initiated restart of the '{Service}' service in {Seconds}s.", ServiceName, seconds);
        // The Process handle is not kept or awaited; the call returns as soon as cmd has started.
        Process.Start(startInfo);
    }
}
