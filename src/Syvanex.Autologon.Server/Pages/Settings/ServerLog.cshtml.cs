/*
 * Shows admins the server's internal log entries, newest first, narrowed by an optional category
 * and a case-insensitive text search, one page at a time. The filter, page number and page size
 * all come from the query string on GET, and LoadAsync does all the work. It counts every row and
 * then the filtered rows, keeps the page number within the filtered page count, and fetches just
 * that page's rows. It then builds the pager, whose route values carry the active filters so that
 * paging links keep them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pages.Shared;

namespace Syvanex.Autologon.Server.Pages.Settings;

/// <summary>The recent internal server activity log, newest first.</summary>
[Authorize(Policy = "ConsoleAdmin")]
public class ServerLogModel : PageModel
{
    private readonly AutologonDbContext _db;

    public ServerLogModel(AutologonDbContext db)
    {
        _db = db;
        Logs = new List<LogRow>();
        PageNumber = 1;
        Size = 50;
    }

    public int TotalCount { get; private set; }
    public int FilteredCount { get; private set; }
    public List<LogRow> Logs { get; private set; }

    /// <summary>Pager state for the partial — page size, total and route values.</summary>
    public PagerModel Pager { get; private set; } = null!;

    // Filters. BindProperty SupportsGet binds the query string, so the values survive
    // page-size changes and shared bookmarks.
    [BindProperty(SupportsGet = true)] public string? Q { get; set; }
    [BindProperty(SupportsGet = true)] public ServerLogCategory? Category { get; set; }

    /// <summary>1-based page number.</summary>
    [BindProperty(SupportsGet = true, Name = "p")] public int PageNumber { get; set; }

    /// <summary>Rows per page; must be one of <see cref="PagerModel.PageSizes"/>.</summary>
    [BindProperty(SupportsGet = true, Name = "size")] public int Size { get; set; }

    /// <summary>A single page row; a record because it comes straight from a projected query.</summary>
    public record LogRow(DateTimeOffset TimestampUtc, ServerLogCategory Category, string Message, string? Detail);

    public async Task OnGetAsync(CancellationToken ct) => await LoadAsync(ct);

    private async Task LoadAsync(CancellationToken ct)
    {
        // This count ignores the filters, so the view can show the filtered count against the full
        // log size.
        TotalCount = await _db.ServerLogEntries.AsNoTracking().CountAsync(ct);

        IQueryable<ServerLogEntry> q = _db.ServerLogEntries.AsNoTracking();
        // The category filter applies only when a category was bound from the query; an absent or
        // unparsable value leaves all categories in.
        if (Category is { } cat)
            q = q.Where(l => l.Category == cat);
        if (!string.IsNullOrWhiteSpace(Q))
        {
            // The term is trimmed and wrapped in % on both sides. ILike makes PostgreSQL match it
            // case-insensitively anywhere in Message, or in Detail when Detail is not null.
            var term = Q.Trim();
            q = q.Where(l => EF.Functions.ILike(l.Message, $"%{term}%")
                             || (l.Detail != null && EF.Functions.ILike(l.Detail, $"%{term}%")));
        }

        FilteredCount = await q.CountAsync(ct);
        // The page count is worked out from the bound Size; both Max calls keep it at least 1 and
        // avoid dividing by zero. For example, 120 filtered rows at size 50 give ceil(2.4) = 3
        // pages, which Clamp gets as the bound for PageNumber. Zero rows still give 1 page.
        PageNumber = PagerModel.Clamp(PageNumber, Math.Max(1, (int)Math.Ceiling(FilteredCount / (double)Math.Max(1, Size))));
        // A size that is not in PagerModel.PageSizes falls back to 50 rows.
        var size = Array.IndexOf(PagerModel.PageSizes, Size) >= 0 ? Size : 50;

        // Ordering by Id descending puts the newest entries first. Page 3 at size 50 skips 100
        // rows, and only the four columns that LogRow needs are selected.
        Logs = await q
            .OrderByDescending(l => l.Id)
            .Skip((PageNumber - 1) * size)
            .Take(size)
            .Select(l => new LogRow(l.TimestampUtc, l.Category, l.Message, l.Detail))
            .ToListAsync(ct);

        Pager = new PagerModel
        {
            Page = PageNumber, Size = size, TotalCount = FilteredCount,
            RouteValues = BuildRouteValues(), FormId = "logFilters",
        };
    }

    /// <summary>
    /// Only filters that are actually set go into the route values, so pager links carry no empty Q
    /// or Category parameters.
    /// </summary>
    private Dictionary<string, string?> BuildRouteValues()
    {
        var rv = new Dictionary<string, string?>();
        if (!string.IsNullOrWhiteSpace(Q)) rv["Q"] = Q;
        if (Category is { } cat) rv["Category"] = cat.ToString();
        return rv;
    }

}
