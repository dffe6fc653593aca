/*
 * Shows one group and its member agents, returning 404 for an unknown id. The group row and the
 * agents whose GroupId matches are both read without change tracking. The members are then sorted
 * and mapped to AgentRow for display. StatusMessage and StatusIsError arrive through TempData from
 * Edit's redirect.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Pages.Groups;

public class DetailsModel : PageModel
{
    private readonly AutologonDbContext _db;

    public DetailsModel(AutologonDbContext db)
    {
        _db = db;
        Agents = new List<AgentRow>();
    }

    // A member agent with its enrollment state.
    public record AgentRow(
        Guid Id,
        string Hostname,
        AgentEnrollmentState State,
        bool AllowListed,
        DateTimeOffset? LastSeen);

    public Group? Group { get; private set; }
    public List<AgentRow> Agents { get; private set; }

    /// <summary>Banner set by Edit, carried across its redirect.</summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    public async Task<IActionResult> OnGetAsync(Guid id, CancellationToken ct)
    {
        var g = await _db.Groups.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (g == null) return NotFound();
        Group = g;

        var members = await _db.Agents.AsNoTracking()
            .Where(a => a.GroupId == id)
            .ToListAsync(ct);
        // Sorting runs in memory after the query. A null hostname sorts as an empty string, ahead
        // of named agents, and any blank or whitespace hostname is displayed as "(unknown)".
        Agents = members
            .OrderBy(a => a.Hostname ?? "")
            .Select(a => new AgentRow(
                a.Id,
                string.IsNullOrWhiteSpace(a.Hostname) ? "(unknown)" : a.Hostname!,
                a.EnrollmentState, a.IsAllowListed, a.LastSeenAt))
            .ToList();
        return Page();
    }
}
