/*
 * Backs the signed-in user's profile page: the GET handler loads the account from
 * LocalAccountService by the "autologon:adminUserId" claim and falls back to the cookie's own
 * claims when no record is found. Most POST handlers change one thing through the service,
 * re-issue the auth cookie from the updated record and redirect back with a TempData status
 * message, so the next GET shows the result. Passkey registration takes two requests: the options
 * handler stores the creation options in TempData and the register handler reads them back to
 * verify the attestation. A TOTP enrolment that has not been confirmed is found again on every
 * load from the stored protected secret, so its QR code keeps showing until a code is confirmed.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QRCoder;
using Syvanex.Autologon.Server.Auth;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Account;

/// <summary>
/// The signed-in user's own profile: see your details and groups,
/// change a local account's display name / email / password, and
/// manage multi-factor authentication (TOTP enrolment and passkeys).
/// </summary>
public class ProfileModel : PageModel
{
    private readonly LocalAccountService _accounts;
    /// <summary>
    /// Passed to the enrolment call and also used to rebuild the otpauth URI on reload, so the QR
    /// shown later names the same issuer.
    /// </summary>
    private const string MfaIssuer = "Syvanex Autologon Manager";

    /// <summary>
    /// Display strings start empty so the page can still render when no account record is found.
    /// </summary>
    public ProfileModel(LocalAccountService accounts)
    {
        _accounts = accounts;
        DisplayNameValue = "";
        EmailValue = "";
        Role = "";
        Upn = "";
        AuthMethod = "";
        Groups = new List<string>();
        Passkeys = new List<WebAuthnCredential>();
    }

    public string DisplayNameValue { get; private set; }
    public string EmailValue { get; private set; }
    public string Role { get; private set; }
    public string Upn { get; private set; }
    public string AuthMethod { get; private set; }
    public bool IsLocal { get; private set; }
    public bool MustChangePassword { get; private set; }
    public bool MustEnrollMfa { get; private set; }
    /// <summary>
    /// Read from the cookie's "autologon:mfa" claim, unlike MfaEnabled, which comes from the stored
    /// account.
    /// </summary>
    public bool MfaSatisfied { get; private set; }
    public List<string> Groups { get; private set; }

    // MFA state (local accounts only).
    public bool MfaEnabled { get; private set; }
    public bool TotpConfirmed { get; private set; }
    /// <summary>True while an enrollment QR / secret is being shown
    /// (pending confirmation).</summary>
    public bool Enrolling { get; private set; }
    public string? EnrollSecret { get; private set; }
    public string? EnrollQrDataUri { get; private set; }

    public List<WebAuthnCredential> Passkeys { get; private set; }

    // Form bindings
    [BindProperty] public string? DisplayName { get; set; }
    [BindProperty] public string? Email { get; set; }
    [BindProperty] public string? CurrentPassword { get; set; }
    [BindProperty] public string? NewPassword { get; set; }
    [BindProperty] public string? ConfirmPassword { get; set; }
    [BindProperty] public string? MfaCode { get; set; }

    /// <summary>
    /// TempData carries the message across the redirect and is dropped once it has been read.
    /// </summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }
    /// <summary>
    /// Carries the creation options from the options request to the register request, so the
    /// attestation is checked against options the server issued.
    /// </summary>
    [TempData] public string? Fido2PendingCreateOptions { get; set; }

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        await LoadAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostUpdateProfileAsync(CancellationToken ct)
    {
        var userId = CurrentUserId();
        // Null inputs become empty strings; any validation and its error text come from the
        // service.
        var (ok, error) = await _accounts.UpdateProfileAsync(userId, DisplayName ?? "", Email ?? "", ct);
        if (ok)
        {
            await RefreshSessionAsync(ct);
            StatusMessage = "Profile updated.";
            StatusIsError = false;
        }
        else
        {
            StatusMessage = error;
            StatusIsError = true;
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostChangePasswordAsync(CancellationToken ct)
    {
        // An empty new password is rejected with the same message as a mismatch, before the
        // current password is checked.
        if (string.IsNullOrEmpty(NewPassword) || NewPassword != ConfirmPassword)
        {
            StatusMessage = "New password and confirmation do not match.";
            StatusIsError = true;
            return RedirectToPage();
        }

        var userId = CurrentUserId();
        // The null-forgiving operator is sound here because the guard above has already rejected a
        // null or empty NewPassword.
        var (ok, error) = await _accounts.ChangeOwnPasswordAsync(userId, CurrentPassword ?? "", NewPassword!, ct);
        if (ok)
        {
            await RefreshSessionAsync(ct);
            StatusMessage = "Password changed.";
            StatusIsError = false;
        }
        else
        {
            StatusMessage = error;
            StatusIsError = true;
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSetupMfaAsync(CancellationToken ct)
    {
        // Generates a fresh pending secret; the page keeps showing the
        // enrollment QR until the user confirms.
        await _accounts.BeginTotpEnrollmentAsync(CurrentUserId(), MfaIssuer, ct);
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostConfirmMfaAsync(CancellationToken ct)
    {
        var ok = await _accounts.ConfirmTotpAsync(CurrentUserId(), MfaCode ?? "", ct);
        if (ok)
        {
            // Re-issuing the cookie updates the "autologon:mfa" claim and drops
            // "autologon:mustEnrollMfa" once MFA is enabled.
            await RefreshSessionAsync(ct);
            StatusMessage = "Multi-factor authentication is now enabled.";
            StatusIsError = false;
        }
        else
        {
            StatusMessage = "That code didn't verify. Try again.";
            StatusIsError = true;
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDisableMfaAsync(CancellationToken ct)
    {
        await _accounts.DisableTotpAsync(CurrentUserId(), ct);
        // Refreshing the cookie makes the "autologon:mfa" claim follow the stored MfaEnabled flag.
        await RefreshSessionAsync(ct);
        StatusMessage = "TOTP disabled.";
        StatusIsError = false;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostPasskeyOptionsAsync(CancellationToken ct)
    {
        var user = await _accounts.GetAsync(CurrentUserId(), ct);
        // Passkeys are offered only to local accounts; a missing or SSO account gets 404.
        if (user is null || !user.IsLocal) return NotFound();
        var existing = await _accounts.ListPasskeysAsync(user.Id, ct);
        var fido2 = Fido2Factory.Create(Request);
        // The user handle is the 16 bytes of the account Guid, and the name falls back to Email
        // when there is no UPN. ExcludeCredentials lists the passkeys already stored, so the
        // authenticator is asked not to register one of them a second time.
        var opts = fido2.RequestNewCredential(new RequestNewCredentialParams
        {
            User = new Fido2User
            {
                Id = user.Id.ToByteArray(),
                Name = user.Upn ?? user.Email,
                DisplayName = user.DisplayName
            },
            ExcludeCredentials = existing.Select(c => new PublicKeyCredentialDescriptor(c.CredentialId)).ToList(),
            AuthenticatorSelection = AuthenticatorSelection.Default,
            AttestationPreference = AttestationConveyancePreference.None
        });
        // The same JSON goes to the browser and into TempData; registration is verified against
        // the stored copy.
        var json = opts.ToJson();
        Fido2PendingCreateOptions = json;
        return Content(json, "application/json");
    }

    public async Task<IActionResult> OnPostPasskeyRegisterAsync([FromBody] PasskeyRegisterRequest req, CancellationToken ct)
    {
        // A register call with no options stored for this session is rejected.
        if (string.IsNullOrEmpty(Fido2PendingCreateOptions))
            return BadRequest("No pending passkey registration for this session.");
        var options = CredentialCreateOptions.FromJson(Fido2PendingCreateOptions);
        var fido2 = Fido2Factory.Create(Request);
        RegisteredPublicKeyCredential registered;
        try
        {
            // The callback negates the service's in-use check, so a credential ID already stored
            // for any account fails the registration.
            registered = await fido2.MakeNewCredentialAsync(new MakeNewCredentialParams
            {
                AttestationResponse = req.Attestation!,
                OriginalOptions = options,
                IsCredentialIdUniqueToUserCallback = async (p, c) => !await _accounts.IsPasskeyCredentialIdInUseAsync(p.CredentialId, c),
            }, ct);
        }
        catch (Exception ex)
        {
            // Any verification failure becomes a 400 response carrying the exception message.
            return BadRequest(ex.Message);
        }
        await _accounts.AddPasskeyAsync(
            CurrentUserId(),
            registered.Id,
            registered.PublicKey,
            registered.SignCount,
            registered.AaGuid == Guid.Empty ? null : registered.AaGuid,
            string.IsNullOrWhiteSpace(req.Nickname) ? null : req.Nickname!.Trim(),
            registered.Transports?.Select(t => t.ToString()).ToArray(),
            ct);
        await RefreshSessionAsync(ct);
        // Returns JSON instead of redirecting, because this handler is called from script with a
        // JSON body.
        return new JsonResult(new { ok = true });
    }

    public async Task<IActionResult> OnPostDeletePasskeyAsync(Guid id, CancellationToken ct)
    {
        await _accounts.DeletePasskeyAsync(CurrentUserId(), id, ct);
        await RefreshSessionAsync(ct);
        StatusMessage = "Passkey removed.";
        StatusIsError = false;
        return RedirectToPage();
    }

    private static string BuildQrDataUri(string content)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(content, global::QRCoder.QRCodeGenerator.ECCLevel.M);
        // Error-correction level M at 6 pixels per module, returned as a base64 PNG data URI so
        // the image tag needs no second request.
        var png = new PngByteQRCode(data).GetGraphic(6);
        return "data:image/png;base64," + Convert.ToBase64String(png);
    }

    private Guid CurrentUserId()
    {
        var id = User.FindFirstValue("autologon:adminUserId");
        // A missing or unparsable claim yields Guid.Empty, which is then passed on to the service
        // calls as the user id.
        return Guid.TryParse(id, out var g) ? g : Guid.Empty;
    }

    /// <summary>
    /// Re-issues the auth cookie from the user's current DB state so the
    /// shell reflects a password / display-name change immediately
    /// without forcing a re-login.
    /// </summary>
    private async Task RefreshSessionAsync(CancellationToken ct)
    {
        var user = await _accounts.GetAsync(CurrentUserId(), ct);
        // With no record, the current cookie is left as it is.
        if (user is null) return;
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, user.Subject),
            new Claim("sub", user.Subject),
            new Claim("name", user.DisplayName),
            new Claim(ClaimTypes.Name, user.DisplayName),
            new Claim("email", user.Email),
        };
        claims.AddRange(AdminUserProvisioner.BuildClaims(user));
        claims.Add(new Claim("autologon:mfa", user.MfaEnabled ? "true" : "false"));
        // A forced MFA enrolment stays in force until a factor is enrolled.
        if (!user.MfaEnabled && User.FindFirstValue("autologon:mustEnrollMfa") == "true")
            claims.Add(new Claim("autologon:mustEnrollMfa", "true"));
        // Naming ClaimTypes.Name and ClaimTypes.Role here makes Identity.Name return the display
        // name and role checks use the role claims.
        var identity = new ClaimsIdentity(claims, "ConsoleCookie", ClaimTypes.Name, ClaimTypes.Role);
        await HttpContext.SignInAsync("ConsoleCookie", new ClaimsPrincipal(identity));
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        var user = await _accounts.GetAsync(CurrentUserId(), ct);
        if (user is not null)
        {
            DisplayNameValue = user.DisplayName;
            EmailValue = user.Email;
            Role = user.Role.ToString();
            Upn = user.Upn ?? "";
            IsLocal = user.IsLocal;
            MustChangePassword = user.MustChangePassword;
            MfaEnabled = user.MfaEnabled;
            TotpConfirmed = user.TotpConfirmed;
            // Comes from the cookie, not the database, so it only reflects what was true when the
            // cookie was last issued.
            MustEnrollMfa = User.FindFirstValue("autologon:mustEnrollMfa") == "true";
            if (IsLocal) Passkeys = await _accounts.ListPasskeysAsync(user.Id, ct);

            // Pending (unconfirmed) enrollment: show the QR / secret again.
            if (IsLocal && !user.TotpConfirmed && (user.TotpSecretProtected?.Length ?? 0) > 0)
            {
                try
                {
                    // If decryption or QR building throws, Enrolling stays false and the page
                    // shows no enrolment QR.
                    var secret = AgentConfigService.DecryptPassword(user.TotpSecretProtected);
                    var uri = Totp.BuildUri(MfaIssuer, user.Upn ?? user.Email, secret);
                    Enrolling = true;
                    EnrollSecret = secret;
                    EnrollQrDataUri = BuildQrDataUri(uri);
                }
                catch { /* unreadable secret: just don't show the QR */ }
            }
        }
        else
        {
            // No record for this id: fall back to the name, email and role claims held in the
            // cookie.
            DisplayNameValue = User.FindFirstValue("name") ?? "";
            EmailValue = User.FindFirstValue("email") ?? "";
            Role = User.FindFirstValue("autologon:role") ?? "";
        }

        DisplayName ??= DisplayNameValue;
        Email ??= EmailValue;

        AuthMethod = IsLocal ? "Local account" : "SSO (OIDC)";
        // Authentication method, MFA status and groups are always read from the cookie, even when
        // a record was found.
        MfaSatisfied = User.FindFirstValue("autologon:mfa") == "true";
        Groups = User.FindAll("groups").Select(c => c.Value).ToList();
    }
}

/// <summary>
/// JSON body for the passkey register handler: the browser's attestation response and an optional
/// nickname.
/// </summary>
public sealed class PasskeyRegisterRequest
{
    public AuthenticatorAttestationRawResponse? Attestation { get; set; }
    public string? Nickname { get; set; }
}
