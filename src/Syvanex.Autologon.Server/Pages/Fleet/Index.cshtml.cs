/*
 * Lists the fleet's agents for one page of a filtered, paged table and handles deletion from that
 * table. OnGetAsync narrows the query by the query-string filters, counts the matches, bounds the
 * page number, and loads one page sorted by hostname. It then works out which hostnames are shared
 * by several live agents and turns each agent into a Row with derived sync, certificate, seat and
 * warning values. BuildRouteValues passes the active filters to the pager so page links keep them.
 * The delete handler reports its result through TempData and redirects back to this page.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Licensing;
using Syvanex.Autologon.Server.Pages.Shared;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Fleet;

/// <summary>
/// The Fleet view: every agent, searchable and sortable, with its
/// rotation/version status and, under a hard stop, its seat billing state
/// (licensed / overage / n.a.) inline.
/// </summary>
public class IndexModel(AutologonDbContext db, LicenseService licenseService,
    AgentDeletionService deletions) : PageModel
{
    public List<Row> Agents { get; private set; } = [];
    public int TotalCount { get; private set; }
    public PagerModel Pager { get; private set; } = null!;

    [BindProperty(SupportsGet = true)] public string? Q { get; set; }
    [BindProperty(SupportsGet = true)] public string? State { get; set; }

    [BindProperty(SupportsGet = true)] public string? AllowListed { get; set; }
    [BindProperty(SupportsGet = true)] public string? Seat { get; set; }
    [BindProperty(SupportsGet = true, Name = "p")] public int PageNumber { get; set; } = 1;
    [BindProperty(SupportsGet = true, Name = "size")] public int Size { get; set; } = 20;
    /// <summary>Shown as the banner. Survives the redirect.</summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // This is 30 days ahead, not behind: any certificate that expires before then is flagged
        // as expiring soon in its Row.
        var cutoff = DateTimeOffset.UtcNow.AddDays(30);
        // Fetched once and used twice: its licensed and overage id sets drive both the Seat filter
        // and the seat column.
        var license = await licenseService.GetStatusAsync(ct);

        // The Group and Credential includes feed both the text search and the Row fields.
        // AsNoTracking fits because the page never saves these entities.
        IQueryable<Agent> q = db.Agents.Include(a => a.Group).Include(a => a.Config)
            .ThenInclude(c => c!.Credential).AsNoTracking();

        if (!string.IsNullOrWhiteSpace(Q))
        {
            // The term is wrapped in % for a substring match. ILike matches without regard to
            // case, and a null hostname is searched as an empty string.
            var term = $"%{Q.Trim()}%";
            q = q.Where(a => EF.Functions.ILike(a.Hostname ?? "", term)
                             || (a.Group != null && EF.Functions.ILike(a.Group.Name, term))
                             || (a.Config != null && a.Config.Credential != null
                                 && EF.Functions.ILike(a.Config.Credential.Username, term)));
        }
        // A blank or unrecognised State value adds no filter. The parse is case-sensitive.
        if (Enum.TryParse<AgentEnrollmentState>(State, out var state))
            q = q.Where(a => a.EnrollmentState == state);
        // Any value other than "yes" or "no", including null, leaves allow-listing unfiltered.
        if (AllowListed == "yes") q = q.Where(a => a.IsAllowListed);
        else if (AllowListed == "no") q = q.Where(a => !a.IsAllowListed);
        // These seat filters apply even when licensing is not enforced, though the column then
        // shows "-". Overage wins over licensed, so "seated" excludes overage ids. "noseat" means
        // enrolled and allow-listed but in neither set.
        switch (Seat)
        {
            case "overage": q = q.Where(a => license.OverageAgentIds.Contains(a.Id)); break;
            case "seated": q = q.Where(a => !license.OverageAgentIds.Contains(a.Id)
                                            && license.LicensedAgentIds.Contains(a.Id)); break;
            case "noseat": q = q.Where(a => a.IsAllowListed && a.EnrollmentState == AgentEnrollmentState.Enrolled
                                            && !license.OverageAgentIds.Contains(a.Id)
                                            && !license.LicensedAgentIds.Contains(a.Id)); break;
            case "na":    q = q.Where(a => !a.IsAllowListed || a.EnrollmentState != AgentEnrollmentState.Enrolled); break;
        }

        // The count is taken before paging so the pager reflects the whole filtered set.
        TotalCount = await q.CountAsync(ct);
        // A requested size outside the allowed list falls back to 20.
        var size = PagerModel.PageSizes.Contains(Size) ? Size : 20;
        // For example, 45 matches at size 20 gives ceil(2.25) = 3 pages. Zero matches still passes
        // 1 as the page count.
        PageNumber = PagerModel.Clamp(PageNumber, Math.Max(1, (int)Math.Ceiling(TotalCount / (double)size)));

        // Null hostnames sort as empty strings, so they come first. The skip uses the page number
        // after it has been bounded.
        var page = await q
            .OrderBy(a => a.Hostname ?? "")
            .Skip((PageNumber - 1) * size).Take(size)
            .ToListAsync(ct);

        // Hostnames carried by more than one live agent. Same-named boxes are a
        // real fleet state (reimaged, decom-in-progress, a clone's doppelganger) and
        // the operator needs to see the ambiguity rather than meet it mid-task. Only
        // non-revoked agents count: a retired row with the same hostname is history,
        // not a collision.
        var collidingHostnames = (await db.Agents
                .Where(a => a.EnrollmentState != AgentEnrollmentState.Revoked && a.Hostname != null && a.Hostname != "")
                .GroupBy(a => a.Hostname!.ToLower())
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToListAsync(ct))
            .ToHashSet();

        // The display name falls back to the certificate thumbprint. An agent with no Config shows
        // version 0 and is never in sync. The collision lookup lowercases the hostname to match
        // the grouping key.
        Agents = page.Select(a => new Row(
            a.Id, a.Hostname ?? a.CertThumbprint, a.Group?.Name ?? "-",
            a.GroupId, a.EnrollmentState, a.IsAllowListed, a.LastSeenAt,
            a.Config?.ConfigVersion ?? 0, a.LastKnownConfigVersion,
            a.LastKnownConfigVersion >= (a.Config?.ConfigVersion ?? 0) && a.Config is not null,
            a.CertExpiry, a.CertExpiry < cutoff,
            !license.Enforced ? "-"
                : license.OverageAgentIds.Contains(a.Id) ? "OVER"
                : license.LicensedAgentIds.Contains(a.Id) ? "seated" : "no seat",
            a.Config?.Credential?.Username, a.Config?.Credential?.Type.ToString(), a.IdentityClass,
            a.Hostname is not null && collidingHostnames.Contains(a.Hostname.ToLower()),
            a.CloneSuspectedAt is not null, a.AutoLogonFailureReason,
            CtrlAltDelBlock.IsBlocked(a, a.Config, a.Group))).ToList();

        // FormId ties the pager to the filter form.
        Pager = new PagerModel { Page = PageNumber, Size = size, TotalCount = TotalCount,
            RouteValues = BuildRouteValues(), FormId = "fleetFilters" };
    }

    /// <summary>
    /// Only non-blank filters are added. Page number and size are not part of this dictionary.
    /// </summary>
    private Dictionary<string, string> BuildRouteValues()
    {
        var r = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(Q)) r["Q"] = Q!;
        if (!string.IsNullOrWhiteSpace(State)) r["State"] = State!;
        if (!string.IsNullOrWhiteSpace(AllowListed)) r["AllowListed"] = AllowListed!;
        if (!string.IsNullOrWhiteSpace(Seat)) r["Seat"] = Seat!;
        return r;
    }

    /// <summary>Removes a decommissioned agent from the fleet.</summary>
    public async Task<IActionResult> OnPostDeleteAsync(Guid id, CancellationToken ct)
    {
        // The actor name from CurrentUser is passed along with the id.
        var outcome = await deletions.DeleteAsync(id, CurrentUser(), ct);
        StatusMessage = outcome.Success
            ? $"Agent {outcome.Hostname} deleted (forgotten). If it is still installed it will be rejected on its next check-in."
            : $"Delete failed: {outcome.Error}";
        StatusIsError = !outcome.Success;
        return RedirectToPage();
    }

    /// <summary>
    /// Uses the first claim present: "email", then the standard email claim type, then "name", and
    /// otherwise "console".
    /// </summary>
    private string CurrentUser() =>
        User.FindFirstValue("email") ?? User.FindFirstValue(System.Security.Claims.ClaimTypes.Email)
        ?? User.FindFirstValue("name") ?? "console";

    public record Row(
        Guid Id, string Hostname, string GroupName, Guid GroupId,
        AgentEnrollmentState State, bool AllowListed, DateTimeOffset? LastSeen,
        long CurrentVersion, long HeldVersion, bool ConfigInSync,
        DateTimeOffset CertExpiry, bool CertExpiringSoon,
        string SeatState,
        string? CredentialUsername, string? CredentialType,
        AgentIdentityClass IdentityClass,
        bool HostnameCollision, bool CloneSuspected, string? AutoLogonFailure,
        bool CtrlAltDelBlocked);
}
