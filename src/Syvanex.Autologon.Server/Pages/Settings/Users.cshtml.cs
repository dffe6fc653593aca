/*
 * Manages the console's local admin accounts: creating users, resetting passwords and MFA,
 * enabling or disabling accounts, changing roles and deleting. GET loads every account, the
 * signed-in admin's id and a map of SSO provider names. Each POST handler calls
 * LocalAccountService and logs when it succeeds. It then puts a status message into TempData and
 * redirects back to this page, so the message is shown on the next GET. Several handlers compare
 * the target id with the signed-in admin's id, so an admin can't reset their own password,
 * disable, demote or delete themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Settings;

/// <summary>Local administrator account management — create, reset, role/active/delete.</summary>
[Authorize(Policy = "ConsoleAdmin")]
public class UsersModel : PageModel
{
    private readonly LocalAccountService _accounts;
    private readonly SsoSettingsService _sso;
    private readonly ILogger<UsersModel> _log;

    public UsersModel(LocalAccountService accounts, SsoSettingsService sso, ILogger<UsersModel> log)
    {
        _accounts = accounts;
        _sso = sso;
        _log = log;
        Users = new List<AdminUser>();
        ProviderNames = new Dictionary<Guid, string>();
        New = new NewUserForm();
        Reset = new ResetForm();
    }

    public List<AdminUser> Users { get; private set; }
    public Guid CurrentUserId { get; private set; }

    /// <summary>Provider Id → display name, for the External group column.</summary>
    public Dictionary<Guid, string> ProviderNames { get; private set; }

    [BindProperty] public NewUserForm New { get; set; }
    [BindProperty] public ResetForm Reset { get; set; }

    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    public async Task OnGetAsync(CancellationToken ct) => await LoadAsync(ct);

    public async Task<IActionResult> OnPostCreateAsync(CancellationToken ct)
    {
        // Missing email or display name goes to the service as an empty string. mustChange: true
        // makes the new user change the password at first sign-in.
        var (ok, err) = await _accounts.CreateLocalAsync(
            New.Username, New.Email ?? string.Empty, New.DisplayName ?? string.Empty, New.Role,
            New.Password, mustChange: true, ct);
        if (ok) _log.LogInformation("Console: local user '{Username}' ({Role}) created by {Who}", New.Username, New.Role, User.Identity?.Name);
        return Done(ok, err, ok ? $"Local user '{New.Username}' created (must change password at first sign-in)." : null);
    }

    public async Task<IActionResult> OnPostResetAsync(CancellationToken ct)
    {
        // Own-password changes are sent to My profile instead.
        if (Reset.Id == CurrentUser())
            return Fail("You can't reset your own password here — use My profile instead.");
        var (ok, err) = await _accounts.ResetPasswordAsync(Reset.Id, Reset.Password, ct);
        if (ok) _log.LogInformation("Console: password reset for user {UserId} by {Who}", Reset.Id, User.Identity?.Name);
        return Done(ok, err, ok ? "Password reset (user must change it at next sign-in)." : null);
    }

    public async Task<IActionResult> OnPostResetMfaAsync(Guid id, CancellationToken ct)
    {
        var (ok, err) = await _accounts.AdminResetMfaAsync(id, ct);
        // The MFA reset is logged as a warning rather than as information.
        if (ok) _log.LogWarning("Console: MFA reset for user {UserId} by {Who}", id, User.Identity?.Name);
        return Done(ok, err, ok ? "MFA reset. The user must re-enroll before their next MFA-gated sign-in." : null);
    }

    public async Task<IActionResult> OnPostToggleActiveAsync(Guid id, bool active, CancellationToken ct)
    {
        // Only disabling oneself is refused; re-enabling one's own id passes through.
        if (id == CurrentUser() && !active) return Fail("You cannot disable your own account.");
        // No result is checked here, so the handler reports success unless the call throws.
        await _accounts.SetActiveAsync(id, active, ct);
        _log.LogInformation("Console: user {UserId} {Action} by {Who}", id, active ? "enabled" : "disabled", User.Identity?.Name);
        return Done(true, null, active ? "Account enabled." : "Account disabled.");
    }

    public async Task<IActionResult> OnPostSetRoleAsync(Guid id, AdminRole role, CancellationToken ct)
    {
        // Any role other than Admin is refused for one's own account.
        if (id == CurrentUser() && role != AdminRole.Admin)
            return Fail("You cannot remove your own Admin role.");
        await _accounts.SetRoleAsync(id, role, ct);
        _log.LogInformation("Console: user {UserId} role set to {Role} by {Who}", id, role, User.Identity?.Name);
        return Done(true, null, $"Role set to {role}.");
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid id, CancellationToken ct)
    {
        if (id == CurrentUser()) return Fail("You cannot delete your own account.");
        await _accounts.DeleteAsync(id, ct);
        _log.LogWarning("Console: user {UserId} deleted by {Who}", id, User.Identity?.Name);
        return Done(true, null, "Account deleted.");
    }

    /// <summary>
    /// The id comes from the "autologon:adminUserId" claim. A missing or unparsable claim yields
    /// Guid.Empty, which matches no real account id in the self-checks.
    /// </summary>
    private Guid CurrentUser()
    {
        var raw = User.FindFirstValue("autologon:adminUserId");
        return Guid.TryParse(raw, out var id) ? id : Guid.Empty;
    }

    /// <summary>
    /// Redirecting instead of rendering means the TempData message survives into the next GET and a
    /// refresh doesn't resubmit the form.
    /// </summary>
    private IActionResult Fail(string msg)
    {
        StatusMessage = msg;
        StatusIsError = true;
        return RedirectToPage();
    }

    /// <summary>
    /// A success shows okMsg and a failure shows the service's error. StatusIsError is the inverse
    /// of ok so that the view can style the message.
    /// </summary>
    private IActionResult Done(bool ok, string? err, string? okMsg)
    {
        StatusMessage = ok ? okMsg : err;
        StatusIsError = !ok;
        return RedirectToPage();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        Users = await _accounts.ListAsync(ct);
        CurrentUserId = CurrentUser();
        var providers = await _sso.ListAsync(ct);
        // ToDictionary throws if two providers share an Id.
        ProviderNames = providers.ToDictionary(p => p.Id, p => p.DisplayName);
    }

    /// <summary>
    /// Binds from form fields prefixed "New." because the property named New carries BindProperty.
    /// Empty-string defaults keep Username and Password non-null when fields are missing.
    /// </summary>
    public class NewUserForm
    {
        public string Username { get; set; } = "";
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
        public AdminRole Role { get; set; }
        public string Password { get; set; } = "";
    }

    /// <summary>
    /// Binds from form fields prefixed "Reset." and names the target account by Id along with its
    /// new password.
    /// </summary>
    public class ResetForm
    {
        public Guid Id { get; set; }
        public string Password { get; set; } = "";
    }
}
