/*
 * Builds the dashboard's figures on each GET request. It reads the license status, then asks the
 * CA rotation service for adoption status using a staleness cutoff taken from configuration, and
 * turns that status into an optional banner. Finally it fills the counters from the database. One
 * UTC timestamp captured at the start is used for every comparison, so the banner and the counts
 * agree on "now".
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Licensing;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages;

/// <summary>
/// Dashboard: live counts of enrolled agents, allow-listed agents, expiring certs
/// (within 30 days), pending approvals, active tokens and groups, plus the
/// license status and the CA rotation banner.
/// </summary>
public class IndexModel(
    AutologonDbContext db, LicenseService licenseService, CaRotationService caRotation,
    IConfiguration config) : PageModel
{
    public int AgentCount { get; private set; }
    public int PendingCount { get; private set; }
    public int AllowListedCount { get; private set; }
    public int GroupCount { get; private set; }
    public int ActiveTokenCount { get; private set; }
    public int ExpiringCertCount { get; private set; }
    public LicenseStatus License { get; private set; } = null!;
    public CaRotationBanner? CaBanner { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        License = await licenseService.GetStatusAsync(ct);

        // Rotation adoption banner; agents not seen within AgentStaleDays count as stale.
        var caOptions = CaAutoRotationOptions.From(config);
        var caStatus = await caRotation.GetStatusAsync(ct,
            staleCutoff: now - TimeSpan.FromDays(caOptions.AgentStaleDays));
        CaBanner = CaAutoRotationPolicy.Banner(caStatus, now, caOptions);

        AgentCount = await db.Agents.CountAsync(ct);
        PendingCount = await db.Agents.CountAsync(a => a.EnrollmentState == AgentEnrollmentState.PendingApproval, ct);
        AllowListedCount = await db.Agents.CountAsync(a => a.IsAllowListed, ct);
        GroupCount = await db.Groups.CountAsync(ct);

        // Revocation and remaining-use filters run in the query, but the expiry check runs on the
        // loaded list. A token that still has uses left but has already passed its expiry is not
        // counted.
        var activeExpiries = await db.EnrollmentTokens.Where(t => !t.IsRevoked && t.RemainingCount > 0).Select(t => t.Expiry).ToListAsync(ct);
        ActiveTokenCount = activeExpiries.Count(e => e > now);

        var certExpiries = await db.Agents.Where(a => a.IsAllowListed).Select(a => a.CertExpiry).ToListAsync(ct);
        var cutoff = now.AddDays(30);
        // Any allow-listed agent's certificate expiring before now plus 30 days counts, including
        // ones already expired. For example, an expiry 5 days ago is below the cutoff and is
        // counted.
        ExpiringCertCount = certExpiries.Count(e => e < cutoff);
    }
}
