/*
 * Prepares the database at startup by bringing its schema up to date and then making sure a
 * default group exists. Repeated runs create no second default group, because the group is only
 * added when none is flagged IsDefault.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

public class DatabaseSeeder
{
    private readonly AutologonDbContext db;
    private readonly ILogger<DatabaseSeeder> log;

    public DatabaseSeeder(AutologonDbContext db, ILogger<DatabaseSeeder> log)
    {
        this.db = db;
        this.log = log;
    }

    public async Task SeedAsync(CancellationToken ct = default)
    {
        // Relational providers apply migrations. Others, such as an in-memory store, get the
        // schema from the model with EnsureCreatedAsync.
        if (db.Database.IsRelational())
        {
            await db.Database.MigrateAsync(ct);
        }
        else
        {
            await db.Database.EnsureCreatedAsync(ct);
        }

        var defaultGroup = await db.Groups.FirstOrDefaultAsync(g => g.IsDefault, ct);

        if (defaultGroup is null)
        {
            // The new group has auto-logon on, auto-unlock off and a 60-second poll interval.
            defaultGroup = new Group
            {
                Id = Guid.NewGuid(),
                Name = "Default",
                IsDefault = true,
                AutoLogon = true,
                AutoUnlock = false,
                PollIntervalSeconds = 60,
                CreatedAt = DateTimeOffset.UtcNow
            };
            db.Groups.Add(defaultGroup);
            await db.SaveChangesAsync(ct);
            log.LogInformation("Created default group {GroupId}", defaultGroup.Id);
        }
    }
}
