/*
 * Lists every group for the console index, with the default group first and the rest ordered by
 * name. The query projects straight into Row without change tracking, so only those columns and a
 * per-group member count are read.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;

namespace Syvanex.Autologon.Server.Pages.Groups;

public class IndexModel : PageModel
{
    private readonly AutologonDbContext _db;

    public IndexModel(AutologonDbContext db)
    {
        _db = db;
        Groups = new List<Row>();
    }

    public record Row(
        Guid Id,
        string Name,
        bool IsDefault,
        int AgentCount,
        bool AutoLogon,
        bool AutoUnlock,
        bool RotationEnabled,
        int PollIntervalSeconds);

    public List<Row> Groups { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Groups = await _db.Groups.AsNoTracking()
            .OrderByDescending(g => g.IsDefault)
            .ThenBy(g => g.Name)
            .Select(g => new Row(
                g.Id, g.Name, g.IsDefault, g.Agents.Count,
                g.AutoLogon, g.AutoUnlock, g.RotationEnabled,
                g.PollIntervalSeconds))
            .ToListAsync(ct);
    }
}
