/*
 * Completes the second factor for a console session that signed in with a pending-MFA claim. Each
 * handler first checks that the session is authenticated and pending, then looks up the admin by
 * the adminUserId claim. The TOTP path verifies a posted code. The passkey path takes two requests
 * in order: the options handler stores the assertion options JSON in TempData, and the completion
 * handler reads it back to verify the authenticator's response. Both successes end in
 * FinishMfaAsync, which signs in again with mfa=true and no pending claim, so later visits here
 * redirect to the root.
 */
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Syvanex.Autologon.Server.Auth;
using Syvanex.Autologon.Server.Services;
using System.Security.Claims;

namespace Syvanex.Autologon.Server.Pages.Account;

/// <summary>
/// Second-factor gate: reachable only while the session carries a pending-MFA
/// claim. Completing a factor re-issues the cookie with mfa=true and removes
/// the gate.
/// </summary>
public class MfaModel : PageModel
{
  private readonly LocalAccountService accounts;
  private readonly LoginIpThrottleService throttle;

  public MfaModel(LocalAccountService accounts, LoginIpThrottleService throttle)
  {
    this.accounts = accounts;
    this.throttle = throttle;
  }

  [BindProperty]
  public string? Code { get; set; }

  public string? ErrorMessage { get; private set; }

  public bool HasTotp { get; private set; }

  public bool HasPasskey { get; private set; }

  /// <summary>
  /// The passkey assertion options issued by the options request, kept until
  /// the completion request verifies the assertion against them.
  /// </summary>
  [TempData]
  public string? Fido2PendingAssertionOptions { get; set; }

  /// <summary>
  /// Only the exact value "true" counts; a missing claim reads as not pending.
  /// </summary>
  private bool IsPending => User.FindFirstValue("autologon:mfaPending") == "true";

  /// <summary>
  /// A missing or unparsable claim yields Guid.Empty; callers handle a null lookup result by
  /// redirecting, forbidding or showing an error.
  /// </summary>
  private Guid CurrentUserId()
    => Guid.TryParse(User.FindFirstValue("autologon:adminUserId"), out var id) ? id : Guid.Empty;

  public async Task<IActionResult> OnGetAsync(CancellationToken ct)
  {
    if (User.Identity?.IsAuthenticated != true) return RedirectToPage("Login");
    // Sessions without the pending claim, including ones that already finished MFA, have nothing
    // to do here.
    if (!IsPending)
    {
      return LocalRedirect("/");
    }

    var user = await accounts.GetAsync(CurrentUserId(), ct);
    if (user is null)
    {
      return LocalRedirect("/");
    }

    HasTotp = user.TotpConfirmed;
    var passkeys = await accounts.ListPasskeysAsync(user.Id, ct);
    HasPasskey = passkeys.Count > 0;
    return Page();
  }

  public async Task<IActionResult> OnPostAsync(CancellationToken ct)
  {
    if (User.Identity?.IsAuthenticated != true) return RedirectToPage("Login");
    if (!IsPending)
    {
      return LocalRedirect("/");
    }

    // Brake on TOTP-code guessing.
    if (LoginRateLimitPolicy.Enabled)
    {
      var ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
      // The throttle is keyed on the remote IP string, or "unknown" when none is known, and runs
      // before the code is checked.
      if (throttle.ShouldBlock(ip, LoginRateLimitPolicy.MaxAttempts, LoginRateLimitPolicy.WindowMinutes))
      {
        Response.StatusCode = StatusCodes.Status429TooManyRequests;
        ErrorMessage = "Too many attempts from your network. Try again in a few minutes.";
        // The factors are reloaded so the page still offers the right options after a 429.
        await LoadFactorsAsync(ct);
        return Page();
      }
    }

    var user = await accounts.GetAsync(CurrentUserId(), ct);
    if (user is null)
    {
      ErrorMessage = "Incorrect or expired code. Try again.";
      return Page();
    }

    // A LockedOut outcome gets its own message; every other non-success outcome gets the generic
    // one.
    var totpOutcome = await accounts.VerifyTotpAsync(user, Code, ct);
    if (totpOutcome != MfaVerifyOutcome.Success)
    {
      ErrorMessage = totpOutcome == MfaVerifyOutcome.LockedOut
        ? "Too many failed attempts — this account is temporarily locked. Try again later."
        : "Incorrect or expired code. Try again.";
      await LoadFactorsAsync(ct);
      return Page();
    }

    return await FinishMfaAsync(user, ct);
  }

  /// <summary>
  /// Repeats the GET handler's lookup so a POST can re-render the page; with no user, both flags
  /// stay false.
  /// </summary>
  private async Task LoadFactorsAsync(CancellationToken ct)
  {
    var user = await accounts.GetAsync(CurrentUserId(), ct);
    HasTotp = user?.TotpConfirmed ?? false;
    HasPasskey = user is not null && (await accounts.ListPasskeysAsync(user.Id, ct)).Count > 0;
  }

  public async Task<IActionResult> OnPostPasskeyAssertionOptionsAsync(CancellationToken ct)
  {
    if (User.Identity?.IsAuthenticated != true || !IsPending) return Forbid();
    var user = await accounts.GetAsync(CurrentUserId(), ct);
    if (user is null) return Forbid();
    var passkeys = await accounts.ListPasskeysAsync(user.Id, ct);
    if (passkeys.Count == 0) return NotFound("No passkeys registered.");

    // AllowedCredentials is limited to this user's registered credential IDs, so only those can
    // answer the challenge.
    var optionsJson = Fido2Factory.Create(Request).GetAssertionOptions(new GetAssertionOptionsParams
    {
      AllowedCredentials = passkeys.Select(c => new PublicKeyCredentialDescriptor(c.CredentialId)).ToList(),
    }).ToJson();

    // The assertion options (challenge) must survive to the completion POST.
    Fido2PendingAssertionOptions = optionsJson;
    // The browser gets the same JSON for its WebAuthn call, while TempData keeps the server's copy
    // of the challenge.
    return Content(optionsJson, "application/json");
  }

  public async Task<IActionResult> OnPostPasskeyAssertionCompleteAsync(
    [FromBody] AuthenticatorAssertionRawResponse assertion, CancellationToken ct)
  {
    if (User.Identity?.IsAuthenticated != true || !IsPending) return Forbid();
    // Empty when the options request was not made for this session first.
    if (string.IsNullOrEmpty(Fido2PendingAssertionOptions))
    {
      return BadRequest("No pending passkey sign-in for this session.");
    }

    var user = await accounts.GetAsync(CurrentUserId(), ct);
    if (user is null) return Forbid();
    var cred = await accounts.GetPasskeyByCredentialIdAsync(assertion.RawId, ct);
    // The credential must belong to the signed-in user, checked before any signature work.
    if (cred is null || cred.AdminUserId != user.Id) return BadRequest("Unknown passkey.");

    var fido2 = Fido2Factory.Create(Request);
    var options = AssertionOptions.FromJson(Fido2PendingAssertionOptions);
    try
    {
      // Verifies the response against the stored challenge, public key and signature counter; the
      // callback accepts the user handle only when its bytes equal the user's Guid bytes.
      var result = await fido2.MakeAssertionAsync(new MakeAssertionParams
      {
        AssertionResponse = assertion,
        OriginalOptions = options,
        StoredPublicKey = cred.PublicKey,
        StoredSignatureCounter = cred.SignCount,
        IsUserHandleOwnerOfCredentialIdCallback = (p, _) =>
          Task.FromResult(p.UserHandle.SequenceEqual(user.Id.ToByteArray())),
      }, ct);
      // The returned sign count is stored so the next assertion is compared against it.
      await accounts.RecordPasskeyUseAsync(cred.Id, result.SignCount, ct);
    }
    catch (Exception ex)
    {
      // Any verification failure returns its message as a 400, and the session stays pending.
      return BadRequest(ex.Message);
    }

    // FinishMfaAsync returns a LocalRedirectResult, so the cast takes its URL and sends it back in
    // the JSON body of this request.
    return new JsonResult(new { redirect = ((LocalRedirectResult)await FinishMfaAsync(user, ct)).Url });
  }

  /// <summary>
  /// Re-issues the console cookie with mfa=true and WITHOUT the pending gate.
  /// </summary>
  private async Task<IActionResult> FinishMfaAsync(
    Data.Models.AdminUser user, CancellationToken ct)
  {
    // These are the same claims as a local sign-in, but with mfa=true and without the mfaPending
    // or mustEnrollMfa claims.
    var claims = new List<Claim>
    {
      new(ClaimTypes.NameIdentifier, user.Subject),
      new("sub", user.Subject),
      new("name", user.DisplayName),
      new(ClaimTypes.Name, user.DisplayName),
      new("email", user.Email),
      new("autologon:mfa", "true"),
    };
    claims.AddRange(AdminUserProvisioner.BuildClaims(user));

    var identity = new ClaimsIdentity(claims, "ConsoleCookie",
      ClaimTypes.Name, ClaimTypes.Role);
    await HttpContext.SignInAsync("ConsoleCookie",
      new ClaimsPrincipal(identity));

    // A forced password change still routes to the profile page after MFA.
    return LocalRedirect(user.MustChangePassword ? "/Account/Profile" : "/");
  }
}
