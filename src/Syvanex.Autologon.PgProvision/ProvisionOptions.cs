/*
 * Bundles everything Provisioner.Provision reads; Role and Db go into SQL unquoted, so Provision
 * rejects any not matching its identifier pattern.
 */
namespace Syvanex.Autologon.PgProvision;

public record ProvisionOptions(string PgBin, string DataDir, int Port, string Role, string Db,
                               string AdminFile, string ServiceName)
{
    public string PgBin { get; init; } = PgBin;
    public string DataDir { get; init; } = DataDir;
    /// <summary>
    /// Port is conflict-checked first, then written into postgresql.conf and used for every client
    /// connection.
    /// </summary>
    public int Port { get; init; } = Port;
    public string Role { get; init; } = Role;
    public string Db { get; init; } = Db;
    public string AdminFile { get; init; } = AdminFile;
    public string ServiceName { get; init; } = ServiceName;
}
