using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Syvanex.Autologon.PgProvision;

/// <summary>
/// Creates a fresh cluster or adopts a kept one; any failure after initdb unwinds the service and,
/// for a fresh cluster, its files.
/// </summary>
public sealed class Provisioner
{
    private readonly IProcessRunner _runner;
    private readonly ISystemProbe _probe;
    private readonly IFileSystem _fs;
    private readonly IDataDirLock _dataDirLock;

    public Provisioner(IProcessRunner runner, ISystemProbe probe, IFileSystem fs, IDataDirLock dataDirLock)
    { _runner = runner; _probe = probe; _fs = fs; _dataDirLock = dataDirLock; }

    /// <summary>
    /// Role and Db are interpolated unquoted into CREATE ROLE and CREATE DATABASE, so only plain
    /// identifiers may pass.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>
    /// Exit codes: 0 ok, 1 failed and unwound, 2 bad names, 3 port or service conflict, 4 initdb
    /// failed.
    /// </summary>
    public int Provision(ProvisionOptions o)
    {
        if (!IdentifierPattern.IsMatch(o.Role) || !IdentifierPattern.IsMatch(o.Db))
        { Console.Error.WriteLine("pg-provision: role and database names must match ^[A-Za-z_][A-Za-z0-9_]*$"); return 2; }
        var conflicts = new ConflictChecker(_probe).Check(o.Port, o.ServiceName);
        if (!conflicts.Ok) { Console.Error.WriteLine("pg-provision: " + conflicts.Reason); return 3; }

        // A kept cluster from an earlier install: adopt it instead of re-initdb'ing.
        if (_fs.FileExists(Path.Combine(o.DataDir, "PG_VERSION"))) return Adopt(o);

        // 48 characters from a 57-symbol alphabet; the modulo bias over 256 byte values is small
        // but nonzero.
        var superPw = RandomAlphaNum(48);
        // 1. credential file needs to exist before initdb so the PASSWORD is one we hold.
        var credDir = Path.GetDirectoryName(o.AdminFile)!;
        _fs.CreateDirectory(credDir);
        // The folder is locked before the password file lands in it, so the plaintext is never
        // written to an open directory.
        _dataDirLock.ApplyCredentialDir(credDir);
        var pwFile = Path.Combine(credDir, "initdb.pw");
        _fs.WriteAllText(pwFile, superPw);

        var init = _runner.Run(Path.Combine(o.PgBin, "initdb.exe"),
            ["-D", o.DataDir, "-U", "postgres", "--pwfile=" + pwFile,
             "-A", "scram-sha-256", "-E", "UTF8", "--locale=C"]);
        // Deleted before the exit code is checked, so a failed initdb also leaves no plaintext
        // password behind.
        _fs.Delete(pwFile);
        if (init.ExitCode != 0) { Console.Error.WriteLine("pg-provision: initdb failed: " + init.Output); return 4; }

        try
        {
            // 2. cluster files
            var conf = Path.Combine(o.DataDir, "postgresql.conf");
            // Appending keeps the initdb defaults; when a setting repeats, PostgreSQL takes the
            // later value, so these lines win.
            _fs.WriteAllText(conf, ReadOr(conf) + SspiClusterConfig.ConfAppend(o.Port));
            _fs.WriteAllText(Path.Combine(o.DataDir, "pg_hba.conf"), SspiClusterConfig.HbaText(o.Role));
            _fs.WriteAllText(Path.Combine(o.DataDir, "pg_ident.conf"), SspiClusterConfig.IdentText(o.Role));

            // 3. admin credential file (DATABASE_PASSWORD only)
            _fs.WriteAllText(o.AdminFile, AdminCredentialFile.BuildJson(
                AdminCredentialFile.BuildConnectionString("localhost", o.Port, o.Db, "postgres", superPw)));

            // 4. ACLs on the data dir, then service
            _dataDirLock.Apply(o.DataDir);
            // Runs as NetworkService; the ident map accepts only SYSTEM, so the server account
            // itself cannot log in as the role.
            var reg = _runner.Run(Path.Combine(o.PgBin, "pg_ctl.exe"),
                ["register", "-N", o.ServiceName, "-U", "NT AUTHORITY\\NetworkService",
                 "-D", o.DataDir, "-S", "auto"]);
            if (reg.ExitCode != 0) throw new InvalidOperationException("service register failed: " + reg.Output);
            var start = _runner.Run("sc.exe", ["start", o.ServiceName]);
            if (start.ExitCode != 0) throw new InvalidOperationException("service start failed: " + start.Output);

            // 5. wait, then create the SSPI-only role and the database
            if (!ClusterVerification.WaitForDatabase(_runner, o.PgBin, o.Port, superPw, "postgres"))
                throw new InvalidOperationException("database did not become ready");
            // The role gets no password, so the SSPI lines in pg_hba are its only way in.
            var createRole = Psql(o, superPw, $"CREATE ROLE {o.Role} LOGIN;");
            if (createRole.ExitCode != 0) throw new InvalidOperationException("role creation failed: " + createRole.Output);
            var createDb = Psql(o, superPw, $"CREATE DATABASE {o.Db} OWNER {o.Role};");
            if (createDb.ExitCode != 0) throw new InvalidOperationException("database creation failed: " + createDb.Output);

            // 6. authoritative final checks
            var acl = _dataDirLock.Verify(o.DataDir);
            // Checked after the service has started and written its files, so ACLs on anything
            // created since Apply are covered too.
            if (acl.Count > 0) throw new InvalidOperationException($"pgdata still reachable by {acl.Count} broad principal(s)");
            var sspi = ClusterVerification.PsqlAsRole(_runner, o.PgBin, o.Port, o.Role, o.Db);
            if (sspi.ExitCode != 0)
                throw new InvalidOperationException($"passwordless SSPI login as '{o.Role}' failed - check pg_hba/pg_ident: " + sspi.Output);

            Console.WriteLine($"pg-provision: cluster provisioned on port {o.Port}; role '{o.Role}' is passwordless (SSPI).");
            return 0;   // PRINT port and role only — never the password / connection string
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"pg-provision: {ex.Message} - unwinding partial cluster.");
            try
            {
                // Claims the service exists, so the unwind always tries stop and delete even if
                // registration never completed.
                var unProbe = new AlwaysExistsProbe();
                new Uninstaller(_runner, unProbe, _fs).Uninstall(
                    new UninstallOptions(o.DataDir, o.AdminFile, o.ServiceName, Purge: true));
            }
            catch (Exception uex) { Console.Error.WriteLine("pg-provision: unwind incomplete: " + uex.Message); }
            // Purge is true here because the cluster was created by this run and holds nothing
            // worth keeping.
            return 1;
        }
    }

    // ---- adoption of a kept cluster ---------------------------------------
    // PG_VERSION present: the data directory survived an uninstall (PURGE_ON_REMOVE=0). Re-create
    // and start the service over it rather than re-running initdb — that would throw the admin
    // credential away and lock the tool out of its own cluster.

    private int Adopt(ProvisionOptions o)
    {
        // PG_VERSION holds only the major version, e.g. "16", which is compared against the
        // bundled binary.
        var kept = _fs.ReadAllText(Path.Combine(o.DataDir, "PG_VERSION")).Trim();
        var bundled = _runner.Run(Path.Combine(o.PgBin, "postgres.exe"), ["-V"]);
        // Matches "postgres (PostgreSQL) 16.4" and captures "16"; a minor version difference is
        // allowed through.
        var v = System.Text.RegularExpressions.Regex.Match(bundled.Output ?? "", @"\(PostgreSQL\)\s+(\d+)");
        if (bundled.ExitCode != 0 || !v.Success)
        { Console.Error.WriteLine($"pg-provision: cannot determine the bundled PostgreSQL version: {bundled.Output}"); return 5; }
        // Major versions differ in on-disk format, so a mismatched cluster is refused and never
        // touched.
        if (v.Groups[1].Value != kept)
        {
            Console.Error.WriteLine($"pg-provision: the kept data directory '{o.DataDir}' is PostgreSQL {kept}, but this " +
                $"package is PostgreSQL {v.Groups[1].Value}. It was left untouched. Move it via pg_dump/restore " +
                $"(OPERATIONS 12.4), or uninstall with PURGE_ON_REMOVE=1 to start fresh.");
            return 5;
        }

        // The credential file supplies the postgres password used to talk to the server. Without it
        // the cluster cannot be managed by this tool — refuse rather than guess.
        if (!_fs.FileExists(o.AdminFile))
        {
            Console.Error.WriteLine($"pg-provision: a kept cluster was found at '{o.DataDir}' but its admin credential file " +
                $"'{o.AdminFile}' is missing, so it cannot be managed. It was left untouched.");
            return 6;
        }
        // The adopted cluster keeps its original superuser password; only the credential file can
        // supply it.
        var superPw = SuperUserPassword(_fs.ReadAllText(o.AdminFile));
        if (superPw is null)
        { Console.Error.WriteLine($"pg-provision: the admin credential file '{o.AdminFile}' has no password. The kept cluster was left untouched."); return 6; }

        try
        {
            // The data-dir locks and the pg_hba/pg_ident layer are re-applied: the kept cluster is
            // adopted under the current design, not under whatever its install left behind.
            _dataDirLock.ApplyCredentialDir(Path.GetDirectoryName(o.AdminFile)!);
            _dataDirLock.Apply(o.DataDir);
            _fs.WriteAllText(Path.Combine(o.DataDir, "pg_hba.conf"), SspiClusterConfig.HbaText(o.Role));
            _fs.WriteAllText(Path.Combine(o.DataDir, "pg_ident.conf"), SspiClusterConfig.IdentText(o.Role));

            var reg = _runner.Run(Path.Combine(o.PgBin, "pg_ctl.exe"),
                ["register", "-N", o.ServiceName, "-U", "NT AUTHORITY\\NetworkService",
                 "-D", o.DataDir, "-S", "auto"]);
            if (reg.ExitCode != 0) throw new InvalidOperationException("service register failed: " + reg.Output);
            var start = _runner.Run("sc.exe", ["start", o.ServiceName]);
            if (start.ExitCode != 0) throw new InvalidOperationException("service start failed: " + start.Output);

            if (!ClusterVerification.WaitForDatabase(_runner, o.PgBin, o.Port, superPw, "postgres"))
                throw new InvalidOperationException("kept database did not become ready");

            // Enforce on the kept cluster the same postures Provision does on a fresh one. If this
            // throws, Install must halt — never install the autologon target over a kept cluster
            // whose data directory a non-SYSTEM principal can still read.
            var leftover = _dataDirLock.Verify(o.DataDir);
            if (leftover.Count > 0)
                throw new InvalidOperationException($"pgdata still reachable by {leftover.Count} broad principal(s)");
            var sspi = ClusterVerification.PsqlAsRole(_runner, o.PgBin, o.Port, o.Role, o.Db);
            if (sspi.ExitCode != 0)
                throw new InvalidOperationException($"passwordless SSPI login as '{o.Role}' failed on the kept cluster: " + sspi.Output);

            Console.WriteLine($"pg-provision: kept cluster adopted on port {o.Port}; role '{o.Role}' is passwordless (SSPI).");
            return 0;   // port and role only — the credential never leaves the ACL'd file
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"pg-provision: {ex.Message} - unwinding the service registration; the kept data is untouched.");
            try
            {
                // Purge is false: only the service registration is undone, and the kept data and
                // credential stay.
                new Uninstaller(_runner, new AlwaysExistsProbe(), _fs).Uninstall(
                    new UninstallOptions(o.DataDir, o.AdminFile, o.ServiceName, Purge: false));
            }
            catch (Exception uex) { Console.Error.WriteLine("pg-provision: unwind incomplete: " + uex.Message); }
            return 1;
        }
    }

    /// <summary>The password stored in the admin credential file's ConnectionString, or null.</summary>
    internal static string? SuperUserPassword(string adminJson)
    {
        // Any malformed JSON, missing property or non-string value ends up as null rather than
        // throwing.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(adminJson);
            var cs = doc.RootElement.GetProperty("ConnectionString").GetString() ?? "";
            // Takes the first Password= key; a value containing ';' would be cut short at that
            // character.
            var m = System.Text.RegularExpressions.Regex.Match(cs, @"(?:^|;)\s*Password=([^;]*)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null;
        }
        catch (Exception) { return null; }
    }

    private ProcessResult Psql(ProvisionOptions o, string superPw, string sql, string db = "postgres")
        => ClusterVerification.Psql(_runner, o.PgBin, o.Port, "postgres", superPw, db, sql);

    /// <summary>
    /// An empty string for a missing file means postgresql.conf becomes the appended block alone.
    /// </summary>
    private string ReadOr(string path) => _fs.FileExists(path) ? _fs.ReadAllText(path) : "";

    private static string RandomAlphaNum(int len)
    {
        // Confusable characters (I, O, l, 0, 1) are left out, giving 57 symbols.
        const string alpha = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        var bytes = RandomNumberGenerator.GetBytes(len);
        return new string(bytes.Select(b => alpha[b % alpha.Length]).ToArray());
    }

    /// <summary>
    /// Used only for unwinding: reporting no port in use and every service as present forces a full
    /// cleanup attempt.
    /// </summary>
    private sealed class AlwaysExistsProbe : ISystemProbe
    {
        public bool IsPortListening(int port) => false;
        public bool ServiceExists(string name) => true;
    }
}
