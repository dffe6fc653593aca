/*
 * Builds the config text Provisioner writes: pg_hba.conf and pg_ident.conf on both fresh and
 * adopted clusters, and the postgresql.conf tail only on fresh ones.
 */
namespace Syvanex.Autologon.PgProvision;

public static class SspiClusterConfig
{
    public const string MapName = "syvanex";
    public const string Identity = "SYSTEM@NT AUTHORITY";
    public const string SuperUser = "postgres";

    public static string HbaText(string role) =>
        $@"# Written by pg-provision. See docs/DESIGN-bundled-postgres.md / DESIGN-database-auth.md.
# First match wins; anything unmatched is REFUSED. Both families: loopback arrives on ::1.
# The server (SYSTEM) - Windows integrated auth only; the role has no password.
host  all  {role}  127.0.0.1/32  sspi           map={MapName}
host  all  {role}  ::1/128       sspi           map={MapName}
# Humans (break-glass, job scripts) - the per-install password in the admin credential file.
host  all  postgres  127.0.0.1/32  scram-sha-256
host  all  postgres  ::1/128       scram-sha-256
";

    /// <summary>
    /// Maps exactly the quoted identity SYSTEM@NT AUTHORITY to the role under the map the sspi hba
    /// lines name.
    /// </summary>
    public static string IdentText(string role) =>
        $@"# Written by pg-provision. Exact match (no leading slash = not a regex). QUOTED: identity has a space.
# MAPNAME   SYSTEM-USERNAME          PG-USERNAME
{MapName}    ""{Identity}""    {role}
";

    /// <summary>
    /// The leading newline keeps the appended block off the last line of initdb's own
    /// postgresql.conf.
    /// </summary>
    public static string ConfAppend(int port) =>
        $@"
# --- Syvanex Autologon Manager (pg-provision) ---
listen_addresses = 'localhost'
port = {port}
logging_collector = on
log_directory = 'log'
";
}
