/*
 * Runs an external executable and returns its exit code with its combined output. ProcessRunner is
 * the concrete runner.
 */
using System.Diagnostics;

namespace Syvanex.Autologon.PgProvision;

public record ProcessResult(int ExitCode, string Output);

public interface IProcessRunner
{
    ProcessResult Run(string exe, params string[] args);
    /// <summary>
    /// The default implementation ignores the working directory.
    /// </summary>
    ProcessResult RunIn(string workingDirectory, string exe, params string[] args) => Run(exe, args);
}

public sealed class ProcessRunner : IProcessRunner
{
    // ArgumentList escapes each argument exactly once - never build quoted argument strings.
    public ProcessResult Run(string exe, params string[] args) => RunIn("", exe, args);

    public ProcessResult RunIn(string workingDirectory, string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi) ?? throw new System.InvalidOperationException("could not start " + exe);
        // stderr is drained in the background while stdout is read. This stops a full pipe from
        // blocking the child.
        var stderrTask = proc.StandardError.ReadToEndAsync();
        var stdout = proc.StandardOutput.ReadToEnd();
        var stderr = stderrTask.GetAwaiter().GetResult();
        proc.WaitForExit();
        // stdout and stderr are joined with no separator, then trimmed.
        return new ProcessResult(proc.ExitCode, (stdout + stderr).Trim());
    }
}
