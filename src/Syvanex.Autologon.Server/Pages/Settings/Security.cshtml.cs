/*
 * Razor Pages handlers for an admin-only page that loads the stored security policy from
 * SecuritySettingsService into bound form properties, validates and saves edits, and lets an admin
 * clear one IP's login rate-limit tally in LoginIpThrottleService. The GET handler copies the
 * stored values into the form and lists throttled IPs using the stored rate-limit limits. Save
 * validates before writing anything. On failure it re-renders with the posted values; on success
 * it redirects so the TempData status shows on the next GET. Unblock clears a tally and then
 * reuses OnGetAsync to rebuild the whole page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Settings;

/// <summary>
/// Console → Settings → Security: tune the per-local-account failed-login lockout (enable,
/// threshold, lockout window), the HTTP login rate limit (<c>LoginRateLimit*</c>), the trusted
/// reverse proxy IPs, the password rules and workgroup enrollment. Saving goes through
/// <see cref="SecuritySettingsService"/>.
/// </summary>
[Authorize(Policy = "ConsoleAdmin")]
public class SecurityModel(SecuritySettingsService security, LoginIpThrottleService throttle,
    IConfiguration config, ILogger<SecurityModel> log) : PageModel
{
    /// <summary>
    /// Display-only state, not bound from the form, so every handler that returns Page() has to set
    /// it itself.
    /// </summary>
    public bool LocalLoginEnabled { get; private set; }
    public System.Collections.Generic.List<LoginIpThrottleService.ThrottledIp> ThrottledIps { get; private set; } = [];

    /// <summary>
    /// These initial values only matter until OnGetAsync overwrites them, or on a post that omits
    /// the field.
    /// </summary>
    [BindProperty] public bool LockoutEnabled { get; set; } = true;
    [BindProperty] public int MaxFailedAttempts { get; set; } = 5;
    [BindProperty] public int LockoutDurationMinutes { get; set; } = 15;
    [BindProperty] public bool LoginRateLimitEnabled { get; set; } = true;
    [BindProperty] public int LoginRateLimitMaxAttempts { get; set; } = 10;
    [BindProperty] public int LoginRateLimitWindowMinutes { get; set; } = 5;
    [BindProperty] public string TrustedProxyIps { get; set; } = "";
    [BindProperty] public int PasswordMinLength { get; set; } = 10;
    [BindProperty] public bool PasswordRequireUpperAndLower { get; set; }
    [BindProperty] public bool PasswordRequireDigit { get; set; }
    [BindProperty] public bool PasswordRequireSymbol { get; set; }

    [BindProperty] public bool AllowWorkgroupEnrollment { get; set; }

    /// <summary>
    /// TempData keeps these across the redirect at the end of a successful save, so the message
    /// appears on the following GET.
    /// </summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Falls back to false when the configuration key is absent.
        LocalLoginEnabled = config.GetValue("Authentication:EnableLocalLogin", false);
        var current = await security.GetAsync(ct);
        LockoutEnabled = current.LockoutEnabled;
        MaxFailedAttempts = current.MaxFailedAttempts;
        LockoutDurationMinutes = current.LockoutDurationMinutes;
        LoginRateLimitEnabled = current.LoginRateLimitEnabled;
        LoginRateLimitMaxAttempts = current.LoginRateLimitMaxAttempts;
        LoginRateLimitWindowMinutes = current.LoginRateLimitWindowMinutes;
        TrustedProxyIps = current.TrustedProxyIps;
        PasswordMinLength = current.PasswordMinLength;
        PasswordRequireUpperAndLower = current.PasswordRequireUpperAndLower;
        PasswordRequireDigit = current.PasswordRequireDigit;
        PasswordRequireSymbol = current.PasswordRequireSymbol;
        AllowWorkgroupEnrollment = current.AllowWorkgroupEnrollment;
        // Uses the limits just loaded, so the throttled list is judged against the stored policy.
        ThrottledIps = throttle.Snapshot(LoginRateLimitMaxAttempts, LoginRateLimitWindowMinutes);
    }

    public async Task<IActionResult> OnPostSaveAsync(CancellationToken ct)
    {
        // Preserve what the admin typed in case this bounces for a validation error below — OnGetAsync
        // reloads from the DB, which only holds the values from the last successful save (and would
        // re-show the SAVED proxy list even when the admin just typed an invalid/empty one) otherwise.
        TrustedProxyIps ??= "";
        var badToken = TrustedProxyIps.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(tok => !IPAddress.TryParse(tok, out _));
        // Every attempt count and window must be at least 1 and the minimum password length at
        // least 6. For example, a PasswordMinLength of 5 is rejected and nothing is saved.
        if (MaxFailedAttempts < 1 || LockoutDurationMinutes < 1
            || LoginRateLimitMaxAttempts < 1 || LoginRateLimitWindowMinutes < 1
            || PasswordMinLength < 6
            || badToken is not null)
        {
            // Page() skips OnGetAsync, so the unbound display state is rebuilt here. The snapshot
            // uses the posted limits, which may be the invalid ones.
            LocalLoginEnabled = config.GetValue("Authentication:EnableLocalLogin", false);
            ThrottledIps = throttle.Snapshot(LoginRateLimitMaxAttempts, LoginRateLimitWindowMinutes);
            // When both checks fail, only the proxy message is shown.
            StatusMessage = badToken is not null
                ? $"'{badToken}' under Trusted reverse proxy IPs isn't a valid IP address."
                : "Check the values below — attempt counts and windows must be at least 1, and the minimum password length must be at least 6.";
            StatusIsError = true;
            return Page();
        }

        // The name may be null if the identity has none.
        await security.SaveAsync(LockoutEnabled, MaxFailedAttempts, LockoutDurationMinutes, User.Identity?.Name, ct,
            loginRateLimitEnabled: LoginRateLimitEnabled,
            loginRateLimitMaxAttempts: LoginRateLimitMaxAttempts,
            loginRateLimitWindowMinutes: LoginRateLimitWindowMinutes,
            passwordMinLength: PasswordMinLength,
            passwordRequireUpperAndLower: PasswordRequireUpperAndLower,
            passwordRequireDigit: PasswordRequireDigit,
            passwordRequireSymbol: PasswordRequireSymbol,
            trustedProxyIps: TrustedProxyIps,
            allowWorkgroupEnrollment: AllowWorkgroupEnrollment);
        // The password character rules and the workgroup flag are saved but not written to this
        // log line.
        log.LogInformation(
            "Console: security policy updated by {User} (lockout={Lock} {Max}/{Min}min, ipRateLimit={RateLimit} {RateMax}/{RateWin}min, trustedProxies={Proxies}, passwordMinLength={PwMin})",
            User.Identity?.Name, LockoutEnabled, MaxFailedAttempts, LockoutDurationMinutes,
            LoginRateLimitEnabled, LoginRateLimitMaxAttempts, LoginRateLimitWindowMinutes, TrustedProxyIps, PasswordMinLength);
        StatusMessage = "Security settings saved.";
        StatusIsError = false;
        // The redirect makes the browser issue a GET, which reloads the values just saved.
        return RedirectToPage();
    }

    /// <summary>Clears the login rate-limit tally for one IP.</summary>
    public async Task<IActionResult> OnPostUnblockIpAsync(string ip, CancellationToken ct)
    {
        // Returns false when the IP had no tracked window, which selects the second message below.
        var removed = throttle.Unblock(ip);
        log.LogInformation("Console: login rate-limit window cleared for {Ip} by {User} (was tracked: {Found})",
            ip, User.Identity?.Name, removed);
        StatusMessage = removed ? $"Cleared the rate-limit window for {ip}." : $"{ip} had no tracked window.";
        StatusIsError = false;
        // Reloads every bound property from storage, discarding posted form values, and refreshes
        // the throttled list.
        await OnGetAsync(ct);
        return Page();
    }
}
