/*
 * Carries the PostgreSQL binary folder, data directory, role and service name as one record with
 * init-only properties.
 */
namespace Syvanex.Autologon.PgProvision;

public record MinorUpgradeOptions(string PgBin, string DataDir, string Role, string ServiceName)
{
    public string PgBin { get; init; } = PgBin;
    public string DataDir { get; init; } = DataDir;
    public string Role { get; init; } = Role;
    public string ServiceName { get; init; } = ServiceName;
}
