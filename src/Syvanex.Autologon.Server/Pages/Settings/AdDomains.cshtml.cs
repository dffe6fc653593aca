/*
 * Lets console admins list, create, edit, delete and test AD domain configurations stored in the
 * database. Every POST handler ends in a redirect back to this page, and the outcome travels in
 * TempData so the GET that follows can show it. Validation failures also go through Fail and
 * redirect, so the values the user typed are not shown again. Save either changes an existing row
 * loaded with tracking or adds a new one with a fresh Guid, and the bind password is encrypted
 * through AgentConfigService before it is stored.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Settings;

[Authorize(Policy = "ConsoleAdmin")]
public class AdDomainsModel : PageModel
{
    private readonly AdResetService _adReset;
    private readonly AutologonDbContext _db;
    private readonly ILogger<AdDomainsModel> _log;

    public AdDomainsModel(AdResetService adReset, AutologonDbContext db, ILogger<AdDomainsModel> log)
    {
        _adReset = adReset;
        _db = db;
        _log = log;
        AdDomains = new();
        Input = new AdDomainInput();
    }

    /// <summary>
    /// Filled only by LoadAsync on GET, sorted by domain name; it stays empty during POSTs because
    /// they redirect instead of rendering.
    /// </summary>
    public List<AdDomainConfig> AdDomains { get; private set; }

    [BindProperty]
    public AdDomainInput Input { get; set; }

    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }
    [TempData] public string? TestResult { get; set; }
    [TempData] public bool TestIsError { get; set; }

    public async Task OnGetAsync(CancellationToken ct) => await LoadAsync(ct);

    public async Task<IActionResult> OnPostSaveAsync(CancellationToken ct)
    {
        // Null values become empty and the rest are trimmed, so " corp " is stored and compared as
        // "corp", and whitespace-only input counts as missing.
        var domain = (Input.Domain ?? "").Trim();
        var host = (Input.LdapsHost ?? "").Trim();
        var bindUser = (Input.BindUsername ?? "").Trim();
        if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(host) || string.IsNullOrEmpty(bindUser))
            return Fail("Domain, LDAPS host and bind username are required.");
        // A port of 0 or 70000 is rejected, while the default 636 passes.
        if (Input.LdapsPort is < 1 or > 65535)
            return Fail("LDAPS port must be between 1 and 65535.");

        // If the posted Id matches no row, existing stays null and the save takes the create path
        // with a new Guid.
        var existing = Input.Id is { } editId
            ? await _db.AdDomainConfigs.FirstOrDefaultAsync(d => d.Id == editId, ct)
            : null;

        // Checks the trimmed domain against every other row; leaving out existing's own Id lets an
        // edit keep its unchanged domain.
        var domainTaken = await _db.AdDomainConfigs
            .FirstOrDefaultAsync(d => d.Domain == domain && (existing == null || d.Id != existing.Id), ct) is not null;
        if (domainTaken) return Fail($"A configuration for domain '{domain}' already exists.");

        var isNew = existing == null;
        var cfg = existing ?? new AdDomainConfig { Id = Guid.NewGuid() };
        cfg.Domain = domain;
        cfg.NetbiosName = string.IsNullOrWhiteSpace(Input.NetbiosName) ? null : Input.NetbiosName.Trim();
        cfg.LdapsHost = host;
        cfg.LdapsPort = Input.LdapsPort;
        cfg.BindUsername = bindUser;
        cfg.UpdatedAt = DateTimeOffset.UtcNow;
        cfg.UpdatedBy = User.Identity?.Name;

        // Bind secret: only overwritten when a new value is supplied or the user
        // explicitly asks to clear it. Left-blank keeps the stored secret.
        if (Input.ClearBindSecret)
            cfg.BindSecretProtected = Array.Empty<byte>();
        else if (!string.IsNullOrEmpty(Input.BindSecret))
            cfg.BindSecretProtected = AgentConfigService.EncryptPassword(Input.BindSecret);
        else if (isNew)
            return Fail("A bind password is required for a new domain configuration.");

        // Only a new entity needs Add; an existing one is already tracked, so SaveChangesAsync
        // writes its changed properties on its own.
        if (isNew) _db.AdDomainConfigs.Add(cfg);

        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Console: AD domain '{Domain}' {Action} by {User}",
            domain, isNew ? "created" : "updated", User.Identity?.Name);

        StatusMessage = $"AD domain '{domain}' saved.";
        StatusIsError = false;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid id, CancellationToken ct)
    {
        var cfg = await _db.AdDomainConfigs.FirstOrDefaultAsync(d => d.Id == id, ct);
        // An unknown id gives a 404 instead of a status message.
        if (cfg == null) return NotFound();

        _db.AdDomainConfigs.Remove(cfg);
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Console: AD domain '{Domain}' deleted by {User}", cfg.Domain, User.Identity?.Name);

        StatusMessage = $"AD domain '{cfg.Domain}' deleted.";
        StatusIsError = false;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostTestAsync(Guid id, CancellationToken ct)
    {
        var (ok, detail) = await _adReset.TestAsync(id, ct);
        // The detail text is kept whether the test passed or failed; TestIsError only marks which
        // of the two it was.
        TestResult = detail;
        TestIsError = !ok;
        return RedirectToPage();
    }

    private IActionResult Fail(string msg)
    {
        StatusMessage = msg;
        StatusIsError = true;
        return RedirectToPage();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // The list is only rendered, so it is read without change tracking.
        AdDomains = await _db.AdDomainConfigs.AsNoTracking().OrderBy(d => d.Domain).ToListAsync(ct);
    }

    public class AdDomainInput
    {
        public Guid? Id { get; set; }
        public string Domain { get; set; } = "";
        public string? NetbiosName { get; set; }
        public string LdapsHost { get; set; } = "";
        public int LdapsPort { get; set; } = 636;
        public string BindUsername { get; set; } = "";
        public string? BindSecret { get; set; }
        public bool ClearBindSecret { get; set; }
    }
}
