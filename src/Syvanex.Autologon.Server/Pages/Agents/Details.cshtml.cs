using Cronos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;
using Syvanex.Autologon.Shared.Protocol;
using System.Linq;
using System.Security.Claims;

namespace Syvanex.Autologon.Server.Pages.Agents;

public partial class DetailsModel : PageModel
{
    // Commands the console can queue for an agent. (value = wire type token, label = UI text)
    public static readonly (string value, string label)[] IssuableCommands =
    {
        ("force-logoff", "Force logoff"),
        ("force-logon", "Force logon"),
        ("refetch-config", "Refetch config"),
        ("re-enroll", "Re-enroll"),
        ("update-agent", "Update agent"),
    };

    // Weekday abbreviations, Sun→Sat, indexed by the schedule's 0..6 day numbering.
    private static readonly string[] DayAbbr =
        { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    private readonly AutologonDbContext _db;
    private readonly CredentialResetService _resets;
    private readonly AdResetService _adReset;
    private readonly AgentDeletionService _deletions;
    private readonly ILogger<DetailsModel> _logger;

    public DetailsModel(AutologonDbContext db, CredentialResetService resets, AdResetService adReset,
        AgentDeletionService deletions, ILogger<DetailsModel> log)
    { _db = db; _resets = resets; _adReset = adReset; _deletions = deletions; _logger = log; }

    public Agent? Agent { get; private set; }
    public string GroupName { get; private set; } = "";
    public long CurrentVersion { get; private set; }
    public bool ConfigInSync { get; private set; }

    /// <summary>Credential summary shown on the page — username and type only, never the secret.</summary>
    public CredentialView? Credential { get; private set; }
    public List<PolicyRow> Policy { get; private set; } = new();

    /// <summary>True when Ctrl+Alt+Del is blocked for this device.</summary>
    public bool CtrlAltDelBlocked { get; private set; }

    public List<Command> Commands { get; private set; } = new();
    public List<CredentialAudit> AuditTrail { get; private set; } = new();

    /// <summary>The effective schedule rendered as readable lines (empty when no schedule is effective).
    /// Visibility into the policy is essential to debugging why an agent might not be opening when expected.</summary>
    public List<string> ScheduleLines { get; private set; } = new();

    /// <summary>True when this agent carries its own schedule override (otherwise inherited from the group).</summary>
    public bool ScheduleOverridden { get; private set; }

    /// <summary>Human description of the next scheduled action (open/close), or null when nothing is
    /// scheduled. Computed from the effective schedule against server NOW. Local time: schedules are
    /// entered and meant in local terms.</summary>
    public string? ScheduleNext { get; private set; }

    [BindProperty] public string? CommandType { get; set; }
    [BindProperty] public string? CommandParams { get; set; }

    /// <summary>Flash messages for the post-redirect re-render (TempData survives the PRG redirect).</summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    /// <summary>Set after a reset to show the new password once.</summary>
    [TempData] public string? ResetNewPassword { get; set; }
    /// <summary>Set after a reveal to show the current password once.</summary>
    [TempData] public string? RevealedPassword { get; set; }

    public async Task<IActionResult> OnGetAsync(Guid id, CancellationToken ct)
    {
        if (!await LoadAsync(id, ct)) return NotFound();
        return Page();
    }

    /// <summary>
    /// POSTs the typed command into the agent's command inbox as a Queued Command row.
    /// </summary>
    public async Task<IActionResult> OnPostIssueAsync(Guid id, CancellationToken ct)
    {
        var agent = await _db.Agents.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent == null) return NotFound();

        var type = CommandType?.Trim();
        // The type must match an allow-list value exactly after trimming; comparison is
        // case-sensitive, so "Force-Logoff" is rejected.
        if (string.IsNullOrEmpty(type) || !IssuableCommands.Any(c => c.value == type))
        {
            StatusMessage = "Unknown or missing command type.";
            StatusIsError = true;
            return RedirectToPage(new { id });
        }

        // Only an allow-listed agent accepts commands.
        if (!agent.IsAllowListed)
        {
            StatusMessage = "Agent is not allow-listed; commands cannot be queued.";
            StatusIsError = true;
            return RedirectToPage(new { id });
        }

        // Whitespace-only params are stored as null rather than an empty string. The text is
        // stored as typed and is not checked to be JSON here.
        var paramsJson = string.IsNullOrWhiteSpace(CommandParams) ? null : CommandParams.Trim();

        var cmd = new Command
        {
            Id = Guid.NewGuid(),
            AgentId = id,
            Type = type,
            ParamsJson = paramsJson,
            State = CommandState.Queued,
            CreatedAt = DateTimeOffset.UtcNow,
            IssuedBy = CurrentUser()
        };
        _db.Commands.Add(cmd);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Console: queued command {CommandId} ({Type}) for agent {AgentId} by {User}",
            cmd.Id, cmd.Type, id, cmd.IssuedBy);

        StatusMessage = $"Queued '{type}' (command {cmd.Id}).";
        StatusIsError = false;
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Resets this agent's password through the credential reset service. The new password is shown
    /// once afterwards.
    /// </summary>
    public async Task<IActionResult> OnPostResetPasswordAsync(Guid id, CancellationToken ct)
    {
        // The reset service owns the whole reset, including persistence; this handler only maps
        // its outcome to the banner and the one-time password display.
        var outcome = await _resets.ResetAsync(id, CurrentUser(), ct);
        if (!outcome.Success)
        {
            StatusMessage = "Password reset failed: " + outcome.Error;
            StatusIsError = true;
            return RedirectToPage(new { id });
        }

        // Stored in TempData so the password survives exactly one redirect and render, then is
        // gone.
        ResetNewPassword = outcome.NewPassword;
        var msg = outcome.AppliedNow
            ? "AD password reset. The session will re-logon with the new password on the next check-in."
            : "Local password reset queued — it applies on the agent's next check-in.";
        // A reset that applied but could not verify is still Success (the password really was changed),
        // yet the operator needs to see the note about it — surface it as a warning, not buried in the
        // message text.
        StatusMessage = outcome.Note == null ? msg : msg + " " + outcome.Note;
        // Only a note containing "could not" turns the banner red; any other note is appended but
        // the message still shows as success. Changing the note wording in the reset service
        // changes this colour.
        StatusIsError = outcome.Note != null &&
                        outcome.Note.Contains("could not", StringComparison.OrdinalIgnoreCase);
        return RedirectToPage(new { id });
    }

    /// <summary>Operator break-glass: decrypt and show the agent's current password once. The reveal
    /// is recorded in the audit trail.</summary>
    public async Task<IActionResult> OnPostRevealAsync(Guid id, CancellationToken ct)
    {
        var outcome = await _resets.RevealAsync(id, CurrentUser(), ct);
        if (!outcome.Success)
        {
            StatusMessage = "Reveal failed: " + outcome.Error;
            StatusIsError = true;
            return RedirectToPage(new { id });
        }
        // Like the reset password, shown on the next render only; recording the reveal is left to
        // the reset service.
        RevealedPassword = outcome.Password;
        StatusMessage = "Password revealed below (once). This reveal was recorded in the audit trail.";
        StatusIsError = false;
        return RedirectToPage(new { id });
    }

    /// <summary>Approve an agent awaiting first enrollment. Sets the allow-list flag, after which the
    /// agent is accepted from its next check-in.</summary>
    public async Task<IActionResult> OnPostApproveAsync(Guid id, CancellationToken ct)
    {
        var agent = await _db.Agents.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent == null) return NotFound();

        // Checked before the pending-state test so that approving an agent already in service
        // reports success instead of an error.
        if (agent.EnrollmentState == AgentEnrollmentState.Enrolled && agent.IsAllowListed)
        {
            StatusMessage = "Agent is already approved and in service.";
            StatusIsError = false;
            return RedirectToPage(new { id });
        }

        // Only PendingApproval may move to Enrolled; a Revoked agent is refused here and has to
        // come back through enrollment.
        if (agent.EnrollmentState != AgentEnrollmentState.PendingApproval)
        {
            StatusMessage = "Only an agent awaiting approval can be approved. A revoked agent must re-enroll with a fresh token to return.";
            StatusIsError = true;
            return RedirectToPage(new { id });
        }

        agent.IsAllowListed = true;
        agent.EnrollmentState = AgentEnrollmentState.Enrolled;
        await _db.SaveChangesAsync(ct);
        _logger.LogWarning("Console: agent {AgentId} ({Host}) approved into service by {User}",
            id, agent.Hostname, CurrentUser());
        StatusMessage = $"Agent {agent.Hostname} approved - it is allow-listed and will be accepted from its next check-in.";
        StatusIsError = false;
        return RedirectToPage(new { id });
    }

    /// <summary>True when the signed-in operator holds the Admin role.</summary>
    public bool IsAdmin => User.FindFirstValue("autologon:role") == "Admin";

    /// <summary>Admin-only resolution of a possible-clone flag - "this really is the same machine".
    /// Accepts the current machine for this agent and resumes delivery.</summary>
    public async Task<IActionResult> OnPostAcceptMachineAsync(Guid id, CancellationToken ct)
    {
        // The role check runs before any lookup, so a non-admin gets Forbid even for an id that
        // does not exist.
        if (!IsAdmin) return Forbid();

        var agent = await _db.Agents.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent == null) return NotFound();

        if (agent.CloneSuspectedAt == null)
        {
            StatusMessage = "This agent is not flagged as a possible clone.";
            StatusIsError = false;
            return RedirectToPage(new { id });
        }

        // Mutates the tracked entity; the log entry below reads MachineFingerprint after the call
        // so it records the newly pinned value, and one SaveChanges commits both.
        AgentClonePolicy.AcceptCurrentMachine(agent);
        _db.ServerLogEntries.Add(new ServerLogEntry
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Category = ServerLogCategory.AgentIdentity,
            AgentId = agent.Id,
            Message = $"Possible-clone flag on {agent.Hostname ?? agent.Id.ToString()} resolved as 'same machine' by {CurrentUser()}; delivery resumed.",
            Detail = $"now pinned {agent.MachineFingerprint}"
        });
        await _db.SaveChangesAsync(ct);
        _logger.LogWarning(
            "Console: possible-clone flag on agent {AgentId} ({Host}) resolved as the same machine by {User}",
            id, agent.Hostname, CurrentUser());

        StatusMessage =
            "Accepted as the same machine. Config and commands resume from its next check-in. " +
            "If another machine checks in with this identity, it will be flagged again.";
        StatusIsError = false;
        return RedirectToPage(new { id });
    }

    /// <summary>Revoke an agent from the allow-list.</summary>
    public async Task<IActionResult> OnPostRevokeAsync(Guid id, CancellationToken ct)
    {
        // Revoke the service identity rather than deleting it: the agent stays in the list with its
        // history.
        var agent = await _db.Agents.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent == null) return NotFound();

        // Revoking twice is reported as an error and leaves EnrollmentState untouched, so a
        // pending agent that was never allow-listed also lands here and stays pending.
        if (!agent.IsAllowListed)
        {
            StatusMessage = "Agent is already revoked.";
            StatusIsError = true;
            return RedirectToPage(new { id });
        }

        agent.IsAllowListed = false;
        agent.EnrollmentState = AgentEnrollmentState.Revoked;
        await _db.SaveChangesAsync(ct);
        _logger.LogWarning("Console: agent {AgentId} ({Host}) revoked from the allow-list by {User}",
            id, agent.Hostname, CurrentUser());
        StatusMessage = $"Agent {agent.Hostname} revoked - it is refused from its next check-in. Its record and history are kept; use Delete to forget it entirely.";
        StatusIsError = false;
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Remove an agent entirely — the opposite end of the lifecycle from allow-or-revoke. Choose Revoke
    /// unless the goal is literally to make the server forget the agent.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(Guid id, CancellationToken ct)
    {
        var outcome = await _deletions.DeleteAsync(id, CurrentUser(), ct);
        if (!outcome.Success)
        {
            StatusMessage = "Delete failed: " + outcome.Error;
            StatusIsError = true;
            return RedirectToPage(new { id });
        }

        // TempData is written through the indexer rather than the properties because the redirect
        // goes to another page; the keys must stay equal to the property names so the fleet page
        // can read them back.
        TempData[nameof(StatusMessage)] =
            $"Agent {outcome.Hostname} deleted (forgotten). If it is still installed it will be rejected on its next check-in.";
        TempData[nameof(StatusIsError)] = false;
        // The agent no longer exists, so redirecting back to this page would end in NotFound; the
        // fleet list is the landing page instead.
        return RedirectToPage("/Fleet/Index");
    }

    /// <summary>
    /// Claims are tried in order: "email", the WS-Federation email claim, then "name"; with none
    /// present the actor recorded everywhere is "console".
    /// </summary>
    private string CurrentUser() =>
        User.FindFirstValue("email") ??
        User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress") ??
        User.FindFirstValue("name") ?? "console";

    private async Task<bool> LoadAsync(Guid id, CancellationToken ct)
    {
        var agent = await _db.Agents.AsNoTracking()
            .Include(a => a.Group)
            .Include(a => a.Config).ThenInclude(c => c!.Credential)
            .FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent == null) return false;

        Agent = agent;
        GroupName = agent.Group?.Name ?? "(none)";
        // No config row is version 0.
        CurrentVersion = agent.Config?.ConfigVersion ?? 0;
        // An agent reports its config version; a mismatch means it has not yet applied the latest
        // row. With no config row, CurrentVersion is 0, so an agent reporting 0 reads as in sync.
        ConfigInSync = CurrentVersion == agent.LastKnownConfigVersion;

        // Credential section: username, domain and type only — display never needs the secret.
        var cred = agent.Config?.Credential;
        if (cred != null)
        {
            var isAd = cred.Type == CredentialType.ActiveDirectory;
            // AD auto-reset is possible only when the credential's domain resolves.
            var adReady = isAd && await _adReset.ResolveDomainAsync(cred.Domain, ct) != null;
            Credential = new CredentialView(
                cred.Type.ToString(), cred.Username, cred.Domain, isAd, adReady);
        }

        Policy = BuildPolicy(agent.Group, agent.Config);
        CtrlAltDelBlocked = CtrlAltDelBlock.IsBlocked(agent, agent.Config, agent.Group);

        // Schedule: effective = agent config override (if any), else group. Rendering it here is what makes
        // schedules debuggable — "why isn't this agent opening?" is only answerable if the policy is visible.
        var scheduleJson = agent.Config?.ScheduleJson ?? agent.Group?.ScheduleJson;
        ScheduleOverridden = agent.Config?.ScheduleJson != null;
        var sched = Schedule.TryParse(scheduleJson);
        // A disabled schedule shows no lines and no next action, the same as having none.
        if (sched != null && sched.Enabled)
        {
            ScheduleLines = DescribeScheduleLines(sched);
            // DateTime.Now is used because schedules are meant in server-local terms; the 8 is
            // passed through to the evaluator as is.
            var next = ScheduleEvaluator.NextAction(sched, DateTime.Now, 8);
            if (next != null)
                ScheduleNext = $"{next.Action} at {next.WhenLocal.ToString("ddd " + DisplayHelpers.TimeFormat)}";
        }

        // Command history and credential audit rows are read-only here — no tracking needed.
        Commands = await _db.Commands.AsNoTracking()
            .Where(c => c.AgentId == id)
            .ToListAsync(ct);
        // Sorting happens in memory after loading every command for the agent, newest first.
        Commands = Commands.OrderByDescending(c => c.CreatedAt).ToList();

        var allAudit = await _db.CredentialAudits.AsNoTracking()
            .Where(a => a.AgentId == id)
            .ToListAsync(ct);
        // Only the newest 50 audit rows are shown, though all rows for the agent are loaded before
        // the cut.
        AuditTrail = allAudit.OrderByDescending(a => a.TimestampUtc).Take(50).ToList();

        return true;
    }

    /// <summary>Cron rendering for a human: the cron is evaluated in this server's local zone and the
    /// next occurrence is shown in server-local time.</summary>
    private static string DescribeRotation(string? cron, bool enabled)
    {
        // Blank cron shows a dash; a disabled rotation shows the raw cron without computing a next
        // time.
        if (string.IsNullOrWhiteSpace(cron)) return "—";
        if (!enabled) return cron + " (rotation off)";
        try
        {
            var next = CronExpression.Parse(cron.Trim(), CronFormat.Standard)
                .GetNextOccurrence(DateTime.UtcNow, TimeZoneInfo.Local, inclusive: false);
            return next is { } n
                ? $"{cron} — next {TimeZoneInfo.ConvertTimeFromUtc(n, TimeZoneInfo.Local).ToString(DisplayHelpers.DateTimeFormat)} (server-local)"
                : cron;
        }
        catch (CronFormatException)
        {
            // A malformed cron renders as text instead of failing the whole page load.
            return cron + " (invalid cron)";
        }
    }

    // Day numbers are 0=Sun..6=Sat; anything outside that range is ignored.
    private static string Days(IEnumerable<int> days)
    {
        // Duplicates are removed and days sorted, so [3,1,1,9] renders as "Mon,Wed"; an empty or
        // all-invalid list shows "(no days)".
        var list = days.Where(d => d is >= 0 and <= 6).Distinct().OrderBy(d => d).ToList();
        return list.Count == 0 ? "(no days)" : string.Join(",", list.Select(d => DayAbbr[d]));
    }

    internal static string OnOff(bool b) => b ? "on" : "off";

    /// <summary>
    /// A null override means inherit: the group value is shown and the row is not marked
    /// overridden. An explicit false override still counts as overridden.
    /// </summary>
    internal static PolicyRow Row(string label, bool? ovr, bool groupVal) =>
        new(label, OnOff(ovr ?? groupVal), ovr.HasValue);

    /// <summary>
    /// Credential summary read for display — Username, Domain and Type only, never a decrypted value.
    /// <see cref="IsActiveDirectory"/> and <see cref="AdDomainConfigured"/> tell whether AD auto-reset
    /// is possible.
    /// </summary>
    public record CredentialView(string Type, string Username, string Domain,
        bool IsActiveDirectory, bool AdDomainConfigured);

    /// <summary>
    /// One policy line: UI label, rendered value ("on"/"off" or text) and whether it is overridden on
    /// the agent.
    /// </summary>
    public record PolicyRow(string Label, string Value, bool Overridden);

    /// <summary>
    /// Renders an effective schedule as readable lines for the policy page, so that an operator can see
    /// at a glance exactly what the agent will be doing.
    /// </summary>
    private static List<string> DescribeScheduleLines(Schedule s)
    {
        var lines = new List<string>();
        foreach (var w in s.Windows)
        {
            if (w.IsOneShot)
            {
                // One-shot windows are assumed to carry both local start and end; the
                // null-forgiving access throws if either is missing.
                lines.Add(
                    $"Window (once): {w.OneShotStartLocal!.Value.ToString(DisplayHelpers.DateTimeFormat)} → {w.OneShotEndLocal!.Value.ToString(DisplayHelpers.DateTimeFormat)}, close: {w.ClosedAction}");
            }
            else
            {
                lines.Add($"Window: {Days(w.Days)} {w.Start}–{w.End}, close: {w.ClosedAction}");
            }
        }
        foreach (var e in s.Events)
        {
            if (e.IsOneShot)
            {
                // One-shot events likewise require OneShotLocal to be set.
                lines.Add($"Event: {e.Action} once at {e.OneShotLocal!.Value.ToString(DisplayHelpers.DateTimeFormat)}");
            }
            else
            {
                lines.Add($"Event: {e.Action} {Days(e.Days)} at {e.Time}");
            }
        }
        return lines;
    }
}
