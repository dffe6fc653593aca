using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Server.Services.PushDeploy;

/// <summary>
/// Installs the agent MSI on a domain workstation with no agent on it:
/// authenticate over DCOM with explicit credentials, copy the installer over
/// the admin share, start msiexec through Win32_Process.Create, poll until the
/// process is gone, then read its verbose log back over the admin share.
///
/// The credential is explicit and per-call.
///
/// Prerequisites on the target (the caller surfaces these as Problem, it does
/// not try to fix them):
///   * TCP 445 and 135 reachable (SMB for the file copy, DCOM for WMI)
///   * an administrative account usable over the network
///   * Remote Service Management (DCOM/WMI) permitted on the firewall
/// </summary>
public sealed class WmiRemoteInstaller
{
    private readonly ILogger<WmiRemoteInstaller> _log;

    public WmiRemoteInstaller(ILogger<WmiRemoteInstaller> log) => _log = log;

    /// <summary>
    /// The agent's DisplayName in Programs and Features, matched against the
    /// Uninstall registry keys to read the installed version.
    /// </summary>
    public const string AgentDisplayName = "Syvanex Autologon Manager Agent";

    /// <summary>The file name the installer is staged as when no enrolment is passed.</summary>
    public const string UpgradeMsiFileName = "Syvanex-Autologon-Agent-upgrade.msi";

    private static ConnectionOptions Options(string username, string password) => new()
    {
        Username = username,
        Password = password,
        Impersonation = ImpersonationLevel.Impersonate,
        Authentication = AuthenticationLevel.PacketPrivacy,
        Timeout = TimeSpan.FromSeconds(45),
    };

    /// <summary>
    /// Confirms the target is reachable, that the credential gets a session on
    /// it, and reads the OS caption plus whatever agent version is already
    /// installed - without changing anything.
    /// </summary>
    public Preflight Check(string host, string username, string password, string agentExeRelativePath)
    {
        // If the name does not resolve there is no point opening a credential
        // session against it.
        if (!IPAddress.TryParse(host, out _))
        {
            // Only the SocketException from a failed lookup is treated as name not found; any
            // other failure falls through to the WMI connect.
            try { Dns.GetHostAddresses(host); }
            catch (SocketException)
            {
                _log.LogInformation("Preflight failed for {Host}: name not found", host);
                return new Preflight(host, Reachable: false, null, null,
                    "name not found", DeploymentDiagnostics.NameNotFound);
            }
        }

        try
        {
            var scope = new ManagementScope(@"\\" + host + @"\root\cimv2", Options(username, password));
            scope.Connect();

            string? osCaption = null;
            using (var searcher = new ManagementObjectSearcher(
                scope, new ObjectQuery("SELECT Caption FROM Win32_OperatingSystem")))
            foreach (ManagementObject os in searcher.Get())
            {
                // Only the first operating system row is read; the loop breaks after it.
                osCaption = os["Caption"]?.ToString();
                os.Dispose();
                break;
            }

            // The registered product version is preferred; the service binary's
            // file version is the fallback.
            var productVersion = ReadInstalledProductVersion(host, username, password, AgentDisplayName);
            string? binaryVersion = null;
            var c = @"\\" + host + @"\c$";
            try
            {
                // The admin share is opened with the same explicit credential, separately from the
                // DCOM session.
                using (NetworkShareSession.Connect(c, username, password))
                {
                    var exe = Path.Combine(c, agentExeRelativePath);
                    if (File.Exists(exe))
                        binaryVersion = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                }
            }
            catch (Exception ex)
            {
                // Absent rather than wrong: the host still counts as reachable.
                _log.LogDebug(ex, "Preflight: could not read the agent version on {Host}", host);
            }

            return new Preflight(host, Reachable: true, osCaption,
                InstalledAgentVersion: PickAgentVersion(productVersion, binaryVersion),
                Problem: null, Cause: null);
        }
        catch (Exception ex)
        {
            var code = ex.HResult;

            // RPC_S_SERVER_UNAVAILABLE with nothing listening on 135 means the
            // host is not answering at all.
            var cause = code == unchecked((int)0x800706BA) && !TcpPortAnswers(host, 135)
                ? DeploymentDiagnostics.HostNotAnswering
                : DeploymentDiagnostics.Explain(code);

            _log.LogInformation("Preflight failed for {Host}: {Summary}", host, cause.Summary);
            // The raw exception message goes into Problem and the classified cause travels beside
            // it.
            return new Preflight(host, Reachable: false, null, null, ex.Message, cause);
        }
    }

    /// <summary>
    /// Prefers the registered product version and falls back to the service
    /// binary's file version; null when neither is known.
    /// </summary>
    public static string? PickAgentVersion(string? productVersion, string? fileVersion)
        => !string.IsNullOrWhiteSpace(productVersion) ? productVersion
         : string.IsNullOrWhiteSpace(fileVersion) ? null : fileVersion;

    private string? ReadInstalledProductVersion(string host, string username, string password, string displayName)
    {
        try
        {
            // The registry provider lives in root\default, not in root\cimv2 where the other
            // queries run.
            var scope = new ManagementScope(@"\\" + host + @"\root\default", Options(username, password));
            scope.Connect();
            using var reg = new ManagementClass(scope, new ManagementPath("StdRegProv"), null);

            // HKEY_LOCAL_MACHINE as StdRegProv expects it; only the native registry view of the
            // target is read.
            const uint HKLM = 0x80000002;
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            // A failed enumeration yields no names, so the method returns null instead of
            // throwing.
            var keys = InvokeReg(reg, "EnumKey",
                ("hDefKey", HKLM), ("sSubKeyName", uninstall))?["sNames"] as string[] ?? Array.Empty<string>();

            foreach (var key in keys)
            {
                var name = InvokeReg(reg, "GetStringValue",
                    ("hDefKey", HKLM), ("sSubKeyName", uninstall + @"\" + key), ("sValueName", "DisplayName"))?["sValue"] as string;
                // The first key whose DisplayName matches wins; a later duplicate entry is never
                // looked at.
                if (!string.Equals(name, displayName, StringComparison.OrdinalIgnoreCase))
                    continue;

                return InvokeReg(reg, "GetStringValue",
                    ("hDefKey", HKLM), ("sSubKeyName", uninstall + @"\" + key), ("sValueName", "DisplayVersion"))?["sValue"] as string;
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Preflight: could not read the installed agent version from the registry on {Host}", host);
        }
        return null;
    }

    private static ManagementBaseObject? InvokeReg(
        ManagementClass reg, string method, params (string name, object value)[] args)
    {
        using var inArgs = reg.GetMethodParameters(method);
        foreach (var (name, value) in args) inArgs[name] = value;
        return reg.InvokeMethod(method, inArgs, null);
    }

    // A three-second probe; any failure counts as no answer.
    private static bool TcpPortAnswers(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            // Wait returning false means the three seconds ran out; a refused connection throws
            // from Wait and lands in the catch.
            return client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(3)) && client.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs `msiexec /qn /i &lt;installer&gt; ENROLL_XML=&lt;xml&gt; /l*v &lt;log&gt;`
    /// on the target and returns the tail of its verbose log.
    ///
    /// The installer and the enrolment file are copied to a fresh directory
    /// under C:\Windows\Temp on the target, and removed again afterwards so no
    /// enrolment secret is left lying around.
    /// </summary>
    /// <param name="msiFileName">
    /// The file name the installer is staged as when an enrolment file is passed.
    /// When enrollXmlName is null the MSI is staged as
    /// <see cref="UpgradeMsiFileName"/> regardless of <paramref name="msiFileName"/>.
    /// </param>
    public async Task<InstallOutcome> InstallAsync(
        string host, string username, string password,
        byte[] msi, string msiFileName, string? enrollXmlName, string? enrollXml,
        CancellationToken ct,
        // Adds REINSTALL=ALL REINSTALLMODE=vomus so a package of the same
        // version is run again.
        bool reinstallSameVersion = false)
    {
        // Without an enrolment the installer is staged under the fixed upgrade name.
        var stagedMsiName = enrollXmlName is null ? UpgradeMsiFileName : msiFileName;

        // Twelve hex characters of a fresh GUID keep concurrent runs against the same host in
        // separate directories.
        var runId = Guid.NewGuid().ToString("N")[..12];
        // The same directory seen two ways: this local path goes on the msiexec command line, the
        // UNC form below is what this process writes through.
        var remoteDirLocal = @"C:\Windows\Temp\skyr-deploy-" + runId;
        var c = @"\\" + host + @"\c$";
        var remoteDirUnc = Path.Combine(c, @"Windows\Temp\skyr-deploy-" + runId);
        var msiLocal = remoteDirLocal + @"\" + stagedMsiName;
        var logLocal = remoteDirLocal + @"\install.log";
        var xmlUnc = enrollXmlName is null ? null : Path.Combine(remoteDirUnc, enrollXmlName);

        // The share session stays open through the finally, so the cleanup
        // below still reaches the target.
        using var _ = NetworkShareSession.Connect(c, username, password);
        // Created before the try, so a failed create leaves nothing for the finally to clean up.
        Directory.CreateDirectory(remoteDirUnc);
        try
        {
            await File.WriteAllBytesAsync(Path.Combine(remoteDirUnc, stagedMsiName), msi, ct);
            if (xmlUnc is not null)
                await File.WriteAllTextAsync(xmlUnc, enrollXml, ct);

            var scope = new ManagementScope(@"\\" + host + @"\root\cimv2", Options(username, password));
            scope.Connect();

            // The enrolment path is the target's local path, since msiexec runs there and cannot
            // see the UNC form.
            var xmlArg = enrollXmlName is null ? "" : $" ENROLL_XML=\"{remoteDirLocal}\\{enrollXmlName}\"";
            var reinstallArg = reinstallSameVersion ? " REINSTALL=ALL REINSTALLMODE=vomus" : "";
            // The verbose log is the only way back to the exit code, because Win32_Process.Create
            // returns just a process id and not the process's exit status.
            var commandLine = $"msiexec.exe /qn /i \"{msiLocal}\"{xmlArg}{reinstallArg} /l*v \"{logLocal}\"";
            var pid = StartProcess(scope, commandLine);
            if (pid is null)
                return new InstallOutcome(false, MsiOutcome.Failed, "Could not start msiexec on the target.", null);

            _log.LogInformation("{Host}: msiexec started as pid {Pid}", host, pid);

            // Fifteen minutes polled every three seconds is about 300 WMI queries before giving
            // up; the process is not killed on timeout.
            if (!await WaitForExitAsync(scope, pid.Value, TimeSpan.FromMinutes(15), ct))
                return new InstallOutcome(false, MsiOutcome.Failed,
                    "Timed out waiting for msiexec to finish.", null);

            var logUnc = Path.Combine(remoteDirUnc, "install.log");
            var logText = "";
            // The log can still be held open just after the process vanishes, so up to five reads
            // one second apart are tried; an empty file also counts as not yet written.
            for (var attempt = 0; attempt < 5 && string.IsNullOrEmpty(logText); attempt++)
            {
                try { logText = await File.ReadAllTextAsync(logUnc, ct); }
                catch (IOException) { await Task.Delay(1000, ct); }
            }

            // Without a parsed status line the install outcome is unknown, so it is reported as
            // failed, not guessed.
            var code = DeploymentDiagnostics.ParseExitCodeFromLog(logText);
            if (code is null)
                return new InstallOutcome(false, MsiOutcome.Failed,
                    "msiexec finished but its log carried no status line.", Tail(logText));

            var (outcome, detail) = DeploymentDiagnostics.ClassifyMsi(code.Value);

            // When the install did not succeed, lift the failure line out of the
            // log into the summary and keep the numeric exit code beside it.
            if (outcome != MsiOutcome.Installed)
            {
                var extracted = DeploymentDiagnostics.ExtractFailureReason(logText);
                if (extracted is not null)
                    detail = $"{extracted} (msiexec {code.Value})";
            }

            return new InstallOutcome(outcome == MsiOutcome.Installed, outcome, detail, Tail(logText));
        }
        finally
        {
            // The XML only exists to carry the enrolment; do not leave it behind.
            try { if (xmlUnc is not null && File.Exists(xmlUnc)) File.Delete(xmlUnc); }
            catch (Exception ex)
            { _log.LogWarning(ex, "{Host}: could not delete the enrolment file", host); }

            // Remove the staged installer as well.
            try
            {
                var staged = Path.Combine(remoteDirUnc, stagedMsiName);
                if (File.Exists(staged)) File.Delete(staged);
            }
            catch (Exception ex)
            { _log.LogWarning(ex, "{Host}: could not delete the staged installer", host); }
        }
    }

    private static uint? StartProcess(ManagementScope scope, string commandLine)
    {
        using var startup = new ManagementClass(scope, new ManagementPath("Win32_Process"), null);
        using var inArgs = startup.GetMethodParameters("Create");
        inArgs["CommandLine"] = commandLine;
        using var result = startup.InvokeMethod("Create", inArgs, null);

        var returnValue = Convert.ToUInt32(result["ReturnValue"]);
        // A non-zero ReturnValue means Create refused to start the process, and no process id is
        // returned then.
        return returnValue == 0 ? Convert.ToUInt32(result["ProcessId"]) : null;
    }

    private static async Task<bool> WaitForExitAsync(ManagementScope scope, uint pid, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // Cancellation is checked each round as well as in the delay, so a cancel during a
            // slow query still stops the loop.
            ct.ThrowIfCancellationRequested();

            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery($"SELECT ProcessId FROM Win32_Process WHERE ProcessId = {pid}"));
            using var results = searcher.Get();
            // No matching row means the process has exited; a pid reused by another process in the
            // meantime would keep this waiting.
            if (results.Count == 0) return true;

            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
        return false;
    }

    private static string Tail(string text, int lines = 40)
    {
        // An empty or null log gives an empty tail, never null.
        if (string.IsNullOrEmpty(text)) return "";
        var all = text.Split('\n');
        // Splitting on '\n' leaves any '\r' on each line, and joining restores the same
        // separators; for a 100-line log with the default of 40 this skips 60.
        return string.Join('\n', all.Skip(Math.Max(0, all.Length - lines)));
    }

    public sealed record Preflight(
        string Host, bool Reachable, string? OsCaption, string? InstalledAgentVersion,
        string? Problem, DeploymentDiagnostics.Cause? Cause)
    {
        /// <summary>
        /// True when an installed agent version was found on the target.
        /// </summary>
        public bool AgentAlreadyInstalled => !string.IsNullOrEmpty(InstalledAgentVersion);
    };

    public sealed record InstallOutcome(bool Ok, MsiOutcome Outcome, string? Detail, string? MsiLogTail);
}
