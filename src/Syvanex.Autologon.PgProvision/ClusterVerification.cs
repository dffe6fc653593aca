using System.IO;
using System.Threading;

namespace Syvanex.Autologon.PgProvision;

public static class ClusterVerification
{
    // psql takes the password from PGPASSWORD; it is set only around the call and cleared
    // afterwards (try/finally) so it does not linger in this process's environment.
    public static ProcessResult Psql(IProcessRunner runner, string pgBin, int port, string user, string password, string db, string sql)
    {
        // The environment is shared by the whole process, so concurrent calls would overwrite each
        // other's password.
        System.Environment.SetEnvironmentVariable("PGPASSWORD", password);
        try
        {
            // ON_ERROR_STOP makes a failing SQL statement produce a nonzero exit code.
            return runner.Run(Path.Combine(pgBin, "psql.exe"), "-w", "-X", "-v", "ON_ERROR_STOP=1",
                "-h", "localhost", "-p", port.ToString(), "-U", user, "-d", db, "-c", sql);
        }
        finally
        {
            // An empty value removes the variable from the environment.
            System.Environment.SetEnvironmentVariable("PGPASSWORD", "");
        }
    }

    public static bool WaitForDatabase(IProcessRunner runner, string pgBin, int port, string superUserPassword, string db)
    {
        // The database may need a moment after the service starts; retry for up to 30 seconds.
        for (int i = 0; i < 30; i++)
        {
            // Returns true as soon as one probe succeeds; returns false if all 30 fail. Each
            // attempt can take longer than the one-second sleep.
            if (Psql(runner, pgBin, port, "postgres", superUserPassword, db, "SELECT 1;").ExitCode == 0) return true;
            Thread.Sleep(1000);
        }
        return false;
    }

    // No password on this probe: PGPASSWORD is removed and -w forbids prompting, so it succeeds
    // only if the role can connect without a password.
    public static ProcessResult PsqlAsRole(IProcessRunner runner, string pgBin, int port, string role, string db)
    {
        // Setting the value to null clears any password left in the environment by an earlier
        // call.
        System.Environment.SetEnvironmentVariable("PGPASSWORD", (string?)null);
        return runner.Run(Path.Combine(pgBin, "psql.exe"), "-w", "-X", "-A", "-t",
            "-h", "localhost", "-p", port.ToString(), "-U", role, "-d", db, "-c", "SELECT 1");
    }
}
