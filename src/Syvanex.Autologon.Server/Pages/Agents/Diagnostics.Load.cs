using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Pages.Shared;

namespace Syvanex.Autologon.Server.Pages.Agents;

public partial class DiagnosticsModel
{
    /// <summary>
    /// Loads the agent, its effective diagnostics switch (its own setting, else the group's) and
    /// one page of its collected lines, newest first, filtered by text and source. False when the
    /// agent does not exist.
    /// </summary>
    private async Task<bool> LoadAsync(Guid id, CancellationToken ct)
    {
        var agent = await _db.Agents.AsNoTracking()
            .Include(a => a.Group)
            .Include(a => a.Config)
            .FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent is null) return false;

        Id = agent.Id;
        Hostname = agent.Hostname ?? agent.Id.ToString();
        IsExplicitOverride = agent.Config?.Diagnostics is not null;
        DiagnosticsOn = agent.Config?.Diagnostics ?? agent.Group?.Diagnostics ?? false;

        var all = _db.AgentLogs.AsNoTracking().Where(l => l.AgentId == id);
        TotalLogCount = await all.CountAsync(ct);
        LastReceivedUtc = await all.MaxAsync(l => (DateTimeOffset?)l.ReceivedAtUtc, ct);

        var q = all;
        if (!string.IsNullOrWhiteSpace(Q))
        {
            var term = $"%{Q.Trim()}%";
            q = q.Where(l => EF.Functions.ILike(l.Text, term));
        }
        if (!string.IsNullOrWhiteSpace(Source))
        {
            var source = Source.Trim();
            q = q.Where(l => l.Source == source);
        }

        FilteredCount = await q.CountAsync(ct);
        // Only offered sizes are honoured; anything else falls back to 50 rows.
        var size = PagerModel.PageSizes.Contains(Size) ? Size : 50;
        PageNumber = PagerModel.Clamp(PageNumber, Math.Max(1, (int)Math.Ceiling(FilteredCount / (double)size)));

        Logs = await q
            .OrderByDescending(l => l.Id)
            .Skip((PageNumber - 1) * size)
            .Take(size)
            .Select(l => new LogRow(l.TimestampUtc, l.Source, l.Text))
            .ToListAsync(ct);

        Pager = new PagerModel
        {
            Page = PageNumber, Size = size, TotalCount = FilteredCount,
            RouteValues = BuildRouteValues(), FormId = "logFilters",
        };
        return true;
    }
}
