using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Server.Services;
using Syvanex.Autologon.Server.Services.Acme;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>AcmeRenewalService, registered as Program.cs does, on a server's database and a clock
/// of its own, renews inside the 30-day window and leaves a younger certificate alone; a failed
/// issuance leaves the way open for the next.</summary>
public class AcmeRenewalTests
{
    [Fact]
    public async Task RenewsWith29DaysLeft_LeavesACertificateWith31DaysLeftAlone()
    {
        await using var server = await ServerFixture.StartAsync();
        await server.StopAsync();   // only its database is used
        var notAfter = DateTimeOffset.UtcNow.AddDays(90);

        // ACME mode, HTTP-01 for console.acme.test, a certificate valid until notAfter. The stored HTTP port is not 80,
        // so a renewal run stops at once with that error, before any request leaves this machine.
        var renewsClock = new FixedClock(notAfter.AddDays(-29));
        await using var renews = await ServicesAsync(server, renewsClock);
        await renews.GetRequiredService<ConsoleCertModeService>().SetModeAsync(ConsoleCertMode.Acme, "test");
        var settings = renews.GetRequiredService<AcmeSettingsService>();
        await settings.SaveAsync(new AcmeConfigInput("ops@acme.test", "console.acme.test", false, AcmeChallengeType.Http01,
            AcmeDnsProvider.Cloudflare, "", "", "", "", "", "", "", "", "", ""), "test");
        await settings.UpdateStatusAsync(certNotAfterUtc: notAfter);
        var youngClock = new FixedClock(notAfter.AddDays(-31));
        await using var young = await ServicesAsync(server, youngClock);

        // Both tick once, 20 s after their start.
        await Task.WhenAll(renews.GetRequiredService<AcmeRenewalService>().StartAsync(default),
            young.GetRequiredService<AcmeRenewalService>().StartAsync(default));

        var progress = renews.GetRequiredService<AcmeProgressTracker>();
        var until = DateTime.UtcNow.AddMinutes(1);
        while (progress.Current.Succeeded is null && DateTime.UtcNow < until) await Task.Delay(200);
        Assert.False(progress.Current.Succeeded);
        Assert.StartsWith("HTTP-01 requires Settings → Server's HTTP port to be 80", progress.Current.Message);

        await youngClock.Read.Task.WaitAsync(TimeSpan.FromMinutes(1));   // its tick compared the dates
        await Task.Delay(1000);
        Assert.Equal(new AcmeProgressTracker().Current, young.GetRequiredService<AcmeProgressTracker>().Current);   // never started

        await renews.GetRequiredService<AcmeRenewalService>().StopAsync(default);
        await young.GetRequiredService<AcmeRenewalService>().StopAsync(default);
    }

    [Fact]
    public async Task AnIssuanceThatCouldNotClearTheLastError_DoesNotBlockTheNextOne()
    {
        await using var server = await ServerFixture.StartAsync();
        await server.StopAsync();   // only its database is used
        await using var services = await ServicesAsync(server, TimeProvider.System);
        await services.GetRequiredService<AcmeSettingsService>().SaveAsync(new AcmeConfigInput("ops@acme.test", "console.acme.test",
            false, AcmeChallengeType.Http01, AcmeDnsProvider.Cloudflare, "", "", "", "", "", "", "", "", "", ""), "test");
        var acme = services.GetRequiredService<AcmeService>();

        await server.ExecuteSqlAsync("ALTER TABLE \"AcmeSettings\" RENAME TO acme_settings_away");   // the database fails
        await Assert.ThrowsAnyAsync<Exception>(() => acme.IssueAsync());
        await server.ExecuteSqlAsync("ALTER TABLE acme_settings_away RENAME TO \"AcmeSettings\"");

        Assert.False(await acme.IssueAsync());
        Assert.StartsWith("HTTP-01 requires Settings → Server's HTTP port to be 80",
            services.GetRequiredService<AcmeProgressTracker>().Current.Message);
    }

    /// <summary>The services the renewal service needs, registered as in Program.cs.</summary>
    private static async Task<ServiceProvider> ServicesAsync(ServerFixture server, TimeProvider clock)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Pki:DataDir"] = Path.Combine(server.DataDirectory, "pki-data"),
        }).Build();
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(config)
            .AddDbContext<AutologonDbContext>(o => o.UseNpgsql(server.ConnectionString))
            .AddSingleton(clock)
            .AddSingleton<ServerSettingsService>()
            .AddSingleton<ConsoleCertModeService>()
            .AddSingleton<IConsoleCertModeProvider>(sp => sp.GetRequiredService<ConsoleCertModeService>())
            .AddSingleton(sp => new ConsoleCertificateProvider(sp.GetRequiredService<ILogger<ConsoleCertificateProvider>>(), config))
            .AddSingleton<ConsoleCertificateHolder>()
            .AddSingleton<AcmeSettingsService>()
            .AddSingleton<AcmeProgressTracker>()
            .AddSingleton<Http01ChallengeStore>()
            .AddSingleton<AcmeService>()
            .AddSingleton<AcmeRenewalService>();
        services.AddHttpClient("acme-dns");
        var provider = services.BuildServiceProvider();
        await provider.GetRequiredService<ServerSettingsService>().ReloadAsync();
        await provider.GetRequiredService<ConsoleCertModeService>().ReloadAsync();
        return provider;
    }

    /// <summary>A fixed "now" that notes when it is first read.</summary>
    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public TaskCompletionSource Read { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override DateTimeOffset GetUtcNow()
        {
            Read.TrySetResult();
            return now;
        }
    }
}
