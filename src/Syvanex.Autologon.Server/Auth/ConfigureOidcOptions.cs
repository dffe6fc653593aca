using System.Net.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Auth;

/// <summary>
/// Binds the single OIDC scheme to the operator's configured identity provider, and turns
/// the verified identity into a console session.
/// </summary>
public sealed class ConfigureOidcOptions : IConfigureNamedOptions<OpenIdConnectOptions>
{
    private readonly SsoSettingsService _sso;
    private readonly ILogger<ConfigureOidcOptions> _log;

    public ConfigureOidcOptions(SsoSettingsService sso, ILogger<ConfigureOidcOptions> log)
    {
        _sso = sso;
        _log = log;
    }

    public void Configure(OpenIdConnectOptions options) => Configure(Options.DefaultName, options);

    public void Configure(string? name, OpenIdConnectOptions options)
    {
        // Only the scheme named "Oidc" is configured here; any other named OpenIdConnectOptions
        // instance is left untouched.
        if (name != "Oidc")
        {
            return;
        }

        // Authority, client, scopes and paths come from this snapshot, taken when the options are
        // built, while the event handlers below read _sso.Snapshot again on each request.
        var snapshot = _sso.Snapshot;

        // Sign the resulting principal into the console cookie - never leave it on the scheme.
        options.SignInScheme = "ConsoleCookie";
        // An explicit Authority wins; a discovery URL alone leaves Authority unset, and with
        // neither configured the scheme points at a placeholder host.
        if (!string.IsNullOrWhiteSpace(snapshot.MetadataAddress))
        {
            options.MetadataAddress = snapshot.MetadataAddress;
        }
        options.Authority = !string.IsNullOrWhiteSpace(snapshot.Authority)
            ? snapshot.Authority
            : !string.IsNullOrWhiteSpace(snapshot.MetadataAddress) ? null : "https://sso.unconfigured.invalid";
        // OpenIdConnectOptions validation rejects an empty ClientId, so a placeholder keeps the
        // scheme constructible before SSO is configured.
        options.ClientId = string.IsNullOrWhiteSpace(snapshot.ClientId) ? "unconfigured" : snapshot.ClientId;
        // An empty secret becomes null, so no client secret is sent and the code exchange relies
        // on PKCE alone.
        options.ClientSecret = string.IsNullOrEmpty(snapshot.ClientSecret) ? null : snapshot.ClientSecret;
        options.ResponseType = OpenIdConnectResponseType.Code;
        options.UsePkce = true;
        options.SaveTokens = true;
        // Everything we need is in the ID token (sub/email/name/upn/groups); skipping the userinfo
        // round trip avoids a second failure mode.
        options.GetClaimsFromUserInfoEndpoint = false;

        // Entra rejects a 'groups' scope, so it is dropped for that provider with a warning.
        options.Scope.Clear();
        foreach (var scope in snapshot.Scopes)
        {
            if (snapshot.Provider == SsoProvider.EntraId && string.Equals(scope, "groups", StringComparison.OrdinalIgnoreCase))
            {
                _log.LogWarning(
                    "SSO provider {ProviderId} ({DisplayName}) is Microsoft Entra ID: ignoring the 'groups' scope (Entra rejects it with AADSTS650053). Use Token configuration -> Add groups claim, or app roles.",
                    snapshot.ProviderId, snapshot.DisplayName);
            }
            else
            {
                options.Scope.Add(scope);
            }
        }

        options.CallbackPath = snapshot.CallbackPath;
        options.SignedOutCallbackPath = snapshot.SignedOutCallbackPath;
        options.TokenValidationParameters = new TokenValidationParameters
        {
            NameClaimType = "name",
            RoleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
        };

        options.Events = new OpenIdConnectEvents
        {
            OnRedirectToIdentityProvider = redirectCtx =>
            {
                var acrValues = _sso.Snapshot.AcrValues;
                if (!string.IsNullOrWhiteSpace(acrValues))
                {
                    redirectCtx.ProtocolMessage.AcrValues = acrValues;
                }
                
                return Task.CompletedTask;
            },
            OnTokenValidated = OnTokenValidatedAsync,
            OnAccessDenied = accessDeniedContext =>
            {
                // Send them to an explanation rather than back at the Login page, which read as a
                // silent failure.
                accessDeniedContext.HandleResponse();
                accessDeniedContext.Response.Redirect("/Account/AccessDenied");
                return Task.CompletedTask;
            },
            OnRemoteFailure = async remoteFailureContext =>
            {
                // Without a reason set by OnTokenValidatedAsync the failure happened in the protocol
                // itself (unknown client, bad redirect URI, disabled app), so it is logged and
                // recorded before sending the user back to the Login page.
                var reason = remoteFailureContext.HttpContext.Items["SsoFailureReason"] as string
                    ?? "protocol";
                // "denied" and "disabled" were already logged and recorded by
                // OnTokenValidatedAsync, so only protocol failures are recorded here; this keeps
                // each attempt to a single Server Log entry.
                if (reason == "protocol")
                {
                    _log.LogError(remoteFailureContext.Failure,
                        "SSO login failed before reaching the Autologon Manager's own authorization checks.");
                    var currentSnapshot = _sso.Snapshot;
                    // The full exception is only kept when verbose logging is on.
                    var failureDetail = remoteFailureContext.Failure is null
                        ? null
                        : IsVerbose(remoteFailureContext.HttpContext)
                            ? remoteFailureContext.Failure.ToString()
                            : remoteFailureContext.Failure.GetType().Name + ": " + remoteFailureContext.Failure.Message;
                    // A failed database write must not stop the redirect below, so it is
                    // downgraded to a warning.
                    try
                    {
                        await RecordSignInAsync(remoteFailureContext.HttpContext, currentSnapshot, $"SSO sign-in FAILED via {currentSnapshot.DisplayName}: protocol/configuration error before " +
                            $"the identity was verified ({remoteFailureContext.Failure?.Message})",
                            failureDetail);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Could not record the SSO failure in the Server Log.");
                    }
                }

                remoteFailureContext.HandleResponse();
                // The reason is always one of "protocol", "denied" or "disabled", and the Login
                // page uses it to choose its message.
                remoteFailureContext.Response.Redirect("/Account/Login?error=" + reason);
            },
        };
    }

    private async Task OnTokenValidatedAsync(TokenValidatedContext ctx)
    {
        // After successful validation the handler sets the principal, so a null here is treated as
        // an internal error rather than a denial.
        var principal = ctx.Principal ?? throw new InvalidOperationException("OIDC principal was null after token validation");
        var snapshot = _sso.Snapshot;
        var verbose = IsVerbose(ctx.HttpContext);
        // Claim values (names, emails, group ids) are only written out when verbose logging is on;
        // otherwise only the claim types are.
        var claimDump = verbose ? DescribeClaims(principal) : DescribeClaimTypes(principal);
        var claimLabel = verbose ? "Claims" : "Claim types";
        // The raw claim set stays in the debug log: it is invaluable for diagnosing SSO problems.
        if (_log.IsEnabled(LogLevel.Debug))
        {
            _log.LogDebug("SSO token claims received for provider {ProviderId} ({DisplayName}): {Claims}",
                snapshot.ProviderId, snapshot.DisplayName, DescribeClaims(principal));
        }

        // Subject, email and upn fall back to an empty string, never null, so provisioning always
        // receives strings. For example, a token with neither sub nor nameidentifier gives subject
        // "".
        var subject = principal.FindFirstValue("sub")
            ?? principal.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier") ?? "";
        // The configured claim is tried first, then the standard OIDC name, then the WS-Federation
        // URI, so tokens in either claim format map without extra settings.
        var email = principal.FindFirstValue(snapshot.EmailClaim)
            ?? principal.FindFirstValue("email")
            ?? principal.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress") ?? "";
        var name = principal.FindFirstValue(snapshot.DisplayNameClaim)
            ?? principal.FindFirstValue("name")
            ?? principal.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")
            ?? email;
        var upn = principal.FindFirstValue(snapshot.UpnClaim)
            ?? principal.FindFirstValue("upn")
            ?? principal.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn")
            ?? principal.FindFirstValue("preferred_username") ?? "";
        // Roles under the ws/2008 role namespace count as groups too.
        var groups = principal.FindAll(snapshot.GroupsClaim)
            .Concat(principal.FindAll("groups"))
            .Concat(principal.FindAll("http://schemas.microsoft.com/ws/2008/06/identity/claims/role"))
            .Select(c => c.Value)
            .Distinct()
            .ToList();

        // Entra group-claim overage: when a user belongs to too many groups Entra omits `groups` from
        // the ID token, so there is nothing to map - resolve membership from Microsoft Graph instead.
        string? overageNote = null;
        // Graph is consulted only when the token carries no groups at all and Entra marked the
        // overage. A token with even one group value is taken as it stands.
        if (snapshot.Provider == SsoProvider.EntraId && groups.Count == 0
            && EntraGroupOverage.IsOverage(principal))
        {
            var httpFactory = ctx.HttpContext.RequestServices.GetRequiredService<IHttpClientFactory>();
            // The client is disposed after the lookup, but its handler stays pooled by
            // IHttpClientFactory.
            using var http = httpFactory.CreateClient("entra-graph");
            // The SSO callback must not depend on Graph availability.
            http.Timeout = TimeSpan.FromSeconds(10);
            string? why = null;
            var resolved = await EntraGroupOverage.ResolveAsync(http,
                ctx.TokenEndpointResponse?.AccessToken, msg => why = msg, ctx.HttpContext.RequestAborted);
            // On failure the groups stay empty and sign-in continues, so the user is normally
            // denied for no mapping and the note is added to that denial record.
            if (resolved is null)
            {
                overageNote = "group overage detected but the membership lookup failed: " + why;
                _log.LogWarning("SSO provider {ProviderId} ({DisplayName}): {Note}.",
                    snapshot.ProviderId, snapshot.DisplayName, overageNote);
            }
            else
            {
                // The Graph result replaces the token groups, which were empty anyway.
                groups = [.. resolved.Distinct()];
                _log.LogInformation(
                    "SSO provider {ProviderId} ({DisplayName}): group overage resolved via Microsoft Graph ({Count} group(s)).",
                    snapshot.ProviderId, snapshot.DisplayName, groups.Count);
            }
        }

        // MFA is assessed even when it is not enforced, because the result is carried into the
        // session as the autologon:mfa claim.
        var mfa = MfaAssessment.FromPrincipal(principal, snapshot.AcrValues);
        var mfaSatisfied = mfa.Satisfied;
        // Enforcement is part of who can get in, so it is applied here: the per-provider toggle
        // when set, else the general security settings.
        var enforceMfa = _sso.Snapshot.RequireMfa;
        // The per-provider toggle can only add enforcement. When it is off, the general settings
        // decide, and MfaLocalOnly limits that general requirement to local sign-ins, so it does
        // not apply to SSO.
        if (!enforceMfa)
        {
            var security = await ctx.HttpContext.RequestServices.GetRequiredService<SecuritySettingsService>()
                .GetAsync(ctx.HttpContext.RequestAborted);
            enforceMfa = security.MfaRequired && !security.MfaLocalOnly;
        }

        if (enforceMfa && !mfaSatisfied)
        {
            _log.LogWarning(
                "SSO login refused for provider {ProviderId} ({DisplayName}): MFA is required but was not satisfied - {MfaReason}. {ClaimLabel}: {Claims}.",
                snapshot.ProviderId, snapshot.DisplayName, mfa.Reason, claimLabel, claimDump);
            await RecordSignInAsync(ctx, snapshot, $"SSO sign-in DENIED via {snapshot.DisplayName} for {upn}: MFA required but not satisfied - {mfa.Reason}", claimDump);
            // The reason must be stored before Fail, because OnRemoteFailure reads it to skip a
            // second log entry.
            ctx.HttpContext.Items["SsoFailureReason"] = "denied";
            ctx.Fail("MFA is required for the Autologon Manager console but was not satisfied.");
            return;
        }

        // Unknown when the claim is absent or unreadable.
        var freshlyVerified = bool.TryParse(
            principal.FindFirstValue("email_verified"), out var ev) ? ev : (bool?)null;
        var result = await ctx.HttpContext.RequestServices.GetRequiredService<AdminUserProvisioner>()
            .ProvisionAsync(subject, upn, email, name, groups, snapshot.ProviderId, ctx.HttpContext.RequestAborted,
                freshlyVerified);

        // Any failure other than Disabled is reported as no group mapping matched.
        if (!result.Succeeded)
        {
            if (result.Outcome == AdminUserProvisioner.Outcome.Disabled)
            {
                _log.LogWarning(
                    "SSO login refused for provider {ProviderId} ({DisplayName}): console account {Upn} is disabled. {ClaimLabel}: {Claims}.",
                    snapshot.ProviderId, snapshot.DisplayName, upn, claimLabel, claimDump);
                await RecordSignInAsync(ctx, snapshot, $"SSO sign-in DENIED via {snapshot.DisplayName} for {upn}: console account is disabled", claimDump);
                // "disabled" is set before Fail so the Login page can tell a disabled account
                // apart from a missing group mapping.
                ctx.HttpContext.Items["SsoFailureReason"] = "disabled";
                ctx.Fail("This console account is disabled.");
                return;
            }

            _log.LogWarning(
                "SSO login denied for provider {ProviderId} ({DisplayName}): no group mapping matched. Looked for group claim '{GroupsClaim}' and found {GroupCount} value(s){GroupList}. {ClaimLabel} in the token: {Claims}.",
                snapshot.ProviderId, snapshot.DisplayName, snapshot.GroupsClaim,
                groups.Count, groups.Count == 0 ? "" : " (" + string.Join(", ", groups) + ")",
                claimLabel, claimDump);
            await RecordSignInAsync(ctx, snapshot,
                $"SSO sign-in DENIED via {snapshot.DisplayName} for {upn}: no group mapping matched " +
                $"(group claim '{snapshot.GroupsClaim}', {groups.Count} value(s){(groups.Count == 0 ? "" : ": " + string.Join(", ", groups))})" +
                (overageNote is null ? "" : "; " + overageNote),
                claimDump);
            // Tells OnRemoteFailure that this was a denial rather than a protocol error.
            ctx.HttpContext.Items["SsoFailureReason"] = "denied";
            ctx.Fail("Not authorized for the Autologon Manager console.");
            return;
        }

        // Group values and claim values appear in the success log only when verbose logging is on,
        // matching the rule used for claimDump.
        if (verbose)
        {
            _log.LogInformation(
                "SSO login succeeded for provider {ProviderId} ({DisplayName}): {Upn} signed in with role {Role}. Groups: {Groups}. Claims: {Claims}.",
                snapshot.ProviderId, snapshot.DisplayName, result.User.Upn ?? upn, result.User.Role,
                string.Join(", ", groups), claimDump);
        }
        else
        {
            _log.LogInformation(
                "SSO login succeeded for provider {ProviderId} ({DisplayName}): {Upn} signed in with role {Role}.",
                snapshot.ProviderId, snapshot.DisplayName, result.User.Upn ?? upn, result.User.Role);
        }
        await RecordSignInAsync(ctx, snapshot,
            $"SSO sign-in SUCCEEDED via {snapshot.DisplayName} for {result.User.Upn ?? upn}: role {result.User.Role}", claimDump);

        // Hand the verified identity over to the cookie.
        if (ctx.Principal.Identity is ClaimsIdentity identity)
        {
            if (string.IsNullOrEmpty(identity.Name))
            {
                // A name claim is added only when the token gave none, so the cookie identity
                // always has a non-empty Name when the user has a Upn or Email.
                identity.AddClaim(new Claim(identity.NameClaimType, result.User.Upn ?? result.User.Email));
            }
            identity.AddClaims(AdminUserProvisioner.BuildClaims(result.User));
            // The claim is written as "true" or "false" and is never absent, so later checks can
            // compare strings.
            identity.AddClaim(new Claim("autologon:mfa", mfaSatisfied ? "true" : "false"));
            // Carry the resolved groups, including any looked up from Graph, on the identity.
            identity.AddClaims(groups.Select(g => new Claim("groups", g)));
        }
    }

    /// <summary>
    /// Verbose is on when either the console setting or the Debug log level is enabled, so turning
    /// on Debug logging also exposes claim values in the Server Log.
    /// </summary>
    private bool IsVerbose(HttpContext http) =>
        http.RequestServices.GetRequiredService<GeneralSettingsService>().Snapshot.IsVerboseLogging
        || _log.IsEnabled(LogLevel.Debug);

    /// <summary>
    /// This overload lets the token-validation paths pass their context directly, while
    /// OnRemoteFailure supplies only the HttpContext.
    /// </summary>
    private static Task RecordSignInAsync(TokenValidatedContext ctx, SsoSettingsSnapshot s, string message, string? detail) =>
        RecordSignInAsync(ctx.HttpContext, s, message, detail);

    private static async Task RecordSignInAsync(HttpContext http, SsoSettingsSnapshot s, string message, string? detail)
    {
        var db = http.RequestServices.GetRequiredService<AutologonDbContext>();
        db.ServerLogEntries.Add(new ServerLogEntry
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Category = ServerLogCategory.SsoSignIn,
            ProviderId = s.ProviderId,
            Message = message,
            Detail = detail,
        });
        // The save uses the request's cancellation token, so an aborted request can throw here.
        // Only the OnRemoteFailure call guards against that.
        await db.SaveChangesAsync(http.RequestAborted);
    }

    private static string DescribeClaimTypes(ClaimsPrincipal principal)
    {
        // Types are de-duplicated and sorted ordinally, so the same token always produces the same
        // text, and "(none)" stands in for an empty claim set.
        var types = principal.Claims.Select(c => c.Type).Distinct().OrderBy(t => t, StringComparer.Ordinal).ToList();
        return types.Count == 0 ? "(none)" : string.Join(", ", types);
    }

    private static string DescribeClaims(ClaimsPrincipal principal)
    {
        // Claims are ordered by type only, so claims that share a type keep their original
        // relative order.
        var claims = principal.Claims.OrderBy(c => c.Type, StringComparer.Ordinal).Select(c => $"{c.Type}={c.Value}").ToList();
        return claims.Count == 0 ? "(none)" : string.Join(", ", claims);
    }
}
