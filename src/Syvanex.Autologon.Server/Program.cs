using System.Net;
using System.Net.Security;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Endpoints;
using Syvanex.Autologon.Server.Middleware;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Server.Services;
using Syvanex.Autologon.Server.Cli;
using Syvanex.Autologon.Server.Licensing;
using Syvanex.Autologon.Server.Auth;

namespace Syvanex.Autologon.Server;

public class Program
{
    /// <summary>
    /// Blocks on the async entry point so every path returns its exit code; the CLI commands' codes
    /// and 0 after the host stops.
    /// </summary>
    private static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

    private static async Task<int> MainAsync(string[] args)
    {
        // Offline CLI: `break-glass ...` runs without starting the web host.
        if (args.Length > 0 && args[0].Equals("break-glass", StringComparison.OrdinalIgnoreCase))
            return await BreakGlassCommand.RunAsync(args);

        // Offline CLI: `backup <file>` / `restore <file>`.
        if (args.Length > 0 &&
            (args[0].Equals("backup",  StringComparison.OrdinalIgnoreCase) ||
             args[0].Equals("restore", StringComparison.OrdinalIgnoreCase)))
            return await BackupCommand.RunAsync(args);

        // The CLI checks run first so backup, restore and break-glass never build the host, bind
        // ports or touch the CA.
        var builder = WebApplication.CreateBuilder(args);

        // Run as a Windows Service when launched by SCM; behaves like a normal console
        // process under `dotnet run` / direct execution. Detection is automatic.
        builder.Host.UseWindowsService();

        // Read the Licensing section from the appsettings files and copy it into the
        // host configuration.
        var configRoot = new ConfigurationBuilder()
            .SetBasePath(builder.Environment.ContentRootPath)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddJsonFile($"appsettings.{builder.Environment.EnvironmentName}.json",
                         optional: true, reloadOnChange: false)
            .Build();
        // In-memory sources are added last, so these two keys override any earlier source,
        // including environment variables and command-line arguments, with the values from the
        // JSON files alone.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Licensing:ServerUrl"]         = configRoot["Licensing:ServerUrl"],
            ["Licensing:AllowUntrustedTls"] = configRoot["Licensing:AllowUntrustedTls"],
        });

        builder.Services.AddDbContext<AutologonDbContext>(opt =>
            opt.UseNpgsql(builder.Configuration.GetConnectionString("Default")
                ?? "Host=localhost;Port=5432;Database=autologon;Username=autologon;Password=<password>"));

        // Signing CA.
        builder.Services.AddSingleton<InternalCertificateAuthority>();

        // Root-CA rotation service plus the scheduled rotation task.
        builder.Services.AddScoped<CaRotationService>();
        builder.Services.AddHostedService<AutoCaRotationService>();

        // Console TLS certificate. The hostname for the SANs is the persisted admin FQDN
        // once the server settings are loaded; before that the provider gets no hostname.
        builder.Services.AddSingleton<ConsoleCertificateProvider>(sp =>
        {
            // Resolved once when the provider is built; the lambda below reads the settings
            // lazily, so a later reload changes the FQDN used for new SANs.
            var settings = sp.GetRequiredService<ServerSettingsService>();
            return new ConsoleCertificateProvider(
                sp.GetRequiredService<ILogger<ConsoleCertificateProvider>>(),
                sp.GetRequiredService<IConfiguration>(),
                () => settings.IsLoaded ? settings.Snapshot.Fqdn
                                        : null);
        });
        builder.Services.AddSingleton<ConsoleCertificateHolder>();

        // Licensing (online path).
        builder.Services.AddSingleton<TimeProvider>(TimeProvider.System);
        builder.Services.AddSingleton<LicenseService>();
        {
            // The base address must end with a slash so relative request paths append to it.
            var apiRoot = builder.Configuration["Licensing:ServerUrl"] ?? "https://licensegate.example/api/v1";
            // Without the trailing slash, a base of ".../api/v1" would drop "v1" when a relative
            // path such as "status" is resolved against it.
            if (!apiRoot.EndsWith('/')) apiRoot += "/";
            var allowUntrusted = builder.Configuration.GetValue<bool>("Licensing:AllowUntrustedTls");
            builder.Services.AddHttpClient("licensegate", http =>
                {
                    http.BaseAddress = new Uri(apiRoot);
                    // Thirty seconds bounds each licence call, including retries by callers, so a
                    // hung licence server cannot stall the call-home loop indefinitely per
                    // request.
                    http.Timeout     = TimeSpan.FromSeconds(30);
                })
                .ConfigurePrimaryHttpMessageHandler(() =>
                {
                    var handler = new HttpClientHandler();
                    // Certificate checks on the licence connection are switched off only when
                    // Licensing:AllowUntrustedTls is true; it defaults to false when missing.
                    if (allowUntrusted)
                        handler.ServerCertificateCustomValidationCallback =
                            HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                    return handler;
                });
        }
        builder.Services.AddSingleton<CallHomeService>();
        builder.Services.AddHostedService<CallHomeBackgroundService>();

        builder.Services.AddScoped<AgentConfigService>();
        builder.Services.AddScoped<LocalAccountService>();
        builder.Services.AddScoped<SecuritySettingsService>();
        builder.Services.AddSingleton<GeneralSettingsService>();
        // Singletons so the caches primed at startup stay shared by Kestrel, the certificate
        // provider and request handlers.
        builder.Services.AddSingleton<ServerSettingsService>();
        builder.Services.AddSingleton<BrandingService>();
        builder.Services.AddSingleton<ServiceRestarter>();
        builder.Services.AddSingleton<AdminTokenService>();
        builder.Services.AddSingleton<Services.PushDeploy.WmiRemoteInstaller>();
        builder.Services.AddSingleton(sp => new AgentPackageLocator(
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<ILogger<AgentPackageLocator>>()));
        builder.Services.AddSingleton<Services.PushDeploy.PushDeploymentService>();
        builder.Services.AddHostedService<UserLifecycleService>();
        builder.Services.AddSingleton<ConsoleCertModeService>();
        // The provider surface reads the DB settings cache; the service is its writer.
        builder.Services.AddSingleton<IConsoleCertModeProvider>(sp => sp.GetRequiredService<ConsoleCertModeService>());
        builder.Services.AddSingleton<PasswordGenerator>();
        builder.Services.AddScoped<AdResetService>();
        builder.Services.AddSingleton<IMachineAuthenticator, KerberosMachineAuthenticator>();
        // LDAPS lookup of a machine account from the configured DC.
        builder.Services.AddScoped<IAdMachineLookup, LdapsAdMachineLookup>();
        builder.Services.AddScoped<CredentialResetService>();
        builder.Services.AddScoped<AgentDeletionService>();
        builder.Services.AddScoped<DatabaseSeeder>();
        builder.Services.AddHostedService<CommandTimeoutSweeper>();
        builder.Services.AddHostedService<RotationScheduler>();
        builder.Services.AddHostedService<LogRetentionService>();

        // Agent-port inbound firewall rule enforcement.
        builder.Services.AddSingleton<Services.Firewall.IFirewallRuleStore,
            Services.Firewall.WindowsFirewallRuleStore>();
        builder.Services.AddSingleton<Services.Firewall.FirewallRuleManager>();
        builder.Services.AddHostedService<Services.Firewall.FirewallRuleHostedService>();

        Auth.ConsoleAuthSetup.AddConsoleAuth(builder.Services, builder.Configuration);
        Auth.ConsoleAuthSetup.AddConsoleAuthorization(builder.Services);
        builder.Services.AddSingleton<LoginIpThrottleService>();

        // Script requests must send the antiforgery token in this header.
        builder.Services.AddAntiforgery(options => { options.HeaderName = "X-CSRF-TOKEN"; });
        builder.Services.AddRazorPages(options =>
        {
            // Every page requires the ConsoleUser policy unless explicitly exempted below; the
            // login and access-denied pages must stay anonymous or sign-in would loop.
            options.Conventions.AuthorizeFolder("/", "ConsoleUser");
            options.Conventions.AllowAnonymousToPage("/Account/Login");
            options.Conventions.AllowAnonymousToPage("/Account/AccessDenied");
        });

        // Named HttpClient for Entra Graph calls.
        builder.Services.AddHttpClient("entra-graph");

        // Named HttpClient for ACME DNS record checks.
        builder.Services.AddHttpClient("acme-dns");

        // Admin-console certificate via ACME.
        builder.Services.AddSingleton<Services.Acme.AcmeSettingsService>();
        builder.Services.AddSingleton<Services.Acme.AcmeProgressTracker>();
        builder.Services.AddSingleton<Services.Acme.Http01ChallengeStore>();
        builder.Services.AddSingleton<Services.Acme.AcmeService>();
        builder.Services.AddHostedService<Services.Acme.AcmeRenewalService>();

        builder.WebHost.ConfigureKestrel(options =>
        {
            // Resolve the CA from the host's DI container so the listeners and the app
            // share a single InternalCertificateAuthority instance.
            var cfg = options.ApplicationServices.GetRequiredService<IConfiguration>();
            var ca = options.ApplicationServices.GetRequiredService<InternalCertificateAuthority>();
            // Must run before the selectors below are used, because they read AgentServerCert on
            // every handshake.
            ca.EnsureInitialized();

            var agentPort = cfg.GetValue<int>("Agent:Port", 5300);
            options.ListenAnyIP(agentPort, listen =>
                listen.UseHttps(https =>
                {
                    https.ServerCertificateSelector = (_, _) => ca.AgentServerCert;
                    // The client certificate is accepted at the TLS layer without checks;
                    // AgentMtlsMiddleware must stay in the pipeline or agent endpoints lose their
                    // client authentication.
                    https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                    // A client certificate is required, but it is accepted at the TLS layer;
                    // AgentMtlsMiddleware checks it per request.
                    https.ClientCertificateValidation = (_, _, _) => true;
                }));

            // Separate enroll listener: TLS server cert only, no client certificate.
            var enrollPort = cfg.GetValue<int>("Agent:EnrollPort", 5301);
            options.ListenAnyIP(enrollPort, listen =>
                listen.UseHttps(https =>
                {
                    https.ServerCertificateSelector = (_, _) => ca.AgentServerCert;
                    // Enrolling agents do not yet own a client certificate, so this port cannot
                    // require one.
                    https.ClientCertificateMode = ClientCertificateMode.NoCertificate;
                }));

            var adminPort = cfg.GetValue<int>("Admin:Port", 5000);
            if (cfg.GetValue<bool>("Admin:BindAllInterfaces"))
            {
                options.ListenAnyIP(adminPort);
            }
            else
            {
                // Without Admin:BindAllInterfaces the admin port is reachable only from this
                // machine, on both IPv4 and IPv6 loopback.
                options.Listen(IPAddress.Loopback, adminPort);
                options.Listen(IPAddress.IPv6Loopback, adminPort);
            }
        });

        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            // Seeding runs before the settings reloads so their rows exist when they are read.
            await scope.ServiceProvider.GetRequiredService<DatabaseSeeder>().SeedAsync();
            var ssoSettings = scope.ServiceProvider.GetRequiredService<SsoSettingsService>();
            await ssoSettings.SeedFromConfigAsync(app.Configuration);
            await ssoSettings.ReloadAsync();
            // Prime the DB-backed settings caches.
            await scope.ServiceProvider.GetRequiredService<GeneralSettingsService>().ReloadAsync();
            await scope.ServiceProvider.GetRequiredService<ServerSettingsService>().ReloadAsync();
            await scope.ServiceProvider.GetRequiredService<BrandingService>().ReloadAsync();
            await scope.ServiceProvider.GetRequiredService<SecuritySettingsService>().ReloadAsync();
            // Admin token must be seeded before any agent request is handled.
            await scope.ServiceProvider.GetRequiredService<AdminTokenService>()
                       .EnsureSeededAsync(app.Configuration);
            // Console cert mode row, then sync the runtime binding to it.
            await scope.ServiceProvider.GetRequiredService<ConsoleCertModeService>().EnsureSeededAsync();
            // Must follow the cert-mode seed and the ServerSettingsService reload, since the
            // certificate mode and FQDN come from them.
            scope.ServiceProvider.GetRequiredService<ConsoleCertificateHolder>().ReloadForCurrentMode();
            await scope.ServiceProvider.GetRequiredService<LocalAccountService>().EnsureBootstrapAdminsAsync(app.Configuration);
        }

        // Console listeners. Kestrel's options are built with the app, before the startup block
        // has loaded the server settings, so these are added to them only now.
        {
            var options = app.Services.GetRequiredService<IOptions<KestrelServerOptions>>().Value;
            var cfg = app.Configuration;
            // Console (HTTPS) port: the explicit `Console:Port` config value, otherwise the
            // HTTPS port from the server settings. Resolved once here at startup.
            var serverSettings = options.ApplicationServices.GetRequiredService<ServerSettingsService>();
            // The settings were loaded by the startup block above; changing the port in settings
            // takes effect only after a restart.
            var consolePort = cfg.GetValue<int?>("Console:Port")
                              ?? serverSettings.Snapshot.HttpsPort;

            // Plain HTTP listener on the HTTP port from the server settings.
            var httpPort = serverSettings.Snapshot.HttpPort;
            options.ListenAnyIP(httpPort);

            // The selector reads the holder's current context on every new handshake.
            var chain = options.ApplicationServices.GetRequiredService<ConsoleCertificateHolder>();
            // Returning the holder's current context per handshake lets a renewed or switched
            // certificate apply to new connections without restarting the listener.
            options.ListenAnyIP(consolePort, listen => listen.UseHttps(
                (_, _, _, _) => ValueTask.FromResult(new SslServerAuthenticationOptions
                {
                    ServerCertificateContext = chain.Context
                }), new object()));
        }

        // Order matters: proxy handling must set the client address and scheme before headers,
        // hostname pinning and mTLS checks read them, and all run before authentication.
        app.UseMiddleware<RedirectToHttpsMiddleware>();
        app.UseMiddleware<TrustedProxyMiddleware>();
        app.UseMiddleware<SecurityHeadersMiddleware>();
        app.UseMiddleware<HostnamePinningMiddleware>();
        app.UseMiddleware<AgentMtlsMiddleware>();
        app.UseStaticFiles();
        app.UseAuthentication();
        app.UseAuthorization();

        // Runs after authentication so the claims are present; anonymous requests pass straight to
        // authorization and the endpoints.
        app.Use(async (ctx, next) =>
        {
            if (ctx.User.Identity?.IsAuthenticated == true)
            {
                var path = ctx.Request.Path.Value ?? "";
                bool Under(string p) => path.StartsWith(p, StringComparison.OrdinalIgnoreCase);
                // These paths stay reachable during a gate so the page can load its styles, health
                // probes keep working and the user can still log out.
                var allowedDuringGate =
                    Under("/css") || Under("/health") || Under("/Account/Logout");

                // The MFA gate is checked first, so a pending password change or MFA enrollment is
                // enforced only after the second factor is verified.
                if (ctx.User.FindFirst("autologon:mfaPending")?.Value == "true")
                {
                    // Cookie is pre-MFA: confine the user to the MFA challenge page until
                    // a second factor is verified.
                    if (!Under("/Account/Mfa") && !allowedDuringGate)
                    {
                        ctx.Response.Redirect("/Account/Mfa");
                        return;
                    }
                }
                else if (ctx.User.FindFirst("autologon:mustChangePw")?.Value == "true" ||
                         ctx.User.FindFirst("autologon:mustEnrollMfa")?.Value == "true")
                {
                    // Authenticated, but forced setup steps are pending. Funnel every page
                    // request to /Account/Profile until the flags clear.
                    if (!Under("/Account/Profile") && !allowedDuringGate)
                    {
                        ctx.Response.Redirect("/Account/Profile");
                        return;
                    }
                }
            }
            await next();
        });

        EnrollmentEndpoint.Map(app);
        CertRenewalEndpoint.Map(app);
        PollEndpoint.Map(app);
        LogEndpoint.Map(app);
        AgentLogoEndpoint.Map(app);
        AdminEndpoints.Map(app);
        AcmeChallengeEndpoint.Map(app);
        app.MapRazorPages();

        // Anonymous, and excluded from the sign-in gates above so monitoring keeps working for a
        // user who is mid-login.
        app.MapGet("/health", () => Results.Ok(new { status = "ok", now = DateTimeOffset.UtcNow }));
        app.Run();

        return 0;
    }
}
