using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Syvanex.Autologon.Server.Data;

// Used only by `dotnet ef` at design time; the design-time DbContext uses the
// PostgreSQL provider.
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<AutologonDbContext>
{
    /// <summary>
    /// Fixed local connection string used only when the EF tools build the model or migrations. It
    /// is not read from configuration.
    /// </summary>
    public AutologonDbContext CreateDbContext(string[] args)
    {
        const string connStr =
            "Host=localhost;Port=5432;Database=autologon;Username=autologon;Password=autologon";
        var options = new DbContextOptionsBuilder<AutologonDbContext>()
            .UseNpgsql(connStr)
            .Options;
        return new AutologonDbContext(options);
    }
}
