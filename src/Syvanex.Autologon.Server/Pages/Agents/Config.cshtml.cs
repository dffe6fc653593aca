/*
 * Renders and saves one agent's configuration from a console page, using a GET handler and two
 * POST handlers that all work on the agent's single config row. GET loads the agent, its group,
 * config and credential read-only through LoadAsync, and copies them into display properties and
 * the two bound forms. Each POST checks the agent exists, validates its own form, then creates the
 * config row if missing, writes it, bumps the agent's version and saves. Every POST ends in a
 * redirect back to this page with a TempData status message, so the page is always re-read from
 * the database after a save or a rejection.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Agents;

/// <summary>
/// Per-agent configuration for a <c>ConsoleUser</c>. Two forms on one page: set/replace the
/// agent's credential (<c>?handler=Credential</c>) and its per-agent behavior overrides
/// (<c>?handler=Overrides</c>). Both mutate the same agent config row and bump its
/// version so the new policy is pushed to the agent.
/// </summary>
[Authorize(Policy = "ConsoleUser")]
public class ConfigModel : PageModel
{
    private readonly AutologonDbContext _db;
    private readonly AgentConfigService _configService;
    private readonly ILogger<ConfigModel> _logger;

    public ConfigModel(AutologonDbContext db, AgentConfigService configService, ILogger<ConfigModel> log)
    {
        _db = db;
        _configService = configService;
        _logger = log;
        // Non-nullable display and form properties start with safe values so the page can render
        // before LoadAsync runs; on POST, model binding replaces Cred and Ovr with the submitted
        // values.
        Hostname = "";
        GroupName = "";
        AdDomains = [];
        Cred = new CredInput();
        Ovr = new OverrideInput();
    }

    public Guid Id { get; private set; }
    public string Hostname { get; private set; }
    public string GroupName { get; private set; }
    public bool HasCredential { get; private set; }
    public string? CredentialType { get; private set; }
    public string? CredentialUsername { get; private set; }
    public bool CredentialIsLocal { get; private set; }

    /// <summary>A configured AD domain the operator may target an Active Directory credential at.
    /// One of these is required — <see cref="OnPostCredentialAsync"/> rejects a free-text value.</summary>
    public record AdDomainOption(string Value, string Label);
    public List<AdDomainOption> AdDomains { get; private set; }

    public bool HasAdDomains => AdDomains.Count > 0;

    /// <summary>Whether the target agent is a joined Domain endpoint — the precondition for
    /// assigning an AD credential.</summary>
    public bool IsDomainAgent { get; private set; }

    /// <summary>The target agent's AD domain, for display only.</summary>
    public string? MachineDomain { get; private set; }

    /// <summary>
    /// The AD credential option needs both a Domain-class agent and at least one configured AD
    /// domain; either one alone is not enough.
    /// </summary>
    public bool CanAssignAdCredential => IsDomainAgent && HasAdDomains;

    [BindProperty] public CredInput Cred { get; set; }
    [BindProperty] public OverrideInput Ovr { get; set; }

    /// <summary>
    /// TempData keeps these across the redirect that every POST returns, so the message shows once
    /// on the reloaded GET.
    /// </summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    /// <summary>
    /// Optional <c>?from=fleet</c> — when present, the save-redirect and back links return the
    /// operator to the Fleet page instead of the agent's detail page.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? From { get; set; }

    /// <summary>
    /// Only the exact, case-sensitive value "fleet" switches the target; anything else, including
    /// null, goes to the agent details page. Id is filled only by LoadAsync, so these links are
    /// meant for GET rendering.
    /// </summary>
    public string BackHref => From == "fleet" ? "/Fleet" : $"/Agents/Details?id={Id}";

    public string BackLabel => From == "fleet" ? "Back to Fleet" : "Back to agent";

    public class CredInput
    {
        public string Type { get; set; } = "LocalAccount";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string? Domain { get; set; } // only for ActiveDirectory
    }

    public class OverrideInput
    {
        // Tri-state: "inherit" (null) | "on" (true) | "off" (false)
        public string AutoLogon { get; set; } = "inherit";
        public string AutoUnlock { get; set; } = "inherit";
        public string AutoRelogon { get; set; } = "inherit";
        public string LockAfterLogon { get; set; } = "inherit";
        public string HandleLegalNotice { get; set; } = "inherit";
        public string HandleCtrlAltDel { get; set; } = "inherit";
        public string RotationEnabled { get; set; } = "inherit";
        public string CloseProgramsBeforeLogoff { get; set; } = "inherit";
        public string SuppressNativeAutoLogon { get; set; } = "inherit";
        public string? RotationSchedule { get; set; }   // cron text override (null = inherit)
        public string? ScheduleJson { get; set; }       // rotation schedule override (null = inherit)
        public int? PollIntervalSeconds { get; set; }
    }

    public static string TriStr(bool? b) => b switch { true => "on", false => "off", null => "inherit" };
    /// <summary>
    /// Any value other than "on" or "off" maps to null (inherit), so "inherit", null or an unknown
    /// string from a tampered form all clear the override.
    /// </summary>
    private static bool? Tri(string? v) => v switch { "on" => true, "off" => false, _ => null };
    /// <summary>
    /// Turns blank input into null and trims the rest; for example "  corp " becomes "corp" and "
    /// " becomes null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public async Task<IActionResult> OnGetAsync(Guid id, CancellationToken ct)
    {
        if (!await LoadAsync(id, ct)) return NotFound();
        return Page();
    }

    public async Task<IActionResult> OnPostCredentialAsync(Guid id, CancellationToken ct)
    {
        // The agent lookup comes before validation, so an unknown id gives 404 rather than a
        // status message.
        var agent = await _db.Agents.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent is null) return NotFound();
        // Parsing ignores case, so the enum name that LoadAsync writes back into Cred.Type parses
        // again. The password is only checked for emptiness, so a password of spaces is accepted,
        // while a blank username is not.
        if (!Enum.TryParse<CredentialType>(Cred.Type, true, out var credType))
            return Fail(id, "Invalid credential type.");
        if (string.IsNullOrWhiteSpace(Cred.Username) || string.IsNullOrEmpty(Cred.Password))
            return Fail(id, "Username and password are required to set a credential.");

        if (credType == Syvanex.Autologon.Shared.Protocol.CredentialType.ActiveDirectory)
        {
            // The AD domain is required and must be one of the configured AD domains.
            var chosen = Blank(Cred.Domain);
            if (chosen is null) return Fail(id, "Domain is required for an Active Directory account.");

            // Matches either the full domain name or the NetBIOS name. When no domains are
            // configured at all, the next check wins and gives the more specific message.
            var domainConfig = await _db.AdDomainConfigs.FirstOrDefaultAsync(
                d => d.Domain == chosen || d.NetbiosName == chosen, ct);
            var anyConfigured = await _db.AdDomainConfigs.AnyAsync(ct);
            if (!anyConfigured)
                return Fail(id, "No AD domains are configured. Add one under Settings → AD domains before setting an Active Directory credential.");
            if (domainConfig is null)
                return Fail(id, "Select a configured AD domain (free-text domains are not allowed).");

            // The assignment must fit the agent's identity class and machine domain.
            var (valid, assignError) = CredentialAssignmentPolicy.Validate(agent.IdentityClass, agent.MachineDomain, credType, domainConfig.Domain);
            if (!valid)
            {
                _logger.LogWarning("Console: credential assignment to agent {AgentId} refused (I3): {Error}", id, assignError);
                return Fail(id, assignError!);
            }
        }

        // The existing credential is included so it is edited in place; each config row holds at
        // most one credential, and saving replaces every field of it.
        var agentConfig = await _db.AgentConfigs.Include(c => c.Credential).FirstOrDefaultAsync(c => c.AgentId == id, ct);
        if (agentConfig is null) { agentConfig = new AgentConfig { Id = Guid.NewGuid(), AgentId = id }; _db.AgentConfigs.Add(agentConfig); }
        agentConfig.Credential ??= new Credential { Id = Guid.NewGuid(), CreatedAt = DateTimeOffset.UtcNow };
        // A newly created credential is not yet tracked and must be added explicitly; one loaded
        // through Include is already tracked, and SaveChanges updates it.
        if (_db.Entry(agentConfig.Credential).State == EntityState.Detached) _db.Credentials.Add(agentConfig.Credential);
        agentConfig.Credential.Type = credType;
        agentConfig.Credential.Username = Cred.Username.Trim();
        // Stores the trimmed domain text as entered, which may be the NetBIOS name that matched,
        // not the canonical name. Local accounts get a null domain.
        agentConfig.Credential.Domain = credType == Syvanex.Autologon.Shared.Protocol.CredentialType.ActiveDirectory ? Blank(Cred.Domain) : null;
        // Only the output of EncryptPassword is written to the entity; the log line below records
        // the username and never the password.
        agentConfig.Credential.EncryptedPassword = AgentConfigService.EncryptPassword(Cred.Password);
        agentConfig.Credential.UpdatedAt = DateTimeOffset.UtcNow;
        // Saving a credential forces AutoLogon on, overwriting an "off" or "inherit" value set
        // through the overrides form.
        agentConfig.AutoLogon = true; // a set credential implies we want it used
        // BumpVersionAsync is called before SaveChangesAsync, so any change it makes to the
        // tracked agent is committed together with the credential.
        await _configService.BumpVersionAsync(agent, ct);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Console: credential set for agent {AgentId} ({User}) by {Who}", id, Cred.Username, User.Identity?.Name);
        StatusMessage = "Credential saved. It will push to the agent on next poll. (Password is never displayed back.)";
        StatusIsError = false;
        return RedirectToPage(new { id, from = From });
    }

    public async Task<IActionResult> OnPostOverridesAsync(Guid id, CancellationToken ct)
    {
        var agent = await _db.Agents.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent is null) return NotFound();
        // Null means inherit and skips the check; 0 or 4 are rejected, and 5 is the smallest value
        // accepted.
        if (Ovr.PollIntervalSeconds is { } p && p < 5) return Fail(id, "Poll interval override must be at least 5 seconds (leave blank to inherit).");

        // Canonicalize the submitted schedule; an invalid one is rejected here.
        var (validSched, schedJson, schedError) = ScheduleValidation.Canonicalize(Ovr.ScheduleJson);
        if (!validSched) return Fail(id, schedError!);

        // Validate the cron rotation expression so a bad override is rejected here.
        var (validCron, cronExpr, cronError) = RotationScheduleValidation.Validate(Ovr.RotationSchedule);
        if (!validCron) return Fail(id, cronError!);

        var agentConfig = await _db.AgentConfigs.FirstOrDefaultAsync(c => c.AgentId == id, ct);
        // Unlike the credential handler, the credential is not loaded here; this handler writes
        // only override columns.
        if (agentConfig is null) { agentConfig = new AgentConfig { Id = Guid.NewGuid(), AgentId = id }; _db.AgentConfigs.Add(agentConfig); }
        agentConfig.AutoLogon = Tri(Ovr.AutoLogon);
        agentConfig.AutoUnlock = Tri(Ovr.AutoUnlock);
        agentConfig.AutoRelogon = Tri(Ovr.AutoRelogon);
        agentConfig.LockAfterLogon = Tri(Ovr.LockAfterLogon);
        agentConfig.HandleLegalNotice = Tri(Ovr.HandleLegalNotice);
        agentConfig.HandleCtrlAltDel = Tri(Ovr.HandleCtrlAltDel);
        agentConfig.RotationEnabled = Tri(Ovr.RotationEnabled);
        agentConfig.CloseProgramsBeforeLogoff = Tri(Ovr.CloseProgramsBeforeLogoff);
        agentConfig.SuppressNativeAutoLogon = Tri(Ovr.SuppressNativeAutoLogon);
        // The values from the validators are stored, not the raw form text, so what the agent
        // receives is the canonical form.
        agentConfig.RotationSchedule = cronExpr;
        agentConfig.ScheduleJson = schedJson;
        agentConfig.PollIntervalSeconds = Ovr.PollIntervalSeconds;
        await _configService.BumpVersionAsync(agent, ct);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Console: per-agent overrides set for agent {AgentId} by {Who}", id, User.Identity?.Name);
        StatusMessage = "Overrides saved. They will push to the agent on next poll.";
        StatusIsError = false;
        return RedirectToPage(new { id, from = From });
    }

    /// <summary>
    /// Rejections redirect instead of re-rendering, so the form the user submitted is not kept; the
    /// reloaded page shows the stored values again.
    /// </summary>
    private IActionResult Fail(Guid id, string message)
    {
        StatusMessage = message; StatusIsError = true;
        return RedirectToPage(new { id, from = From });
    }

    private async Task<bool> LoadAsync(Guid id, CancellationToken ct)
    {
        // AsNoTracking suits this read-only path. Only GET calls LoadAsync, so nothing loaded here
        // is saved back.
        var agent = await _db.Agents.AsNoTracking().Include(a => a.Group).Include(a => a.Config).ThenInclude(c => c!.Credential)
            .FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent is null) return false;
        Id = agent.Id;
        // Placeholders stand in for a missing hostname or group so the page never shows an empty
        // heading.
        Hostname = string.IsNullOrWhiteSpace(agent.Hostname) ? "(unknown)" : agent.Hostname;
        GroupName = agent.Group?.Name ?? "(none)";
        IsDomainAgent = agent.IdentityClass == AgentIdentityClass.Domain;
        MachineDomain = agent.MachineDomain;

        // AD domains for the dropdown.
        AdDomains = await _db.AdDomainConfigs
            .OrderBy(d => d.Domain)
            .Select(d => new AdDomainOption(d.Domain, d.NetbiosName != null ? d.Domain + " (" + d.NetbiosName + ")" : d.Domain))
            .ToListAsync(ct);

        var cred = agent.Config?.Credential;
        if (cred is not null)
        {
            HasCredential = true;
            CredentialType = cred.Type.ToString();
            CredentialUsername = cred.Username;
            CredentialIsLocal = cred.Type == Syvanex.Autologon.Shared.Protocol.CredentialType.LocalAccount;
            // prefill the form with the current values EXCEPT the password (never echoed)
            Cred.Type = cred.Type.ToString();
            Cred.Username = cred.Username;
            Cred.Domain = cred.Domain;
        }
        var c = agent.Config;
        // Ovr is rebuilt in full; with no config row, c is null, so every toggle shows "inherit"
        // and the schedule and poll fields are empty.
        Ovr = new OverrideInput
        {
            AutoLogon = TriStr(c?.AutoLogon), AutoUnlock = TriStr(c?.AutoUnlock), AutoRelogon = TriStr(c?.AutoRelogon),
            LockAfterLogon = TriStr(c?.LockAfterLogon), HandleLegalNotice = TriStr(c?.HandleLegalNotice),
            HandleCtrlAltDel = TriStr(c?.HandleCtrlAltDel), RotationEnabled = TriStr(c?.RotationEnabled),
            CloseProgramsBeforeLogoff = TriStr(c?.CloseProgramsBeforeLogoff),
            SuppressNativeAutoLogon = TriStr(c?.SuppressNativeAutoLogon),
            RotationSchedule = c?.RotationSchedule,
            ScheduleJson = c?.ScheduleJson, PollIntervalSeconds = c?.PollIntervalSeconds,
        };
        return true;
    }
}
