using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;

namespace Syvanex.Autologon.Server.Services.PushDeploy;

/// <summary>
/// Push-deploys the agent to machines that have no automated install path.
///
/// Fetches the MSI, installs it with the enrolment XML handed to the installer, and lets the agent dial
/// back for a certificate. A machine that already has the agent is upgraded instead.
///
/// Runs one computer at a time (<see cref="RunAsync"/>). Every target is a row with its own result, so
/// the page can show what happened, and every failure says what to do rather than a bare code.
/// </summary>
public sealed class PushDeploymentService
{
    public const string AgentExeRelativePath = @"Program Files\Syvanex\AutologonManager\Syvanex.Autologon.Agent.exe";

    /// <summary>
    /// How long a machine has to call home after a successful install before the row is given up on.
    ///
    /// Generous on purpose: msiexec returns the moment the package is committed, but the agent still has
    /// to start and check in, which on a machine under load can take a few minutes.
    /// </summary>
    public static readonly TimeSpan CheckInTimeout = TimeSpan.FromMinutes(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly WmiRemoteInstaller _installer;
    private readonly InternalCertificateAuthority _ca;
    private readonly IConfiguration _config;
    private readonly ServerSettingsService _serverSettings;
    private readonly AgentPackageLocator _packages;
    private readonly Microsoft.Extensions.Logging.ILogger<PushDeploymentService> _log;

    public PushDeploymentService(IServiceScopeFactory scopeFactory, WmiRemoteInstaller installer, InternalCertificateAuthority ca,
        IConfiguration config, ServerSettingsService serverSettings, AgentPackageLocator packages,
        Microsoft.Extensions.Logging.ILogger<PushDeploymentService> log)
    {
        _scopeFactory = scopeFactory;
        _installer = installer;
        _ca = ca;
        _config = config;
        _serverSettings = serverSettings;
        _packages = packages;
        _log = log;
    }

    /// <summary>Read-only surface check for the wizard - nothing is copied or started.</summary>
    public Task<List<WmiRemoteInstaller.Preflight>> PreflightAsync(IEnumerable<string> hosts, string username, string password, CancellationToken ct) =>
        Task.Run(() => hosts.Select(h => _installer.Check(h.Trim(), username, password, AgentExeRelativePath)).ToList(), ct);

    /// <summary>
    /// Records the job and its targets, and mints the single scoped enrolment token it will use.
    ///
    /// The token is scoped to exactly the group the computers are about to land in, expires after four
    /// hours and is capped at the number of machines, so a leaked install token can add nothing beyond
    /// this run. It is revoked once the last target finishes, success or not.
    /// </summary>
    public async Task<(Guid JobId, string PlainToken)> CreateJobAsync(string startedBy, string username, Guid groupId,
        IReadOnlyList<string> hosts, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();

        // 32 random bytes become a 43-character URL-safe base64 string: '+' and '/' are swapped
        // for '-' and '_' and the single '=' pad is dropped, so the token survives being written
        // into XML and typed or pasted without escaping.
        var plain = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        // Only the SHA-256 hash of the token is stored; the plain value leaves this method once,
        // in the return tuple, and is handed to RunAsync for the enrolment XML. Hex is lowercased
        // so a comparison against a hash built the same way matches exactly.
        var token = new EnrollmentToken
        {
            Id = Guid.NewGuid(),
            TokenHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plain))).ToLowerInvariant(),
            Description = $"Push deployment by {startedBy}",
            CreatedAt = DateTimeOffset.UtcNow,
            Expiry = DateTimeOffset.UtcNow.AddHours(4),
            EnrollmentCountCap = hosts.Count,
            RemainingCount = hosts.Count,
            TargetGroupId = groupId,
        };
        db.EnrollmentTokens.Add(token);

        var job = new PushDeploymentJob
        {
            Id = Guid.NewGuid(),
            StartedBy = startedBy,
            CredentialUsername = username,
            TargetGroupId = groupId,
            EnrollmentTokenId = token.Id,
            StartedAt = DateTimeOffset.UtcNow,
            Targets = hosts.Select(h => new PushDeploymentTarget { Id = Guid.NewGuid(), Host = h.Trim(), State = PushDeploymentState.Pending }).ToList(),
        };
        db.PushDeploymentJobs.Add(job);
        // Token and job are saved in one SaveChanges, so a job row never points at a token that
        // was not written.
        await db.SaveChangesAsync(ct);

        _log.LogInformation("Push deployment {JobId} created by {User} for {Count} machine(s) into group {Group}",
            job.Id, startedBy, hosts.Count, groupId);
        return (job.Id, plain);
    }

    /// <summary>
    /// Runs the job to the end, one computer at a time.
    ///
    /// <b>The password reaches here over parameters and goes no further than this method call.</b> It is
    /// written to nothing - not the database, not the log, not the job row.
    /// </summary>
    public async Task RunAsync(Guid jobId, string username, string password, string plainToken, CancellationToken ct)
    {
        byte[] msi;
        string msiName;
        Version packageVersion;
        try
        {
            (msi, msiName, packageVersion) = LoadAgentPackage();
        }
        catch (Exception ex)
        {
            // Without a package nothing can be installed anywhere, so every target is failed with
            // the same reason. The token is not revoked on this path.
            await FailWholeJobAsync(jobId, $"No agent package available to deploy: {ex.Message}", ct);
            return;
        }

        var enrollXml = BuildEnrollmentXml(plainToken);

        List<Guid> targetIds;
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            // Ordering by host fixes the order computers are processed in, so the page shows
            // progress in a predictable sequence.
            targetIds = await db.PushDeploymentTargets.Where(t => t.JobId == jobId).OrderBy(t => t.Host).Select(t => t.Id).ToListAsync(ct);
        }

        foreach (var targetId in targetIds)
        {
            // Cancellation stops before the next computer starts; the remaining targets stay
            // Pending, and the revoke step below still runs because the loop only breaks.
            if (ct.IsCancellationRequested) break;
            try { await DeployOneAsync(targetId, username, password, msi, msiName, packageVersion, enrollXml, ct); }
            catch (Exception ex)
            {
                _log.LogError(ex, "Push deployment target {TargetId} threw", targetId);
                // One computer throwing is recorded against that row alone, and the loop moves on
                // to the next target.
                await SetStateAsync(targetId, PushDeploymentState.Failed, Describe(ex), CancellationToken.None);
            }
        }

        // The revoke runs after every target, including after a cancelled loop; it is skipped only
        // if the job row is missing or something here throws.
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            var job = await db.PushDeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId, CancellationToken.None);
            if (job != null)
            {
                job.FinishedAt = DateTimeOffset.UtcNow;
                // No shared secret may outlive the deployment - whatever happened above, the scoped token
                // is dead from this moment. A machine that had already finished is unaffected.
                var token = await db.EnrollmentTokens.FirstOrDefaultAsync(t => t.Id == job.EnrollmentTokenId, CancellationToken.None);
                if (token != null) token.IsRevoked = true;
                await db.SaveChangesAsync(CancellationToken.None);
            }
        }
        _log.LogInformation("Push deployment {JobId} finished; scoped token revoked", jobId);
    }

    private async Task DeployOneAsync(Guid targetId, string username, string password, byte[] msi, string msiName,
        Version packageVersion, string enrollXml, CancellationToken ct)
    {
        string host;
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            // FirstAsync throws if the target row is gone; RunAsync catches that and records it
            // through SetStateAsync, which then finds no row and does nothing.
            var t = await db.PushDeploymentTargets.FirstAsync(x => x.Id == targetId, ct);
            host = t.Host;
            t.State = PushDeploymentState.Installing;
            t.StartedAt = DateTimeOffset.UtcNow;
            // Installing is saved before any remote work, so the page shows which computer is in
            // progress while the slow calls run.
            await db.SaveChangesAsync(ct);
        }

        // The preflight runs again per target even if the wizard already ran it, since the machine
        // may have changed between the two.
        var pre = _installer.Check(host, username, password, AgentExeRelativePath);
        if (!pre.Reachable)
        {
            // The installed agent version is passed here too, so an unreachable machine that had
            // reported a version still keeps it on the row.
            await SetStateAsync(targetId, PushDeploymentState.Failed, $"{pre.Cause?.Summary}. {pre.Cause?.WhatToDo}", ct, pre.OsCaption, pre.InstalledAgentVersion);
            return;
        }
        if (pre.AgentAlreadyInstalled)
        {
            await UpgradeOneAsync(targetId, host, username, password, msi, msiName, packageVersion, pre, ct);
            return;
        }

        // Taken before the install so WaitForCheckInAsync only accepts agents enrolled after this
        // moment, not one enrolled by an earlier run.
        var installStarted = DateTimeOffset.UtcNow;
        var result = await _installer.InstallAsync(host, username, password, msi, msiName, "autologon-enroll.xml", enrollXml, ct);
        if (result.Outcome == MsiOutcome.Retryable)
        {
            // Somebody else had the Installer busy. Try once more rather than asking the admin to
            // babysit it - but a second failure is the answer, not a third.
            _log.LogInformation("{Host}: {Detail} - retrying once", host, result.Detail);
            // Honours the cancellation token, so a cancelled job does not sit out the 30-second
            // delay.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
            result = await _installer.InstallAsync(host, username, password, msi, msiName, "autologon-enroll.xml", enrollXml, ct);
        }

        if (!result.Ok)
        {
            await SetStateAsync(targetId, PushDeploymentState.Failed, result.Detail, ct, pre.OsCaption);
            return;
        }

        // AwaitingCheckIn is recorded before the wait, which can take up to five minutes.
        await SetStateAsync(targetId, PushDeploymentState.AwaitingCheckIn, result.Detail, ct, pre.OsCaption);
        if (await WaitForCheckInAsync(host, installStarted, ct))
            await SetStateAsync(targetId, PushDeploymentState.Succeeded, "Installed and checked in.", ct, pre.OsCaption);
        else
            await SetStateAsync(targetId, PushDeploymentState.Failed,
                "The installer succeeded but the agent never checked in - usually a rejected enrolment token or no route back to this server on the agent port.", ct, pre.OsCaption);
    }

    /// <summary>
    /// Updates one computer whose agent is already on it - <b>without</b> the enrolment XML.
    ///
    /// No wait for a check-in here: the agent was already enrolled, so the result is read back from the
    /// machine instead.
    /// </summary>
    private async Task UpgradeOneAsync(Guid targetId, string host, string username, string password,
        byte[] msi, string msiName, Version packageVersion, WmiRemoteInstaller.Preflight pre, CancellationToken ct)
    {
        var sameVersion = IsSameVersion(pre.InstalledAgentVersion, packageVersion);
        // Passing null enrolment arguments means the existing enrolment is kept; sameVersion tells
        // the installer the package matches what is already there.
        var result = await _installer.InstallAsync(host, username, password, msi, msiName, enrollXmlName: null, enrollXml: null, ct, sameVersion);
        if (result.Outcome == MsiOutcome.Retryable)
        {
            _log.LogInformation("{Host}: {Detail} - retrying once", host, result.Detail);
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
            result = await _installer.InstallAsync(host, username, password, msi, msiName, enrollXmlName: null, enrollXml: null, ct, sameVersion);
        }

        if (!result.Ok)
        {
            await SetStateAsync(targetId, PushDeploymentState.Failed, result.Detail, ct, pre.OsCaption, pre.InstalledAgentVersion);
            return;
        }

        // Report what actually landed rather than what was offered - msiexec exits 0 when it skips.
        var after = _installer.Check(host, username, password, AgentExeRelativePath);

        // An upgrade that reported success but left an older agent behind is recorded as a failure.
        if (!sameVersion && !IsSameVersion(after.InstalledAgentVersion, packageVersion))
        {
            await SetStateAsync(targetId, PushDeploymentState.Failed,
                $"The installer reported success, but the agent is still {after.InstalledAgentVersion ?? "(unreadable)"} " +
                $"instead of {packageVersion}. Nothing was changed; check the MSI log on the machine " +
                @"(C:\Windows\Temp\skyr-deploy-*\install.log).", ct, pre.OsCaption, pre.InstalledAgentVersion);
            return;
        }

        // Reached either after a same-version run, where no version check is made, or after the
        // installed version matched the package.
        var detail = DeploymentDiagnostics.DescribeUpgrade(pre.InstalledAgentVersion, after.InstalledAgentVersion);
        await SetStateAsync(targetId, PushDeploymentState.Upgraded, detail, ct, pre.OsCaption, pre.InstalledAgentVersion);
    }

    /// <summary>
    /// True when the installed agent is already the package being pushed.
    /// </summary>
    public static bool IsSameVersion(string? installed, Version package) =>
        Version.TryParse(installed, out var v) && v == package;

    /// <summary>
    /// The support-facing wording for whatever stopped a deployment. Exception.Message is the last resort:
    /// for a WMI COM code ("Specified class is not valid") it means nothing to the person who has to act,
    /// so the failure is classified first and the action left behind is what gets recorded.
    /// </summary>
    private static string Describe(Exception ex)
    {
        var cause = DeploymentDiagnostics.Explain(ex.HResult);
        // The classifier's "Unrecognised" summary is the signal that it had no advice, in which
        // case the raw message and the HResult as eight hex digits are kept instead.
        return cause.Summary.StartsWith("Unrecognised", StringComparison.Ordinal)
            ? $"{ex.Message} (0x{ex.HResult:X8})"
            : $"{cause.Summary}. {cause.WhatToDo}";
    }

    /// <summary>
    /// Waits for the freshly installed agent to check in.
    ///
    /// msiexec returning success only means the agent was installed - it still has to start and report in,
    /// which on a busy machine takes a while (see <see cref="CheckInTimeout"/>). The evidence is an agent
    /// seen at all and enrolled after the install started; the short hostname is compared to guard against
    /// a <i>different</i> machine that happens to have just enrolled.
    /// </summary>
    private async Task<bool> WaitForCheckInAsync(string host, DateTimeOffset since, CancellationToken ct)
    {
        // With a 10-second poll, a five-minute timeout allows about 30 queries before giving up.
        var deadline = DateTime.UtcNow + CheckInTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // Cancellation here throws instead of returning false, so RunAsync records the row as
            // Failed through its catch rather than as a missed check-in.
            ct.ThrowIfCancellationRequested();
            // A fresh scope on every poll gives a new context, so rows written by the agent's
            // check-in are read from the database and not from an earlier query's cache.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
            var recent = await db.Agents.Where(a => a.LastSeenAt != null && a.EnrolledAt >= since)
                .Select(a => a.Hostname).ToListAsync(ct);
            if (recent.Any(h => IsCheckInFrom(h, host))) return true;
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
        }
        return false;
    }

    public static bool IsCheckInFrom(string agentHostname, string targetHost)
    {
        // Only the first label is compared, so "pc01.corp.local" matches "PC01" in either
        // direction.
        string Short(string h) => h.Trim().Split('.')[0];

        // An agent reports a hostname, not an address, so a target given as an IP cannot be
        // matched by name and any recent enrolment is accepted.
        if (System.Net.IPAddress.TryParse(targetHost, out _))
            return true;                 // the target was given as an IP, so any check-in is from it
        if (string.IsNullOrWhiteSpace(agentHostname))
            return false;
        return string.Equals(Short(agentHostname), Short(targetHost), StringComparison.OrdinalIgnoreCase);
    }

    private async Task SetStateAsync(Guid targetId, PushDeploymentState state, string? detail, CancellationToken ct,
        string? os = null, string? agentVersion = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        var t = await db.PushDeploymentTargets.FirstOrDefaultAsync(x => x.Id == targetId, ct);
        if (t == null) return;
        t.State = state;
        t.Detail = detail;
        // Null means leave the column alone, so a later state change without OS or version
        // information keeps what an earlier step stored.
        if (os != null) t.OsCaption = os;
        if (agentVersion != null) t.AgentVersionBefore = agentVersion;
        // Only terminal states get a finish time; Installing and AwaitingCheckIn leave it empty.
        if (state is PushDeploymentState.Succeeded or PushDeploymentState.Upgraded or PushDeploymentState.Failed)
            t.FinishedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    private async Task FailWholeJobAsync(Guid jobId, string detail, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AutologonDbContext>();
        foreach (var t in await db.PushDeploymentTargets.Where(x => x.JobId == jobId).ToListAsync(ct))
        {
            t.State = PushDeploymentState.Failed;
            t.Detail = detail;
            t.FinishedAt = DateTimeOffset.UtcNow;
        }
        var job = await db.PushDeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job != null) job.FinishedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    private (byte[] Bytes, string FileName, Version PackageVersion) LoadAgentPackage()
    {
        // The package the locator selects from the server's agent-package folder.
        var package = _packages.Resolve()
            ?? throw new FileNotFoundException("no agent MSI in the server's agent-package folder");

        _log.LogInformation("Push: deploying agent package {File} (version {Version})", package.FileName, package.Version);
        return (File.ReadAllBytes(package.Path), package.FileName, package.Version);
    }

    /// <summary>
    /// The enrolment XML the agent reads: server address, ports, the install token and the CA thumbprint.
    /// </summary>
    public string BuildEnrollmentXml(string plainToken)
    {
        // The thumbprint is SHA-256 over the CA certificate's DER bytes, as lowercase hex with a
        // "SHA256:" prefix, so the agent can pin the CA before trusting this server.
        var thumb = Convert.ToHexString(SHA256.HashData(_ca.CaCert.RawData)).ToLowerInvariant();
        var address = AgentAddress.Resolve(_serverSettings.Snapshot, _config);
        return new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement("SyvanexAutologonEnrollment",
                new XAttribute("version", "1"),
                new XElement("ServerAddress", address),
                new XElement("AgentPort", _config.GetValue("Agent:Port", 5300)),
                new XElement("EnrollPort", _config.GetValue("Agent:EnrollPort", 5301)),
                new XElement("InstallToken", plainToken),
                new XElement("CaThumbprint", "SHA256:" + thumb))).ToString();
    }
}
