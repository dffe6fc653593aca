/*
 * Shows the SSO providers and the MFA policy, and lets admins save the MFA flags, choose the
 * active provider or delete a provider. Reads and writes go through SsoSettingsService and
 * SecuritySettingsService. Each POST logs the acting user and redirects, so the GET that follows
 * reloads the stored state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Settings;

[Authorize(Policy = "ConsoleAdmin")]
public class AuthenticationModel : PageModel
{
    private readonly SsoSettingsService _sso;
    private readonly SecuritySettingsService _security;
    private readonly ILogger<AuthenticationModel> _log;

    public AuthenticationModel(
        SsoSettingsService sso,
        SecuritySettingsService security,
        ILogger<AuthenticationModel> log)
    {
        _sso = sso;
        _security = security;
        _log = log;
        Providers = new();
        // Starting value only: on GET, LoadAsync replaces it with the stored value, and on POST
        // model binding supplies it.
        MfaLocalOnly = true;
    }

    public List<SsoProviderConfig> Providers { get; private set; }

    /// <summary>
    /// Id of the first provider marked active, or null if none is; with provider A inactive and B
    /// active it returns B's Id.
    /// </summary>
    public Guid? ActiveId => Providers.FirstOrDefault(p => p.IsActive)?.Id;

    [BindProperty]
    public bool MfaRequired { get; set; }

    [BindProperty]
    public bool MfaLocalOnly { get; set; }

    [TempData]
    public string? StatusMessage { get; set; }
    [TempData]
    public bool StatusIsError { get; set; }

    public async Task OnGetAsync(CancellationToken ct) => await LoadAsync(ct);

    public async Task<IActionResult> OnPostSaveMfaAsync(CancellationToken ct)
    {
        // Saves the two flags as the form posted them, not as they were last loaded.
        await _security.SaveMfaAsync(MfaRequired, MfaLocalOnly, User.Identity?.Name, ct);
        _log.LogInformation("Console: MFA policy updated by {User} (required={Req}, localOnly={Local})",
            User.Identity?.Name, MfaRequired, MfaLocalOnly);

        StatusMessage = "MFA settings saved.";
        StatusIsError = false;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostActivateAsync(Guid id, CancellationToken ct)
    {
        await _sso.SetActiveAsync(id, ct);
        _log.LogInformation("Console: SSO provider {Id} set active by {User}", id, User.Identity?.Name);

        StatusMessage = "Active provider updated. The login page now offers it (live — no restart).";
        StatusIsError = false;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid id, CancellationToken ct)
    {
        await _sso.DeleteProviderAsync(id, ct);
        _log.LogInformation("Console: SSO provider {Id} deleted by {User}", id, User.Identity?.Name);

        StatusMessage = "Provider deleted.";
        StatusIsError = false;
        return RedirectToPage();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // Overwrites the bound MFA properties with the stored values, so a GET always shows what
        // is saved.
        Providers = await _sso.ListAsync(ct);

        var mfa = await _security.GetAsync(ct);
        MfaRequired = mfa.MfaRequired;
        MfaLocalOnly = mfa.MfaLocalOnly;
    }
}
