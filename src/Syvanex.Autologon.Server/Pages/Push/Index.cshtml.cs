using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;
using Syvanex.Autologon.Server.Services.PushDeploy;

namespace Syvanex.Autologon.Server.Pages.Push;

/// <summary>
/// Push deployment: list the machines, give one admin account to <i>install</i>
/// with, have it laid down remotely, and watch the fleet turn green as
/// each agent checks in.
///
/// Deliberately Console-gated; see the note on
/// <see cref="Services.PushDeploy.PushDeploymentService"/> for why the admin
/// credential is read once from the form and never stored.
/// </summary>
[Authorize(Policy = "ConsoleUser")]
public class IndexModel(
    AutologonDbContext db,
    PushDeploymentService push,
    AgentPackageLocator packages,
    IHostApplicationLifetime lifetime,
    ILogger<IndexModel> log) : PageModel
{
    [BindProperty]
    public string Username { get; set; } = "";

    [BindProperty]
    public string Password { get; set; } = "";

    /// <summary>One machine per line, or separated by commas. Names or IPs.</summary>
    [BindProperty]
    public string Hosts { get; set; } = "";

    [BindProperty]
    public Guid GroupId { get; set; }

    [BindProperty]
    public IFormFile? MachinesCsv { get; set; }

    public List<SelectListItem> GroupOptions { get; private set; } = [];
    public List<Services.PushDeploy.WmiRemoteInstaller.Preflight> PreflightResults { get; private set; } = [];
    public PushDeploymentJob? LatestJob { get; private set; }
    public bool AgentPackageAvailable => AgentPackage is not null;
    public AgentPackage? AgentPackage { get; private set; }

    [TempData]
    public string? StatusMessage { get; set; }

    [TempData]
    public bool StatusIsError { get; set; }

    public async Task OnGetAsync(CancellationToken ct) => await LoadAsync(ct);

    public async Task<IActionResult> OnPostPreflightAsync(CancellationToken ct)
    {
        // Loaded first so that every failure path returning Page() still has the group list,
        // latest job and package state to render.
        await LoadAsync(ct);

        var hosts = await ResolveHostsAsync(ct);
        if (hosts.Count == 0)
            return Fail("List at least one machine, or upload a CSV.");
        // Username must have non-space text but Password is only checked for emptiness, since a
        // password may be all spaces. Password is passed untrimmed for the same reason.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
            return Fail("Enter the credentials to connect with.");

        PreflightResults = await push.PreflightAsync(hosts, Username.Trim(), Password, ct);
        log.LogInformation("Push preflight by {User} against {Count} machine(s)",
            User.Identity?.Name, hosts.Count);
        return Page();
    }

    public async Task<IActionResult> OnPostDeployAsync(CancellationToken ct)
    {
        await LoadAsync(ct);

        var hosts = await ResolveHostsAsync(ct);
        if (hosts.Count == 0)
            return Fail("List at least one machine, or upload a CSV.");
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
            return Fail("Enter the credentials to connect with.");
        // Guid.Empty is the unbound value, meaning no group was picked and no default group
        // exists.
        if (GroupId == Guid.Empty)
            return Fail("Choose the group the new agents should join.");
        if (!AgentPackageAvailable)
            return Fail("No agent installer is available on the server to push. Add one under Deploy first.");

        var actor = User.Identity?.Name ?? "(unknown)";
        // The job row is created before the background run starts, so the redirect's LoadAsync can
        // already show it as the latest job.
        var (jobId, plainToken) = await push.CreateJobAsync(actor, Username.Trim(), GroupId, hosts, ct);

        // The agent takes a while to download and install, so the page returns
        // immediately and this carries on. The admin password lives only in this
        // closure for the lifetime of the run.
        var user = Username.Trim();
        // Copied into locals before the closure so the run never reads the page model's bound
        // properties after the request ends.
        var pw = Password;
        // The run is detached from the request: CancellationToken.None so it is never cancelled at
        // start, and RunAsync gets ApplicationStopping rather than the request token, which ends
        // when the redirect is sent. Failures are only logged, since nothing awaits this task.
        _ = Task.Run(async () =>
        {
            try { await push.RunAsync(jobId, user, pw, plainToken, lifetime.ApplicationStopping); }
            catch (Exception ex) { log.LogError(ex, "Push deployment {JobId} failed", jobId); }
        }, CancellationToken.None);

        // Stored in TempData so it survives the redirect and shows once on the following GET.
        StatusMessage = $"Deploying to {hosts.Count} machine(s). Progress appears below; a machine is "
                        + "only green once its agent has checked in.";
        StatusIsError = false;
        return RedirectToPage();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        GroupOptions = await db.Groups
            .OrderBy(g => g.Name)
            .Select(g => new SelectListItem(g.Name, g.Id.ToString()))
            .ToListAsync(ct);

        // Only fills in the default group when none was posted, so a chosen group survives a
        // re-render after a failed post.
        if (GroupId == Guid.Empty)
        {
            var def = await db.Groups.FirstOrDefaultAsync(g => g.IsDefault, ct);
            if (def is not null) GroupId = def.Id;
        }

        // The latest job by StartedAt, with its targets, is the only run shown; older runs are not
        // loaded.
        LatestJob = (await db.PushDeploymentJobs
            .Include(j => j.Targets)
            .OrderByDescending(j => j.StartedAt)
            .FirstOrDefaultAsync(ct));

        AgentPackage = packages.Resolve();
    }

    /// <summary>
    /// Reads machines out of a CSV export, which in practice means the CMDB or AD
    /// spreadsheet people already have. Only the first column is read, so a
    /// <c>hostname,ip,owner</c> file works, though anything from column two on is
    /// ignored.
    ///
    /// Comment lines (<c>#</c>) and a header row are tolerated. Quoted fields are
    /// unwrapped, which covers exports that quote everything.
    /// </summary>
    /// <remarks>
    /// Deliberately tolerant rather than strict. A push against a mistyped row
    /// fails on that row and moves on, which is the useful outcome; refusing the
    /// whole file over one bad line would not be.
    /// </remarks>
    public static List<string> ParseHostsCsv(string csv)
    {
        var hosts = new List<string>();
        // Splitting on both '\n' and '\r' turns CRLF into an empty line between rows, which the
        // length check below skips.
        foreach (var raw in (csv ?? "").Split('\n', '\r'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            // Only the first column is kept. A quoted first field containing a comma is cut at
            // that comma, so "a,b" yields a.
            var first = line.Split(',')[0].Trim().Trim('"').Trim();
            if (first.Length == 0)
                continue;

            // Header words are only checked until the first machine is taken; a real
            // machine called "Name" further down should not be dropped.
            if (hosts.Count == 0 && HeaderWords.Contains(first))
                continue;

            hosts.Add(first);
        }

        // Deduplicated case-insensitively, so "PC01" and "pc01" count as one machine; the first
        // spelling seen is kept.
        return hosts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static readonly HashSet<string> HeaderWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "hostname", "host", "machine", "machinename", "name", "computer", "computername", "device",
    };

    /// <summary>
    /// A ready-made spreadsheet for the common case, downloaded rather than expected
    /// to exist already. Shows the shape being asked for and nothing else, so an
    /// admin filling it in only has to delete the example rows.
    ///
    /// The note about IPs is deliberately in the file: the reason for preferring an
    /// IP over a name is a DNS SPN quirk, and that is exactly the sort of thing
    /// somebody chasing their second ticket about it wishes their predecessor had
    /// written down.
    /// </summary>
    public IActionResult OnGetSampleCsv()
    {
        var sample = string.Join('\n', new[]
        {
            "hostname",
            "# One machine per line. Only the first column is read, so extra columns are fine - keep",
            "# any asset tags, owners or notes you like alongside and they will be ignored.",
            "# Names or IP addresses both work. An IP forces NTLM instead of Kerberos, which is the",
            "# usual workaround when a name trips an SPN mismatch.",
            "pc01.corp.local",
            "pc02.corp.local",
            "10.0.0.51",
            "",
        });

        // UTF-8 without a byte-order mark, so the first line reads as "hostname" and the parser's
        // header skip matches it.
        return File(System.Text.Encoding.UTF8.GetBytes(sample), "text/csv", "machines-sample.csv");
    }

    /// <summary>
    /// The typed machines and the uploaded CSV merged into one deduplicated list, so
    /// an admin can paste a few names and still attach the export they were given.
    /// </summary>
    private async Task<List<string>> ResolveHostsAsync(CancellationToken ct)
    {
        var hosts = ParseHosts(Hosts);

        // An empty upload is treated the same as no upload.
        if (MachinesCsv is { Length: > 0 })
        {
            using var reader = new StreamReader(MachinesCsv.OpenReadStream());
            hosts.AddRange(ParseHostsCsv(await reader.ReadToEndAsync(ct)));
            // Deduplicated again after merging, since a machine may be both typed and in the CSV;
            // typed entries come first and keep their spelling.
            hosts = hosts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        return hosts;
    }

    public static List<string> ParseHosts(string raw) =>
        (raw ?? "")
            .Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private IActionResult Fail(string message)
    {
        StatusMessage = message;
        StatusIsError = true;
        return Page();
    }
}
