/*
 * Tests CaAutoRotationPolicy's decisions and dashboard banner against CaRotationService.Status
 * values built by hand at a fixed clock with default options, then runs the real server to watch
 * the hosted service act. The Status helper turns a phase, the days left on the old CA, a count of
 * lagging agents and the age of the current step into the record the policy reads. The
 * hosted-service test seeds agents while auto-rotation is off. It then restarts with settings that
 * make rotation due at once, and polls the Server Log table until the expected CA-rotation entries
 * appear.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Server.Services;
using static Syvanex.Autologon.Server.Pki.CaRotationPhase;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>The automatic CA rotation's decisions, its dashboard banner, and the hosted
/// service leaving stale and clone-flagged agents out of the gate.</summary>
public class CaAutoRotationTests
{
    /// <summary>
    /// A fixed clock keeps the day counts exact, so expiry and step-age thresholds land on known
    /// sides.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly CaAutoRotationOptions Defaults = new();

    [Theory]
    [InlineData(Stable, 400, 0, 1, CaAutoStep.None)]           // more than RotationLeadDays (365) left
    [InlineData(Stable, 300, 0, 1, CaAutoStep.Start)]
    [InlineData(Introduced, 300, 0, 1, CaAutoStep.Promote)]    // every counted agent trusts the new CA
    [InlineData(Introduced, 300, 2, 1, CaAutoStep.None)]       // held back (blocked "promote")
    [InlineData(Introduced, 20, 2, 1, CaAutoStep.ForcePromote)] // old CA within DeadlineDays (30)
    [InlineData(Overlap, 300, 0, 10, CaAutoStep.None)]          // MinWindowDays (30) not yet passed
    [InlineData(Overlap, 300, 0, 31, CaAutoStep.Retire)]
    [InlineData(Overlap, 300, 1, 31, CaAutoStep.None)]          // held back (blocked "retire")
    [InlineData(Overlap, 20, 1, 1, CaAutoStep.ForceRetire)]
    public void DecideTakesTheDueStep(CaRotationPhase phase, double oldCaDaysLeft, int laggards, double stepAgeDays, CaAutoStep expected)
    {
        var decision = CaAutoRotationPolicy.Decide(Status(phase, oldCaDaysLeft, laggards, stepAgeDays), Now, Defaults);

        Assert.Equal(expected, decision.Step);
        // A blocked step is reported only when laggards held back a step that was otherwise due.
        // For example, Introduced/300/2 gives None with BlockedStep set and BlockingAgents 2,
        // while Introduced/20/2 force-promotes and has no BlockedStep.
        Assert.Equal(laggards > 0 && expected == CaAutoStep.None, decision.BlockedStep is not null);
        if (decision.BlockedStep is not null) Assert.Equal(laggards, decision.BlockingAgents);
    }

    [Fact]
    public void DecideDoesNothingWhenAutoRotationIsOff()
        => Assert.Equal(CaAutoStep.None,
            CaAutoRotationPolicy.Decide(Status(Stable, 10, 0, 1), Now, Defaults with { Enabled = false }).Step);

    [Theory]
    [InlineData(Introduced, 300, 2, 3, false)]  // held back for three days
    [InlineData(Introduced, 300, 2, 8, true)]   // stuck for more than a week
    [InlineData(Overlap, 300, 0, 10, false)]    // waiting out the minimum window is normal
    [InlineData(Overlap, 50, 0, 10, true)]      // old CA close to expiry
    public void BannerWarnsWhenStuckOrNearExpiry(CaRotationPhase phase, double oldCaDaysLeft, int laggards, double stepAgeDays, bool warning)
    {
        var banner = CaAutoRotationPolicy.Banner(Status(phase, oldCaDaysLeft, laggards, stepAgeDays), Now, Defaults);
        // The null-forgiving operator relies on every non-stable row producing a banner.
        Assert.Equal(warning, banner!.IsWarning);
        // A stable phase with no rotation in progress has no banner at all.
        Assert.Null(CaAutoRotationPolicy.Banner(Status(Stable, 300, 0, 1), Now, Defaults));
    }

    [Fact]
    public async Task HostedServiceLeavesStaleAndCloneAgentsOutOfTheGate()
    {
        // Starts with auto-rotation off so the agents can be seeded before the service takes any
        // step.
        await using var server = await ServerFixture.StartAsync(new Dictionary<string, string?> { ["Pki__AutoRotation"] = "false" });
        await using (var db = server.NewDbContext())
        {
            var group = await db.Groups.SingleAsync(g => g.IsDefault);
            var now = DateTimeOffset.UtcNow;
            // One agent seen now, one last seen 40 days ago, and one flagged as a suspected clone;
            // only the first should count toward the promote gate.
            db.Agents.AddRange(
                NewAgent("fresh-kiosk", group.Id, now, clone: false),
                NewAgent("stale-kiosk", group.Id, now.AddDays(-40), clone: false),
                NewAgent("clone-kiosk", group.Id, now, clone: true));
            await db.SaveChangesAsync();
        }
        // Rotation due at once, checked every second.
        server.Environment["Pki__AutoRotation"] = "true";
        // A huge lead time puts the current CA inside the lead window at once; a 0 s startup delay
        // and a 1 s interval make the ticks come quickly.
        server.Environment["Pki__RotationLeadDays"] = "100000";
        server.Environment["Pki__AutoRotationStartupDelaySeconds"] = "0";
        server.Environment["Pki__AutoRotationIntervalSeconds"] = "1";
        await server.RestartAsync();

        var waiting = await CaLogAsync(server, "CA rotation waiting to promote%");
        // The waiting entry names only the counted agent, so the stale and clone agents were left
        // out.
        Assert.Contains("1 agent(s)", waiting);
        Assert.Contains("fresh-kiosk", waiting);
        Assert.DoesNotContain("stale-kiosk", waiting);
        Assert.DoesNotContain("clone-kiosk", waiting);

        // The fresh agent reports the successor as trusted (what its next poll stores); the next tick promotes.
        var started = await CaLogAsync(server, "CA rotation started by automatic rotation%");
        // Takes the successor's 64-hex thumbprint from the start entry's detail.
        var successor = Regex.Match(started, "successor CA SHA256:([0-9a-f]{64})").Groups[1].Value;
        // Storing that thumbprint as trusted clears the last laggard, so the following tick can
        // promote.
        await server.ExecuteSqlAsync("UPDATE \"Agents\" SET \"TrustedCaThumbprints\" = @p0 WHERE \"Hostname\" = 'fresh-kiosk'", successor);
        await CaLogAsync(server, "CA rotation PROMOTED by automatic rotation%");
    }

    private static Agent NewAgent(string host, Guid groupId, DateTimeOffset lastSeen, bool clone) => new()
    {
        Id = Guid.NewGuid(), Hostname = host, GroupId = groupId, CertThumbprint = host, CertSerialNumber = host,
        CertExpiry = lastSeen.AddYears(1), IsAllowListed = true, EnrollmentState = AgentEnrollmentState.Enrolled,
        EnrolledAt = lastSeen.AddDays(-100), LastSeenAt = lastSeen, CloneSuspectedAt = clone ? lastSeen : null,
    };

    /// <summary>Message and detail of the first CA-rotation Server Log entry matching the LIKE pattern.</summary>
    private static async Task<string> CaLogAsync(ServerFixture server, string like)
    {
        // Polls every 250 ms for up to 180 s; on timeout, the server's stdout goes into the
        // exception message.
        var until = DateTime.UtcNow.AddSeconds(180);
        while (true)
        {
            var entry = await server.ScalarAsync<string>(
                "SELECT \"Message\" || ' | ' || coalesce(\"Detail\", '') FROM \"ServerLogEntries\" " +
                "WHERE \"Category\" = @p0 AND \"Message\" LIKE @p1 ORDER BY \"Id\" LIMIT 1",
                (int)ServerLogCategory.CaRotation, like);
            if (entry is not null) return entry;
            if (DateTime.UtcNow > until) throw new TimeoutException($"No '{like}' entry:\n{server.StdOut}");
            await Task.Delay(250);
        }
    }

    private static CaRotationService.Status Status(CaRotationPhase phase, double oldCaDaysLeft, int laggards, double stepAgeDays)
    {
        // Builds the given number of laggard rows, each with a distinct id and hostname.
        var lag = Enumerable.Range(0, laggards)
            .Select(i => new CaRotationService.AgentRow(Guid.NewGuid(), "kiosk" + i, Now, false, false, true)).ToList();
        var oldExpiry = Now.UtcDateTime.AddDays(oldCaDaysLeft);
        var newExpiry = Now.UtcDateTime.AddYears(10);
        // StartedAt sets the step's age; PromotedAt is set only for Overlap, where the step being
        // aged is the promotion.
        var info = new CaRotationInfo
        {
            StartedAtUtc = Now.AddDays(-stepAgeDays),
            PromotedAtUtc = phase == Overlap ? Now.AddDays(-stepAgeDays) : null,
        };
        // Introduced keeps the old CA current, with the new one as successor, and lists the
        // laggards first. Overlap makes the new CA current, with the old one second, and lists
        // them last. Other phases have no successor and no rotation info.
        return phase switch
        {
            Introduced => new(phase, "old", "CN=old", oldExpiry, "new", "CN=new", newExpiry, info, 3, 3 - laggards, 3, lag, []),
            Overlap => new(phase, "new", "CN=new", newExpiry, "old", "CN=old", oldExpiry, info, 3, 3, 3 - laggards, [], lag),
            _ => new(phase, "old", "CN=old", oldExpiry, null, null, null, null, 3, 0, 3, [], []),
        };
    }
}
