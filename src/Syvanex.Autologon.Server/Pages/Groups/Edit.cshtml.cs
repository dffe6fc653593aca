/*
 * Edits a group's policy and schedule flags; the name is shown but never changed here. The get
 * handler copies the stored row into Form. The post handler reloads the row with tracking and
 * validates the poll interval, the schedule JSON and the rotation schedule in that order. It then
 * writes the canonical forms back, bumps the config version of each member agent and saves once.
 * Success redirects to Details with a banner in TempData, and any failure re-renders this page
 * with the banner marked as an error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Groups;

// Console-user only — a group's policy/schedule is the distribution unit.
[Authorize(Policy = "ConsoleUser")]
public class EditModel : PageModel
{
    private readonly AutologonDbContext _db;
    private readonly AgentConfigService _configService;
    private readonly ILogger<EditModel> _log;

    public EditModel(AutologonDbContext db, AgentConfigService configService,
        ILogger<EditModel> log)
    {
        _db = db;
        _configService = configService;
        _log = log;
        GroupName = "";
        Form = new Input();
    }

    public Guid Id { get; private set; }
    // Read-only display of the group's name.
    public string GroupName { get; private set; }
    public bool IsDefault { get; private set; }

    [BindProperty] public Input Form { get; set; }

    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    public async Task<IActionResult> OnGetAsync(Guid id, CancellationToken ct)
    {
        var g = await _db.Groups.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (g == null) return NotFound();
        Id = g.Id;
        GroupName = g.Name;
        IsDefault = g.IsDefault;
        Form = new Input
        {
            AutoLogon = g.AutoLogon,
            AutoUnlock = g.AutoUnlock,
            AutoRelogon = g.AutoRelogon,
            LockAfterLogon = g.LockAfterLogon,
            HandleLegalNotice = g.HandleLegalNotice,
            HandleCtrlAltDel = g.HandleCtrlAltDel,
            RotationEnabled = g.RotationEnabled,
            CloseProgramsBeforeLogoff = g.CloseProgramsBeforeLogoff ?? true,
            SuppressNativeAutoLogon = g.SuppressNativeAutoLogon ?? true,
            RotationSchedule = g.RotationSchedule,
            ScheduleJson = g.ScheduleJson,
            PollIntervalSeconds = g.PollIntervalSeconds,
            Diagnostics = g.Diagnostics,
        };
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(Guid id, CancellationToken ct)
    {
        // This load uses tracking, unlike the get handler, so the assignments below are written by
        // SaveChangesAsync.
        var g = await _db.Groups.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (g == null) return NotFound();

        if (Form.PollIntervalSeconds < 5)
        {
            StatusMessage = "Poll interval must be at least 5 seconds.";
            StatusIsError = true;
            // Id, GroupName and IsDefault are not bound on post, so each failing branch refills
            // them from the row before re-rendering, while Form keeps what the user posted. A
            // value of 4 is rejected here and 5 passes.
            Id = g.Id; GroupName = g.Name; IsDefault = g.IsDefault;
            return Page();
        }

        // The canonical outputs are stored rather than the raw text, and nothing is assigned to
        // the row until all three checks pass.
        var (schedOk, schedCanon, schedError) = ScheduleValidation.Canonicalize(Form.ScheduleJson);
        if (!schedOk)
        {
            StatusMessage = schedError;
            StatusIsError = true;
            Id = g.Id; GroupName = g.Name; IsDefault = g.IsDefault;
            return Page();
        }
        var (rotOk, rotCanon, rotError) = RotationScheduleValidation.Validate(Form.RotationSchedule);
        if (!rotOk)
        {
            StatusMessage = rotError;
            StatusIsError = true;
            Id = g.Id; GroupName = g.Name; IsDefault = g.IsDefault;
            return Page();
        }

        g.AutoLogon = Form.AutoLogon;
        g.AutoUnlock = Form.AutoUnlock;
        g.AutoRelogon = Form.AutoRelogon;
        g.LockAfterLogon = Form.LockAfterLogon;
        g.HandleLegalNotice = Form.HandleLegalNotice;
        g.HandleCtrlAltDel = Form.HandleCtrlAltDel;
        g.RotationEnabled = Form.RotationEnabled;
        g.CloseProgramsBeforeLogoff = Form.CloseProgramsBeforeLogoff;
        g.SuppressNativeAutoLogon = Form.SuppressNativeAutoLogon;
        g.RotationSchedule = rotCanon;
        g.ScheduleJson = schedCanon;
        g.PollIntervalSeconds = Form.PollIntervalSeconds;
        g.Diagnostics = Form.Diagnostics;

        // Every policy save bumps the config version of all member
        // agents, so they re-pull.
        var members = await _db.Agents.Where(a => a.GroupId == id).ToListAsync(ct);
        foreach (var a in members)
            await _configService.BumpVersionAsync(a, ct);

        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Console: group {GroupId} policy edited by {User}; bumped {Count} member agent(s)",
            id, User.Identity?.Name, members.Count);

        // With three members this reads "Group policy saved. 3 member agent(s) will re-pull on
        // next poll." and is shown on Details after the redirect.
        StatusMessage = $"Group policy saved. {members.Count} member agent(s) will re-pull on next poll.";
        StatusIsError = false;
        return RedirectToPage("Details", new { id });
    }

    public class Input
    {
        public bool AutoLogon { get; set; }
        public bool AutoUnlock { get; set; }
        public bool AutoRelogon { get; set; }
        public bool LockAfterLogon { get; set; }
        public bool HandleLegalNotice { get; set; }
        public bool HandleCtrlAltDel { get; set; }
        public bool RotationEnabled { get; set; }

        // Default ON when the stored value is NULL.
        public bool CloseProgramsBeforeLogoff { get; set; } = true;
        public bool SuppressNativeAutoLogon { get; set; } = true;

        /// <summary>
        /// Both schedule strings may be null here; the validation helpers decide what counts as
        /// valid.
        /// </summary>
        public string? RotationSchedule { get; set; }
        public string? ScheduleJson { get; set; }
        public int PollIntervalSeconds { get; set; } = 60;
        public bool Diagnostics { get; set; }
    }
}
