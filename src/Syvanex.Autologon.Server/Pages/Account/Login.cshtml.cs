using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Auth;
using Syvanex.Autologon.Server.Services;
using System.Security.Claims;

namespace Syvanex.Autologon.Server.Pages.Account;

/// <summary>
/// Hybrid sign-in: SSO (OIDC) and/or a local Basic admin. The form is two-step
/// — the username is submitted first (Identify), and that reveals the password
/// field.
/// </summary>
public class LoginModel : PageModel
{
  private readonly IConfiguration config;
  private readonly LocalAccountService localAccounts;
  private readonly SecuritySettingsService security;
  private readonly SsoSettingsService ssoSettings;
  private readonly LoginIpThrottleService throttle;

  public LoginModel(
    IConfiguration config,
    LocalAccountService localAccounts,
    SecuritySettingsService security,
    SsoSettingsService sso,
    LoginIpThrottleService throttle)
  {
    this.config = config;
    this.localAccounts = localAccounts;
    this.security = security;
    ssoSettings = sso;
    this.throttle = throttle;
    // Fallback label until LoadFlags reads the SSO display name.
    SsoLabel = "SSO";
  }

  /// <summary>An enabled OIDC provider exists (effective config).</summary>
  public bool OidcEnabled { get; private set; }

  /// <summary>Local (Basic) accounts are permitted.</summary>
  public bool LocalEnabled { get; private set; }

  /// <summary>Branded label for the SSO button (e.g. "Entra ID").</summary>
  public string SsoLabel { get; private set; }

  public string? ErrorMessage { get; private set; }

  /// <summary>True once the username is known, so the password step is shown.</summary>
  public bool PasswordStep { get; private set; }

  /// <summary>The pre-provisioned admin's first-login credentials, shown once.</summary>
  public (string Username, string Password)? FirstRun { get; private set; }

  [BindProperty]
  public string? Username { get; set; }

  [BindProperty]
  public string? Password { get; set; }

  [BindProperty(SupportsGet = true)]
  public string? ReturnUrl { get; set; }

  /// <summary>
  /// Computes the login flags: SSO from the effective SSO settings, local
  /// sign-in from configuration.
  /// </summary>
  private void LoadFlags()
  {
    var sso = ssoSettings.Snapshot;
    OidcEnabled = sso.IsSsoAvailable;
    SsoLabel = sso.DisplayName;
    // Local sign-in stays off unless configuration turns it on explicitly.
    LocalEnabled = config.GetValue("Authentication:EnableLocalLogin", false);
  }

  private async Task LoadFirstRunAsync(CancellationToken ct)
  {
    if (LocalEnabled)
    {
      // Only looked up when local accounts are allowed, so no first-run credential shows while
      // only SSO is offered.
      FirstRun = await localAccounts.GetFirstRunCredentialAsync(ct);
    }
  }

  /// <summary>Rejects an external return URL as a defence against open-redirect.</summary>
  private string SafeReturn()
    => string.IsNullOrEmpty(ReturnUrl) || !Url.IsLocalUrl(ReturnUrl) ? "/" : ReturnUrl!;

  public async Task<IActionResult> OnGetAsync(string? error, CancellationToken ct)
  {
    LoadFlags();

    if (User.Identity?.IsAuthenticated ?? false)
    {
      // An already signed-in user skips the form; the return URL still passes the local-URL check.
      return LocalRedirect(SafeReturn());
    }

    await LoadFirstRunAsync(ct);

    // Unknown or missing error codes show no message.
    if (error == "denied")
    {
      ErrorMessage = "You signed in successfully, but access is denied by default: none of your account's groups match a configured role mapping. Ask an administrator to add one for your group on the relevant provider's Settings → Authentication page.";
    }
    else if (error == "disabled")
    {
      ErrorMessage = "This console account has been disabled. Signing in again will not restore it - ask an administrator to re-enable your account.";
    }
    else if (error == "protocol")
    {
      ErrorMessage = "Sign-in failed before your identity could be verified - this is a protocol or configuration problem (for example an invalid client secret), not a role/group mapping issue. Ask an administrator to check the server's event log for the underlying error.";
    }

    return Page();
  }

  /// <summary>Step 1: the username is entered; reveal the password step.</summary>
  public async Task<IActionResult> OnPostIdentifyAsync(CancellationToken ct)
  {
    LoadFlags();
    if (!LocalEnabled)
    {
      // With local sign-in off, the request falls back to a plain GET of this page, keeping the
      // return URL.
      return RedirectToPage(new { ReturnUrl });
    }

    await LoadFirstRunAsync(ct);

    if (string.IsNullOrWhiteSpace(Username))
    {
      ErrorMessage = "Enter a username.";
      return Page();
    }

    // Trimmed so the password step posts the username without surrounding whitespace.
    Username = Username.Trim();
    PasswordStep = true;
    return Page();
  }

  /// <summary>SSO button — runs the OIDC challenge (which shows the IdP sign-in page).</summary>
  public IActionResult OnPostSso()
  {
    LoadFlags();
    if (!OidcEnabled)
    {
      return RedirectToPage(new { ReturnUrl });
    }

    var props = new AuthenticationProperties { RedirectUri = SafeReturn() };
    // The challenge is made against the "Oidc" scheme; after the provider returns, the user lands
    // on the checked return URL.
    return Challenge(props, "Oidc");
  }

  /// <summary>Step 2: verify the password and sign in a local admin.</summary>
  public async Task<IActionResult> OnPostLocalAsync(CancellationToken ct)
  {
    LoadFlags();
    if (!LocalEnabled)
    {
      return RedirectToPage(new { ReturnUrl });
    }

    // Set before validation so every error below redisplays the password step rather than the
    // username step.
    PasswordStep = true;
    await LoadFirstRunAsync(ct);

    if (string.IsNullOrWhiteSpace(Username))
    {
      // Defensive: the password step always carries the username.
      PasswordStep = false;
      ErrorMessage = "Enter a username.";
      return Page();
    }

    if (string.IsNullOrWhiteSpace(Password))
    {
      ErrorMessage = "Enter a password.";
      return Page();
    }

    // Per-client-IP brake on full password verification.
    if (LoginRateLimitPolicy.Enabled)
    {
      // Clients without a known remote address all share one "unknown" bucket.
      var ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
      // Checked before verification so a blocked address never reaches password checking or
      // account lockout.
      if (throttle.ShouldBlock(ip, LoginRateLimitPolicy.MaxAttempts, LoginRateLimitPolicy.WindowMinutes))
      {
        Response.StatusCode = StatusCodes.Status429TooManyRequests;
        ErrorMessage = "Too many sign-in attempts from your network. Try again in a few minutes.";
        return Page();
      }
    }

    var verify = await localAccounts.VerifyLocalDetailedAsync(Username, Password, ct);
    // Lockout is reported apart from a bad password; every other failure shares one message so a
    // missing account and a wrong password look alike.
    if (verify.Outcome == LocalLoginOutcome.LockedOut)
    {
      ErrorMessage = "Too many failed attempts — this account is temporarily locked. Try again later.";
      return Page();
    }

    var user = verify.User;
    if (user is null)
    {
      ErrorMessage = "Invalid username or password.";
      return Page();
    }

    // The same identity claims are built again in MfaModel.FinishMfaAsync; keep both lists in
    // step.
    var claims = new List<Claim>
    {
      new(ClaimTypes.NameIdentifier, user.Subject),
      new("sub", user.Subject),
      new("name", user.DisplayName),
      new(ClaimTypes.Name, user.DisplayName),
      new("email", user.Email),
    };
    claims.AddRange(AdminUserProvisioner.BuildClaims(user));
    if (user.MfaEnabled)
    {
      // Pending second factor, completed on /Account/Mfa.
      claims.Add(new Claim("autologon:mfa", "false"));
      claims.Add(new Claim("autologon:mfaPending", "true"));
    }
    else
    {
      claims.Add(new Claim("autologon:mfa", "false"));
      if (await security.MfaRequiredForAsync(user.IsLocal, ct))
      {
        // Marks a user without MFA who still has to enrol before the console is usable.
        claims.Add(new Claim("autologon:mustEnrollMfa", "true"));
      }
    }

    var identity = new ClaimsIdentity(claims, "ConsoleCookie",
      ClaimTypes.Name, ClaimTypes.Role);
    await HttpContext.SignInAsync("ConsoleCookie",
      new ClaimsPrincipal(identity));

    if (user.MfaEnabled)
    {
      // A pending second factor takes precedence over a forced password change; FinishMfaAsync
      // applies that redirect later.
      return LocalRedirect("/Account/Mfa");
    }

    // A forced password change or a required MFA enrolment routes to the
    // profile page; otherwise the ordinary return URL.
    var mustAct = user.MustChangePassword
      || await security.MfaRequiredForAsync(user.IsLocal, ct);
    if (mustAct)
    {
      return LocalRedirect("/Account/Profile");
    }

    return LocalRedirect(SafeReturn());
  }
}
