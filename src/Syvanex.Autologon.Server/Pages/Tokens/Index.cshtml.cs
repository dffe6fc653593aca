/*
 * Admin console page for enrollment tokens, which can list, issue, reveal and revoke them. Issuing
 * makes a random URL-safe token and stores a lowercase SHA-256 hex hash of it together with an
 * encrypted copy, and the plaintext is shown once through TempData. Create, revoke and any failed
 * validation or decryption redirect back to GET, which reloads the lists and shows the TempData
 * status. A successful reveal instead renders the page directly, so it loads the lists itself and
 * keeps the decrypted value only for that one response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Server.Pages.Tokens;

[Authorize(Policy = "ConsoleAdmin")]
public class IndexModel : PageModel
{
    private readonly AutologonDbContext db;
    private readonly ILogger<IndexModel> logger;

    public List<Row> Tokens { get; private set; } = new();
    public List<SelectListItem> GroupOptions { get; private set; } = new();

    /// <summary>
    /// TempData keeps this value across the single redirect after creation, so the GET that follows
    /// can display the new token.
    /// </summary>
    [TempData]
    public string? NewPlaintextToken { get; set; }

    // Set only by OnPostReveal (not persisted via TempData, so refreshing
    // doesn't keep re-showing it); the view binds these directly instead.
    public string? RevealedToken { get; private set; }
    public Guid? RevealedTokenId { get; private set; }

    [TempData]
    public string? StatusMessage { get; set; }
    [TempData]
    public bool StatusIsError { get; set; }

    [BindProperty]
    public CreateInput Input { get; set; } = new();

    public IndexModel(AutologonDbContext db, ILogger<IndexModel> logger)
    {
        this.db = db;
        this.logger = logger;
    }

    public async Task OnGetAsync(CancellationToken ct) => await LoadAsync(ct);

    public async Task<IActionResult> OnPostCreateAsync(CancellationToken ct)
    {
        // A missing group is checked before the numeric limits, so a request that is wrong in both
        // ways only reports the group error.
        var group = await db.Groups.FindAsync(new object?[] { Input.GroupId }, ct);
        if (group is null)
        {
            StatusMessage = "Select a valid target group.";
            StatusIsError = true;
            return RedirectToPage();
        }
        // Both values must be at least 1, so a zero-day expiry or a zero-use cap is rejected
        // before anything is written.
        if (Input.CountCap < 1 || Input.ExpiryDays < 1)
        {
            StatusMessage = "Count cap and expiry must be at least 1.";
            StatusIsError = true;
            return RedirectToPage();
        }

        // 32 random bytes encode to 44 Base64 characters ending in one '='. Swapping '+' and '/'
        // and trimming the padding gives a 43-character URL-safe token.
        var tokenBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var plainToken = Convert.ToBase64String(tokenBytes)
            .Replace("+", "-").Replace("/", "_").TrimEnd('=');
        // The hash is taken over the UTF-8 bytes of the 43-character string, not the raw random
        // bytes, and gives 64 lowercase hex characters. Any comparison against TokenHash has to
        // hash the string the same way.
        var hash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(plainToken)))
            .ToLowerInvariant();

        // RemainingCount starts equal to the cap. A blank or whitespace-only description is stored
        // as null, and any other description is trimmed.
        db.EnrollmentTokens.Add(new EnrollmentToken
        {
            Id = Guid.NewGuid(),
            TokenHash = hash,
            TokenProtected = AgentConfigService.EncryptPassword(plainToken),
            Description = string.IsNullOrWhiteSpace(Input.Description) ? null : Input.Description.Trim(),
            CreatedAt = DateTimeOffset.UtcNow,
            Expiry = DateTimeOffset.UtcNow.AddDays(Input.ExpiryDays),
            EnrollmentCountCap = Input.CountCap,
            RemainingCount = Input.CountCap,
            RequireAdminApproval = Input.RequireAdminApproval,
            TargetGroupId = Input.GroupId,
        });
        // The plaintext goes into TempData only after the save succeeds, so a failed insert never
        // shows a token that was not stored.
        await db.SaveChangesAsync(ct);

        logger.LogInformation("Console: enrollment token created for group {Group} by {User}",
            group.Name, User.Identity?.Name);
        NewPlaintextToken = plainToken;
        StatusMessage = "Enrollment token created. Copy it now - you can also reveal it again later from this page.";
        StatusIsError = false;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRevealAsync(Guid id, CancellationToken ct)
    {
        var token = await db.EnrollmentTokens.FindAsync(new object?[] { id }, ct);
        // An unknown id returns 404 rather than a status message.
        if (token is null) return NotFound();
        if (token.TokenProtected is null or { Length: 0 })
        {
            // Issued before this column existed - the plaintext was never
            // kept, only its hash, so it cannot be shown again.
            StatusMessage = "This token was issued before reveal was supported, so its value was never kept. Revoke it and issue a new one.";
            StatusIsError = true;
            return RedirectToPage();
        }

        try
        {
            RevealedToken = AgentConfigService.DecryptPassword(token.TokenProtected);
            RevealedTokenId = token.Id;
            // The lists are loaded here because this handler returns Page() instead of
            // redirecting. Since this call sits inside the try, an exception while loading also
            // leads to the decryption-failure message.
            await LoadAsync(ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Console: could not decrypt enrollment token {TokenId} for reveal", id);
            StatusMessage = "This token could not be decrypted on this server (it was encrypted on a different machine).";
            StatusIsError = true;
            return RedirectToPage();
        }

        // Revealing turns a stored encrypted value back into a usable bearer
        // token, so it gets the same audit treatment as issuing one.
        logger.LogWarning("Console: enrollment token {TokenId} revealed by {User}", id, User.Identity?.Name);
        StatusMessage = "Token revealed below. This reveal was recorded in the server log.";
        StatusIsError = false;
        return Page();
    }

    public async Task<IActionResult> OnPostRevokeAsync(Guid id, CancellationToken ct)
    {
        var token = await db.EnrollmentTokens.FindAsync(new object?[] { id }, ct);
        if (token is null) return NotFound();
        // Revocation only sets a flag. The row stays in the list with the status "revoked", and
        // revoking it again is harmless.
        token.IsRevoked = true;
        await db.SaveChangesAsync(ct);

        logger.LogWarning("Console: enrollment token {TokenId} revoked by {User}", id, User.Identity?.Name);
        StatusMessage = "Token revoked.";
        StatusIsError = false;
        return RedirectToPage();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // All tokens are read untracked and then sorted and projected in memory, newest first.
        var tokens = await db.EnrollmentTokens.AsNoTracking()
            .Include(t => t.TargetGroup)
            .ToListAsync(ct);
        Tokens = tokens
            .OrderByDescending(t => t.CreatedAt)
            .Select(t => new Row(
                t.Id,
                t.Description,
                t.TargetGroup?.Name ?? "(none)",
                t.Expiry,
                t.EnrollmentCountCap,
                t.RemainingCount,
                t.RequireAdminApproval,
                t.IsRevoked ? "revoked" : t.Expiry < now ? "expired" : t.RemainingCount <= 0 ? "exhausted" : "active"))
            .ToList();

        // The default group is listed first and the rest follow by name. Each option value is the
        // group Guid as a string, which binds back to Input.GroupId.
        GroupOptions = await db.Groups
            .OrderByDescending(g => g.IsDefault)
            .ThenBy(g => g.Name)
            .Select(g => new SelectListItem(g.Name, g.Id.ToString()))
            .ToListAsync(ct);
    }

    public record Row(Guid Id, string? Description, string GroupName, DateTimeOffset Expiry,
        int Cap, int Remaining, bool RequireApproval, string Status);

    public class CreateInput
    {
        public Guid GroupId { get; set; }
        public string? Description { get; set; }
        public bool RequireAdminApproval { get; set; }
        /// <summary>
        /// These defaults, two days and a single use, pre-fill the create form.
        /// </summary>
        public int ExpiryDays { get; set; } = 2;
        public int CountCap { get; set; } = 1;
    }
}
