/*
 * Serves a filtered, paged list of agent commands for a Razor page. OnGetAsync builds one query
 * from the bound Q, State and Success filters and counts its matches. It then clamps the page
 * number against that count and fetches one page of Row records, newest first. Finally it hands
 * the paging and filter state to a PagerModel for the view.
 */
using Microsoft.AspNetCore.Mvc;
using AutologonCommandState = Syvanex.Autologon.Server.Data.Models.CommandState;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Pages.Shared;

namespace Syvanex.Autologon.Server.Pages.Commands;

public class IndexModel : PageModel
{
    private readonly AutologonDbContext _db;

    /// <summary>
    /// These defaults stay in place when the query string omits p or size.
    /// </summary>
    public IndexModel(AutologonDbContext db)
    {
        _db = db;
        Commands = new();
        PageNumber = 1;
        Size = 20;
    }

    public List<Row> Commands { get; private set; }
    public int TotalCount { get; private set; }
    public PagerModel Pager { get; private set; } = null!;

    [BindProperty(SupportsGet = true)] public string? Q { get; set; }
    [BindProperty(SupportsGet = true)] public string? State { get; set; }
    [BindProperty(SupportsGet = true)] public string? Success { get; set; }
    [BindProperty(SupportsGet = true, Name = "p")] public int PageNumber { get; set; }
    [BindProperty(SupportsGet = true, Name = "size")] public int Size { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var query = _db.Commands.AsNoTracking().Include(c => c.Agent).AsQueryable();

        if (!string.IsNullOrWhiteSpace(Q))
        {
            // Wrapping the trimmed term in % makes ILike match it anywhere in each field, ignoring
            // case.
            var term = $"%{Q.Trim()}%";
            query = query.Where(c =>
                (c.Agent != null && EF.Functions.ILike(c.Agent.Hostname ?? "", term)) ||
                EF.Functions.ILike(c.Type, term) ||
                (c.IssuedBy != null && EF.Functions.ILike(c.IssuedBy, term)) ||
                (c.ResultDetail != null && EF.Functions.ILike(c.ResultDetail, term)));
        }

        // Null or unrecognised text fails to parse and leaves the state filter off; numeric text
        // also parses.
        if (Enum.TryParse<AutologonCommandState>(State, out var stateVal))
            query = query.Where(c => c.State == stateVal);

        // Any other Success value applies no filter, so rows with a null ResultSuccess appear only
        // then.
        if (Success == "yes") query = query.Where(c => c.ResultSuccess == true);
        else if (Success == "no") query = query.Where(c => c.ResultSuccess == false);

        TotalCount = await query.CountAsync(ct);

        // With TotalCount 45 and Size 20 there are ceil(2.25) = 3 pages. Both Max(1, …) calls keep
        // an empty result at one page and stop division by zero.
        PageNumber = PagerModel.Clamp(PageNumber, Math.Max(1, (int)Math.Ceiling(TotalCount / (double)Math.Max(1, Size))));
        // A size outside PageSizes falls back to 20.
        var size = PagerModel.PageSizes.Contains(Size) ? Size : 20;

        // Page 3 at size 20 skips the 40 newest matches and takes the next 20.
        Commands = await query.OrderByDescending(c => c.CreatedAt)
            .Skip((PageNumber - 1) * size)
            .Take(size)
            .Select(c => new Row(
                c.Id,
                c.AgentId,
                c.Agent.Hostname ?? "(unknown)",
                c.Type,
                c.State,
                c.ResultSuccess,
                c.ResultDetail,
                c.IssuedBy,
                c.CreatedAt))
            .ToListAsync(ct);

        Pager = new PagerModel
        {
            Page = PageNumber,
            Size = size,
            TotalCount = TotalCount,
            RouteValues = BuildRouteValues(),
            FormId = "commandFilters"
        };
    }

    /// <summary>
    /// Only non-blank filters are kept, so the pager's links carry the current search; page and
    /// size are not added here.
    /// </summary>
    private Dictionary<string, string?> BuildRouteValues()
    {
        var values = new Dictionary<string, string?>();
        if (!string.IsNullOrWhiteSpace(Q)) values["Q"] = Q;
        if (!string.IsNullOrWhiteSpace(State)) values["State"] = State;
        if (!string.IsNullOrWhiteSpace(Success)) values["Success"] = Success;
        return values;
    }

    public record Row(
        Guid Id,
        Guid AgentId,
        string Hostname,
        string Type,
        AutologonCommandState State,
        bool? Success,
        string? Detail,
        string? IssuedBy,
        DateTimeOffset Created);
}
