/*
 * Seeds seven agents into the default group, six allow-listed and enrolled and one pending
 * approval. It then signs in a new Admin and checks the dashboard metrics, the licence banner, the
 * License page and the Help layout. All of this runs as a single test because the licence status
 * is cached from the first page that shows it.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Tests;

/// <summary>
/// Through the running server's console: the dashboard's counts and licence banner, the
/// License page (Free tier; a token the verifier refuses), and the Help page inside the console layout.
/// One test only: the licence status is cached for 30 s from the first page that shows it.
/// </summary>
public class ConsoleDashboardTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task DashboardCountsAndOverCapacityBanner_LicenseRefusesToken_HelpInLayout()
    {
        await using (var db = server.NewDbContext())
        {
            var group = await db.Groups.SingleAsync(g => g.IsDefault);
            // i < 6 gives six enrolled, allow-listed agents; i = 6 is the one pending agent. The
            // enrolled metric still counts all seven rows.
            for (var i = 0; i < 7; i++)
            {
                db.Agents.Add(new Agent
                {
                    Id = Guid.NewGuid(), Hostname = "kiosk-" + i, GroupId = group.Id, CertThumbprint = "THUMB" + i,
                    CertExpiry = DateTimeOffset.UtcNow.AddYears(1), EnrolledAt = DateTimeOffset.UtcNow.AddMinutes(i),
                    IsAllowListed = i < 6,
                    EnrollmentState = i < 6 ? AgentEnrollmentState.Enrolled : AgentEnrollmentState.PendingApproval,
                });
            }
            await db.SaveChangesAsync();
        }
        await ConsoleSession.CreateUserAsync(server, "boss", "Boss-Password-1", AdminRole.Admin);
        using var s = new ConsoleSession(server);
        await s.SignInAsync("boss", "Boss-Password-1");

        await s.GetAsync("/");
        // Takes the text inside the metric div that follows a card's h3 heading.
        string Metric(string card) => Regex.Match(s.Html, $"<h3>{card}</h3>\\s*<div class=\"metric[^\"]*\">([^<]*)<").Groups[1].Value.Trim();
        Assert.Equal("7", Metric("Enrolled agents"));
        Assert.Equal("6", Metric("Allow-listed"));
        Assert.Equal("1", Metric("Pending approval"));
        Assert.Equal("1", Metric("Groups"));
        // The seat figure reads 6/5, matching the six allow-listed agents rather than all seven
        // rows, which is over the Free tier's five seats.
        Assert.Matches("Free\\s*<span[^>]*>6/5 seats", s.Html);
        Assert.Contains("Over license capacity: 6 agents for 5 seats (Free).", s.Alerts);

        await s.GetAsync("/License");
        Assert.Contains("id=\"license-tier\">Free<", s.Html);
        // A JWT-shaped token is refused because no pinned signing keys are available, so the page
        // still shows that no licence is installed.
        await s.PostAsync("/License?handler=Upload", ("TokenInput", "eyJhbGciOiJSUzI1NiIsInR5cCI6IkpXVCJ9.eyJzdWIiOiJ4In0.c2ln"));
        await s.GetAsync("/License");
        Assert.Contains("License rejected: No pinned signing keys are available", s.Alerts);
        Assert.Contains("No license has been installed.", s.Html);

        await s.GetAsync("/Help");
        Assert.Contains("Help &amp; documentation", s.Html);
        Assert.Contains("<nav class=\"sidenav\"", s.Html);
        Assert.Contains("You're signed in as an <strong>Admin</strong>", s.Html);
    }
}
