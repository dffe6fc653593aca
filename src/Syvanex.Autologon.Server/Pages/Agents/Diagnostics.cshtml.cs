using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pages.Shared;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Agents;

/// <summary>
/// Per-agent diagnostics console: the on/off toggle + the verbose, streamed log view.
/// Only enable it while troubleshooting. Toggling ON bumps the config version so the
/// agent's next poll applies it and starts shipping within one poll interval;
/// toggling OFF clears the collected logs.
/// </summary>
[Authorize(Policy = "ConsoleUser")]
public partial class DiagnosticsModel : PageModel
{
    private readonly AutologonDbContext _db;
    private readonly AgentConfigService _configService;
    private readonly ILogger<DiagnosticsModel> _logger;

    public DiagnosticsModel(
        AutologonDbContext db,
        AgentConfigService configService,
        ILogger<DiagnosticsModel> log)
    {
        _db = db;
        _configService = configService;
        _logger = log;
    }

    public Guid Id { get; private set; }

    public string Hostname { get; private set; } = "";

    public bool DiagnosticsOn { get; private set; }

    public bool IsExplicitOverride { get; private set; }

    /// <summary>Count of every collected line, before any filter — tells an empty console
    /// apart from one whose lines the filter hid.</summary>
    public int TotalLogCount { get; private set; }

    public int FilteredCount { get; private set; }

    /// <summary>
    /// When the agent last posted any log to the console — lets the operator tell a stalled
    /// stream from a quiet one. Independent of the on-screen filter.
    /// </summary>
    public DateTimeOffset? LastReceivedUtc { get; private set; }

    public List<LogRow> Logs { get; private set; } = [];

    public PagerModel Pager { get; private set; }

    [BindProperty(SupportsGet = true)]
    public string? Q { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Source { get; set; }

    [BindProperty(SupportsGet = true, Name = "p")]
    public int PageNumber { get; set; } = 1;

    [BindProperty(SupportsGet = true, Name = "size")]
    public int Size { get; set; } = 50;

    [TempData]
    public string? StatusMessage { get; set; }

    [TempData]
    public bool StatusIsError { get; set; }

    public async Task<IActionResult> OnGetAsync(Guid id, CancellationToken ct)
    {
        if (!await LoadAsync(id, ct))
        {
            return NotFound();
        }

        return Page();
    }

    public async Task<IActionResult> OnPostToggleAsync(Guid id, bool enable, CancellationToken ct)
    {
        // The agent must exist before a config row is created for it, so an unknown id returns 404
        // with nothing written.
        var agent = await _db.Agents.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (agent is null)
        {
            return NotFound();
        }

        var config = await _db.AgentConfigs.FirstOrDefaultAsync(c => c.AgentId == id, ct);
        if (config is null)
        {
            config = new AgentConfig { Id = Guid.NewGuid(), AgentId = id };
            _db.AgentConfigs.Add(config);
        }

        // A config row created just above starts with this flag as its only explicit setting; an
        // existing row keeps its other fields.
        config.Diagnostics = enable;

        // Bump the version so the agent's next poll pulls this toggle; on turn-on every
        // subsequent verbose poll starts posting, so streaming begins within one interval.
        // Turning OFF purges the collected logs.
        await _configService.BumpVersionAsync(agent, ct);

        if (!enable)
        {
            // Loads every matching line into memory before removal, so an agent with a large
            // backlog costs one tracked entity per line here.
            var stale = await _db.AgentLogs.Where(l => l.AgentId == id).ToListAsync(ct);
            _db.AgentLogs.RemoveRange(stale);
        }

        // One save commits the config change, the version bump's tracked changes and the purge
        // together.
        await _db.SaveChangesAsync(ct);

        _logger.LogWarning(
            "Console: diagnostics {State} for agent {Id} by {Who}",
            enable ? "ENABLED" : "DISABLED", id, User.Identity?.Name);

        StatusMessage = enable
            ? "Diagnostics enabled. The agent starts verbose logging + streaming on its next poll (within the poll interval)."
            : "Diagnostics disabled and the collected logs were purged.";

        StatusIsError = false;
        // Redirecting after the post keeps a refresh from resubmitting the toggle; the status
        // message survives through TempData.
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostClearAsync(Guid id, CancellationToken ct)
    {
        // Clearing does not touch the config, so an agent with diagnostics on keeps streaming and
        // new lines appear after the clear.
        var stale = await _db.AgentLogs.Where(l => l.AgentId == id).ToListAsync(ct);
        _db.AgentLogs.RemoveRange(stale);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Console: diagnostics logs cleared for agent {Id} by {Who}", id, User.Identity?.Name);

        // The count is taken from the lines loaded before removal, so an agent with no lines
        // reports zero and still redirects normally.
        StatusMessage = $"Cleared {stale.Count} log line(s).";
        StatusIsError = false;
        return RedirectToPage(new { id });
    }

    /// <summary>Downloads the collected (filtered-out nothing) lines as a plain-text file.</summary>
    public async Task<IActionResult> OnGetDownloadAsync(Guid id, CancellationToken ct)
    {
        // Ordering by Id keeps lines in insertion order, which can differ from timestamp order if
        // the agent posts lines out of sequence.
        var rows = await _db.AgentLogs.AsNoTracking()
            .Where(l => l.AgentId == id)
            .OrderBy(r => r.Id)
            .ToListAsync(ct);

        var sb = new StringBuilder();
        foreach (var row in rows)
        {
            // One line per row, as "timestamp [source] text"; any newlines inside Text carry
            // through unchanged into the file.
            sb.AppendLine($"{DisplayHelpers.DateTimeMilliseconds(row.TimestampUtc)} [{row.Source}] {row.Text}");
        }

        // An agent with no collected lines still gets a file, just an empty one, rather than a
        // not-found result.
        return File(
            Encoding.UTF8.GetBytes(sb.ToString()),
            "text/plain",
            $"agent-{id}-diagnostics.log");
    }

    /// <summary>
    /// Only non-blank filters are carried, so an empty search box adds no Q or Source to the
    /// generated links.
    /// </summary>
    private Dictionary<string, string?> BuildRouteValues()
    {
        var values = new Dictionary<string, string?>
        {
            ["id"] = Id.ToString()
        };

        if (!string.IsNullOrWhiteSpace(Q))
        {
            values["Q"] = Q;
        }

        if (!string.IsNullOrWhiteSpace(Source))
        {
            values["Source"] = Source;
        }

        return values;
    }

    public record LogRow(DateTimeOffset TimestampUtc, string Source, string Text);
}
