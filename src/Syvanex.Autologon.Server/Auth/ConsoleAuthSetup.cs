/*
 * Registers the management console's sign-in and its access policies. AddConsoleAuth makes the
 * "ConsoleCookie" scheme both the default and the challenge scheme, so unauthenticated requests go
 * to the cookie login path, and adds an "Oidc" scheme whose options come from
 * ConfigureOidcOptions. The cookie's "autologon:adminUserId" and "autologon:role" claims are
 * checked against the admin account in the database on each request. AddConsoleAuthorization
 * builds policies on those same claims.
 */
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Syvanex.Autologon.Server.Auth
{
    public static class ConsoleAuthSetup
    {
        public static IServiceCollection AddConsoleAuth(
            this IServiceCollection services, IConfiguration config)
        {
            services.AddScoped<AdminUserProvisioner>();
            services.AddSingleton<SsoSettingsService>();

            var authBuilder = services.AddAuthentication(options =>
            {
                options.DefaultScheme = "ConsoleCookie";
                options.DefaultChallengeScheme = "ConsoleCookie";
            });

            authBuilder.AddCookie("ConsoleCookie", options =>
            {
                options.LoginPath = "/Account/Login";
                options.LogoutPath = "/Account/Logout";
                options.AccessDeniedPath = "/Account/AccessDenied";
                // With sliding expiration the cookie is reissued once more than half of the 8
                // hours has passed, so an active session keeps going while an idle one ends 8
                // hours after its last renewal.
                options.ExpireTimeSpan = TimeSpan.FromHours(8);
                options.SlidingExpiration = true;
                options.Cookie.Name = "Syvanex.Autologon.Console";
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = SameSiteMode.Lax;
                options.Cookie.SecurePolicy = CookieSecurePolicy.Always;

                // Revalidate the stored principal against the live admin account on every request, not
                // just at cookie issue: a deactivated, locked out or demoted admin loses the session at once.
                options.Events.OnValidatePrincipal = async context =>
                {
                    // A principal without a parseable admin id claim returns here with no database
                    // check and is neither rejected nor signed out.
                    var idClaim = context.Principal?.FindFirst("autologon:adminUserId")?.Value;
                    if (idClaim is null || !Guid.TryParse(idClaim, out var adminUserId))
                        return;

                    var db = context.HttpContext.RequestServices.GetRequiredService<AutologonDbContext>();
                    // Projects just the three fields the checks below read, without tracking, so
                    // each request runs one small query.
                    var account = await db.AdminUsers.AsNoTracking()
                        .Where(u => u.Id == adminUserId)
                        .Select(u => new { u.IsActive, u.LockoutEndUtc, u.Role })
                        .FirstOrDefaultAsync();

                    var clock = context.HttpContext.RequestServices.GetRequiredService<TimeProvider>();

                    // The role is a cached claim in the cookie; if the account's role changed the cached
                    // claim is stale, so reject and sign the user out.
                    bool roleChanged = account is not null &&
                        context.Principal?.FindFirst("autologon:role")?.Value != account.Role.ToString();

                    // && binds tighter than ||, so the lockout test is one term. Example:
                    // LockoutEndUtc 10:30 with the clock at 10:00 rejects, while at 10:31 or with
                    // no lockout this term passes.
                    if (account is null || !account.IsActive
                        || account.LockoutEndUtc is { } lockoutEnd && lockoutEnd > clock.GetUtcNow() || roleChanged)
                    {
                        context.RejectPrincipal();
                        // Rejecting alone fails this request; signing out also deletes the cookie
                        // so the browser stops sending it.
                        await context.HttpContext.SignOutAsync("ConsoleCookie");
                    }
                };
            });

            // Enterprise OIDC options are supplied by ConfigureOidcOptions.
            authBuilder.AddOpenIdConnect("Oidc", _ => { });
            // The handler's own setup delegate above sets nothing, so every OIDC setting depends
            // on this registered configurator.
            services.AddSingleton<IConfigureOptions<OpenIdConnectOptions>, ConfigureOidcOptions>();

            return services;
        }

        /// <summary>
        /// Registers the named console policies: any signed-in console user, and console admins.
        /// </summary>
        public static IServiceCollection AddConsoleAuthorization(this IServiceCollection services)
        {
            services.AddAuthorization(options =>
            {
                // Both policies name ConsoleCookie, so they are judged on the cookie principal.
                options.AddPolicy("ConsoleUser", p => p.AddAuthenticationSchemes("ConsoleCookie").RequireAuthenticatedUser());
                // The role claim must equal "Admin". The OnValidatePrincipal check rejects a
                // cookie whose role claim differs from the stored role, so after a demotion this
                // policy never sees the old claim.
                options.AddPolicy("ConsoleAdmin", p => p.AddAuthenticationSchemes("ConsoleCookie")
                    .RequireAuthenticatedUser().RequireClaim("autologon:role", nameof(AdminRole.Admin)));
            });

            return services;
        }
    }
}
