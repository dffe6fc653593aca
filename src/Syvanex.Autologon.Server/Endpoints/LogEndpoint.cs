/*
 * Accepts batches of diagnostic log lines from an agent and caps how many lines each agent keeps.
 * The caller is read from HttpContext.Items["Agent"], and a missing or non-Agent entry gets a 401.
 * Each batch is clipped, stored, and saved before the retention count runs, so the new rows count
 * toward the cap.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Server.Endpoints;

public static class LogEndpoint
{
    private const int PerAgentRetention = 5000;
    private const int MaxLinesPerBatch = 2000;

    public static void Map(IEndpointRouteBuilder routes)
    {
        routes.MapPost("/api/agent/logs", Handle).WithName("AgentLogs");
    }

    private static async Task<IResult> Handle(
        HttpContext httpContext,
        AgentLogUpload upload,
        AutologonDbContext db,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        if (httpContext.Items["Agent"] is not Agent agent)
            return Results.Unauthorized();

        var log = loggerFactory.CreateLogger("Syvanex.Autologon.AgentLogs");

        var lines = upload.Lines;
        if (lines.Count == 0) return Results.Ok(new { accepted = 0 });
        // Lines past the first 2000 are dropped, and the response reports the clipped count, so
        // sending 2500 gives accepted = 2000.
        if (lines.Count > MaxLinesPerBatch) lines = lines.GetRange(0, MaxLinesPerBatch);

        // Every line in the batch shares one received timestamp.
        var now = DateTimeOffset.UtcNow;
        foreach (var l in lines)
        {
            var text = l.Text ?? "";
            // A blank or missing Source becomes "agent", and Text is cut to 4000 characters.
            db.AgentLogs.Add(new AgentLog
            {
                AgentId = agent.Id,
                TimestampUtc = l.TimestampUtc,
                ReceivedAtUtc = now,
                Source = string.IsNullOrWhiteSpace(l.Source) ? "agent" : l.Source.Trim(),
                Text = text.Length > 4000 ? text[..4000] : text
            });
        }

        await db.SaveChangesAsync(ct);

        // Cross-DBMS retention: count, then drop the oldest rows over the cap
        // (no engine-specific retention command).
        var count = await db.AgentLogs.CountAsync(l => l.AgentId == agent.Id, ct);
        if (count > PerAgentRetention)
        {
            // For example, 5300 stored rows gives an excess of 300. Rows are ranked by Id, not
            // TimestampUtc, to pick the oldest.
            var excess = count - PerAgentRetention;
            var oldest = await db.AgentLogs.Where(l => l.AgentId == agent.Id)
                .OrderBy(l => l.Id).Take(excess).ToListAsync(ct);
            db.AgentLogs.RemoveRange(oldest);
            await db.SaveChangesAsync(ct);
        }

        log.LogDebug("Agent {AgentId} streamed {Count} diagnostic log line(s)", agent.Id, lines.Count);
        return Results.Ok(new { accepted = lines.Count });
    }
}
