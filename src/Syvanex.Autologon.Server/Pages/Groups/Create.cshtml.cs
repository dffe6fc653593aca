/*
 * Creates a distribution group from a console form. The post handler trims the name and rejects an
 * empty name, a name already in use, or a poll interval under 5 seconds. It then inserts the group
 * and redirects to the group's Details page. Each rejection re-renders this page with Error set
 * and the posted form kept.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Pages.Groups;

// Console-user only — groups are distribution units (policy +
// rotation schedule), not secrets.
[Authorize(Policy = "ConsoleUser")]
public class CreateModel : PageModel
{
    private readonly AutologonDbContext _db;
    private readonly ILogger<CreateModel> _log;

    public CreateModel(AutologonDbContext db, ILogger<CreateModel> log)
    {
        _db = db;
        _log = log;
        Form = new Input();
    }

    [BindProperty] public Input Form { get; set; }
    public string? Error { get; private set; }

    public void OnGet() { }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // A null bound name becomes empty before trimming, so "  Lab  " is stored as "Lab", and an
        // all-space name fails the required check without a database query.
        var name = (Form.Name ?? "").Trim();
        if (string.IsNullOrEmpty(name))
        {
            Error = "Group name is required.";
            return Page();
        }
        // The duplicate check uses the trimmed name, so "Lab " cannot get past an existing "Lab".
        if (await _db.Groups.AnyAsync(g => g.Name == name, ct))
        {
            Error = "A group with that name already exists.";
            return Page();
        }
        if (Form.PollIntervalSeconds < 5)
        {
            Error = "Poll interval must be at least 5 seconds.";
            return Page();
        }

        var group = new Group
        {
            Id = Guid.NewGuid(),
            Name = name,
            AutoLogon = Form.AutoLogon,
            AutoUnlock = Form.AutoUnlock,
            PollIntervalSeconds = Form.PollIntervalSeconds,
            CreatedAt = DateTimeOffset.UtcNow
        };
        _db.Groups.Add(group);
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Console: group '{Name}' created by {User}",
            name, User.Identity?.Name);
        return RedirectToPage("Details", new { id = group.Id });
    }

    public class Input
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// New groups default to auto-logon on and a 60-second poll, with AutoUnlock off.
        /// </summary>
        public bool AutoLogon { get; set; } = true;
        public bool AutoUnlock { get; set; }
        public int PollIntervalSeconds { get; set; } = 60;
    }
}
