namespace Syvanex.Autologon.PgProvision;

public record UninstallOptions(string DataDir, string AdminFile, string ServiceName, bool Purge)
{
    public string DataDir { get; init; } = DataDir;
    public string AdminFile { get; init; } = AdminFile;
    public string ServiceName { get; init; } = ServiceName;
    public bool Purge { get; init; } = Purge;
}

/// <summary>
/// Stops and deletes the service, and when purging also removes the credential file, data directory
/// and staging folders.
/// </summary>
public sealed class Uninstaller
{
    private readonly IProcessRunner _runner;
    private readonly ISystemProbe _probe;
    private readonly IFileSystem _fs;
    // ~30 s: covers a checkpoint at shutdown; past it we don't block the uninstall, because a STOP_PENDING
    // service must always be deletable (see WaitForServiceStopped).
    private const int MaxStopPollAttempts = 30;
    private static readonly TimeSpan StopPollInterval = TimeSpan.FromSeconds(1);

    public Uninstaller(IProcessRunner runner, ISystemProbe probe, IFileSystem fs)
    { _runner = runner; _probe = probe; _fs = fs; }

    public int Uninstall(UninstallOptions o)
    {
        if (_probe.ServiceExists(o.ServiceName))
        {
            // The stop result is ignored; an already stopped service is fine because the wait
            // below handles it.
            _runner.Run("sc.exe", ["stop", o.ServiceName]);
            WaitForServiceStopped(o.ServiceName);
            var del = _runner.Run("sc.exe", ["delete", o.ServiceName]);
            // A failed delete is reported but not fatal, so the purge still runs.
            if (del.ExitCode != 0)
                Console.Error.WriteLine($"pg-provision uninstall: 'sc delete {o.ServiceName}' exit {del.ExitCode}: {del.Output}");
        }

        if (o.Purge)
        {
            TryDelete(o.AdminFile);
            TryDelete(o.DataDir);
            // Parent-resolved staging scan. The install root is a fixed system location
            // (ProgramData on NT 6.2+; machine TEMP below that, else %SystemRoot%\Temp).
            var root = o.DataDir.TrimEnd('\\', '/');
            // For "C:\\ProgramData\\pg\\data" this scans "C:\\ProgramData\\pg" for "data.*"
            // siblings.
            var parent = Path.GetDirectoryName(root);
            if (!string.IsNullOrEmpty(parent))
                foreach (var stale in _fs.EnumerateDirectories(parent, Path.GetFileName(root) + ".*"))
                    TryDelete(stale);
        }
        // Always returns 0; problems appear only as warnings on stderr.
        return 0;
    }

    // Stop is asynchronous: SCM has the STOP acked once SERVICE_STOP_PENDING, but the service does not
    // cease until the postmaster finishes a checkpoint and exits. Polling for SERVICE_STOPPED / FAILED is
    // best-effort by design: if the wait exceeds the polling budget (a long checkpoint, a slow disk, a hung
    // child process), proceed with the delete anyway, because an SCM entry stuck in STOP_PENDING is itself an
    // irrecoverable state, so a bounded backstep is always acceptable.
    private void WaitForServiceStopped(string serviceName)
    {
        for (int i = 0; i < MaxStopPollAttempts; i++)
        {
            var q = _runner.Run("sc.exe", ["query", serviceName]);
            var output = q.Output ?? "";
            // A plain text match on the sc query output; either word ends the wait.
            if (output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase) ||
                output.Contains("FAILED", StringComparison.OrdinalIgnoreCase))
                return;
            // No sleep after the last attempt, so the total wait is at most 29 seconds of
            // sleeping.
            if (i < MaxStopPollAttempts - 1) Thread.Sleep(StopPollInterval);
        }
    }

    // Lax on reachability failures (ACL holds, in-use, missing path) because uninstall must
    // best-effort-unwind a half-built cluster, but never to swallow the cause silently — surface it as a
    // warning with the plain remediation.
    private void TryDelete(string path)
    {
        try { _fs.Delete(path); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"pg-provision uninstall: WARNING - could not delete '{path}': {ex.Message} (left in place - " +
                $"re-run uninstall, or delete it by hand, once whatever holds it open has released it)");
        }
    }
}
