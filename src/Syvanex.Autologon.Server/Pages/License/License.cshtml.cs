/*
 * Razor page that lets console admins manage the server's license. A GET loads the current status,
 * the newest-first list of every uploaded license and the install date. The upload handler takes a
 * pasted token or, failing that, an uploaded file, installs it, calls home once and re-reads the
 * status to report whether activation succeeded. The check handler snapshots the status, runs a
 * detailed sync, then explains the outcome or diffs the before and after snapshots. Both POST
 * handlers put their outcome in TempData and redirect back to the page, so the message shows on
 * the following GET.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Licensing;

namespace Syvanex.Autologon.Server.Pages.License;

/// <summary>
/// The console's licensing management page: upload a signed license token, see what's installed, review
/// history, and force a call-home (the "check whether the license was updated" action).
/// </summary>
[Authorize(Policy = "ConsoleAdmin")]
public class IndexModel(AutologonDbContext db, LicenseService licenseService, CallHomeService callHomeService, ILogger<IndexModel> log)
    : PageModel
{
    /// <summary>
    /// Only filled by LoadAsync on GET; the POST handlers never render, they always redirect.
    /// </summary>
    public LicenseStatus Status { get; private set; } = null!;
    public List<HistoryRow> History { get; private set; } = [];
    public DateTimeOffset? InstallDateUtc { get; private set; }

    /// <summary>
    /// TempData carries these across the redirect, so the POST result reaches the next GET render.
    /// </summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    /// <summary>Pasted license token.</summary>
    [BindProperty] public string? TokenInput { get; set; }

    /// <summary>Or an uploaded license file.</summary>
    [BindProperty] public IFormFile? LicenseFile { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        await LoadAsync(ct);
    }

    public async Task<IActionResult> OnPostUploadAsync(CancellationToken ct)
    {
        // A null box is treated as empty, so the pasted text always ends up trimmed.
        var token = (TokenInput ?? "").Trim();

        // Pasted text wins: the file is read only when the text box is blank and the file has
        // content.
        if (string.IsNullOrWhiteSpace(token) && LicenseFile is { Length: > 0 })
        {
            // The limit is 64 * 1024 = 65,536 bytes; a 70,000-byte file is refused before any of
            // it is read.
            if (LicenseFile.Length > 64 * 1024)
            {
                StatusMessage = "That file is too large to be a license token.";
                StatusIsError = true;
                return RedirectToPage();
            }

            using var reader = new StreamReader(LicenseFile.OpenReadStream());
            token = (await reader.ReadToEndAsync(ct)).Trim();
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            StatusMessage = "Paste a license token or choose a license file first.";
            StatusIsError = true;
            return RedirectToPage();
        }

        try
        {
            // The installer is recorded as "console" when the user has no identity name. Only
            // ArgumentException is caught below, so any other install failure is not turned into a
            // page message.
            var status = await licenseService.InstallLicenseAsync(token, User.Identity?.Name ?? "console", ct);
            log.LogInformation("Console: license installed by {User} (tier now {Tier})", User.Identity?.Name, status.Tier);

            // Call home once right away so a token that needs activation resolves now rather than waiting for the worker.
            try
            {
                await callHomeService.SyncAsync(ct);
            }
            catch (Exception ex)
            {
                // A failed call-home is only logged; the installed license stays in place.
                log.LogWarning(ex, "Post-install call-home failed — worker will retry");
            }

            // Re-read because the sync may have changed activation; the status returned by the
            // install predates it.
            status = await licenseService.GetStatusAsync(ct);
            if (status.ActivationRequired)
            {
                // Not activated: the edition stays Free and the call-home is retried by the worker in the background.
                StatusMessage = "License installed, but not activated yet - this server could not complete activation with the "
                    + "licensing server" + (status.LastCallHomeError is { } err ? $" ({err})" : "")
                    + ". It runs as Free edition until activation succeeds; it keeps retrying.";
                StatusIsError = true;
            }
            else
            {
                StatusMessage = $"License installed and activated - {status.Customer}, {status.SeatLimit} seats, " +
                                $"expires {DisplayHelpers.Date(status.SubscriptionExpiryUtc)}.";
                StatusIsError = false;
            }
        }
        catch (ArgumentException ex)
        {
            // The exception text is shown to the operator as the rejection reason.
            StatusMessage = "License rejected: " + ex.Message;
            StatusIsError = true;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCheckAsync(CancellationToken ct)
    {
        // Kept as the baseline for the before/after comparison after the sync.
        var before = await licenseService.GetStatusAsync(ct);
        // A null LicenseId means no license is installed, so the sync is not attempted.
        if (before.LicenseId is null)
        {
            StatusMessage = "No license installed — nothing to check. Install a license token below first.";
            StatusIsError = true;
            return RedirectToPage();
        }

        try
        {
            var result = await callHomeService.SyncDetailedAsync(ct);
            var after = await licenseService.GetStatusAsync(ct);

            // State plainly why the status isn't what the operator expects.
            if (!result.Refreshed && before.ActivationRequired)
            {
                // Transient separates an unreachable server from a refusal; a null Failure reads
                // as "no new authorization".
                StatusMessage = result.Transient
                    ? "Could not reach the licensing server (" + result.Failure + "). This install stays on Free edition until it "
                      + "activates once. Allow outbound HTTPS to the licensing server; the server retries automatically."
                    : "Activation failed: " + (result.Failure ?? "no new authorization") + ". This install stays on Free edition until it "
                      + "activates.";
                StatusIsError = true;
                return RedirectToPage();
            }
            // Reached only when the sync did not refresh and the license was not awaiting
            // activation.
            if (!result.Refreshed)
            {
                StatusMessage = result.Transient
                    ? "Could not reach the licensing server (" + result.Failure + "). Nothing changed: your license keeps working "
                      + "normally - connectivity problems never downgrade the edition. The next weekly check retries automatically."
                    : "The licensing server was not synced: " + (result.Failure ?? "no new authorization") + ". "
                      + (after.CallHomePending ? "Activation is still pending." : "See the server log for detail.");
                StatusIsError = true;
                return RedirectToPage();
            }

            // Each differing field adds one entry; seats going from 10 to 25 adds "seats 10 → 25".
            var changes = new List<string>();
            if (after.SeatLimit != before.SeatLimit) changes.Add($"seats {before.SeatLimit} → {after.SeatLimit}");
            if (after.SubscriptionExpiryUtc != before.SubscriptionExpiryUtc)
                changes.Add($"expiry {DisplayHelpers.Date(before.SubscriptionExpiryUtc)} → {DisplayHelpers.Date(after.SubscriptionExpiryUtc)}");
            if (after.Tier != before.Tier) changes.Add($"tier {before.Tier} → {after.Tier}");
            // A null call-home status is shown as "—" on either side.
            if (after.CallHomeStatus != before.CallHomeStatus)
                changes.Add($"status {before.CallHomeStatus ?? "—"} → {after.CallHomeStatus ?? "—"}");

            // A switch from needing activation to activated takes priority over the change list;
            // otherwise no changes gives "Synced — no changes."
            StatusMessage = before.ActivationRequired && !after.ActivationRequired
                ? $"License activated: {after.Tier} edition, {after.SeatLimit} seats."
                : changes.Count == 0 ? "Synced — no changes." : "License updated: " + string.Join(", ", changes) + ".";
            StatusIsError = false;
            log.LogInformation("Console: license check-in by {User} — {Result}", User.Identity?.Name,
                changes.Count == 0 ? "no changes" : string.Join("; ", changes));
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Console-initiated license check-in failed");
            // Any exception from the sync or the second status read lands here, and the wording
            // depends on whether activation was pending before.
            StatusMessage = before.ActivationRequired
                ? "Could not reach the licensing server: " + ex.Message + ". This install stays on Free edition until it activates."
                : "Could not reach the licensing server: " + ex.Message + ". Your license is unaffected — entitlements only change when a sync succeeds.";
            StatusIsError = true;
        }

        return RedirectToPage();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        Status = await licenseService.GetStatusAsync(ct);

        // All license rows are loaded untracked and sorted in memory, newest upload first.
        var all = await db.Licenses.AsNoTracking().ToListAsync(ct);
        History = all
            .OrderByDescending(l => l.UploadedAtUtc)
            .Select(l => new HistoryRow(l.LicenseId, l.Customer, l.MaxAgents, l.SubscriptionExpiryUtc,
                l.UploadedAtUtc, l.UploadedBy, l.IsActive))
            .ToList();

        // License state is a single row keyed by Id 1; if it is missing, InstallDateUtc stays
        // null.
        var st = await db.LicenseStates.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1, ct);
        InstallDateUtc = st?.InstallDateUtc;
    }

    /// <summary>
    /// Flat projection of a license row, limited to the columns the history table shows.
    /// </summary>
    public record HistoryRow(string LicenseId, string Customer, int MaxAgents, DateTimeOffset SubscriptionExpiryUtc,
        DateTimeOffset UploadedAtUtc, string UploadedBy, bool IsActive);
}
