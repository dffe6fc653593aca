/*
 * Exercises the PostgreSQL provisioning tool through fake file system, probe, lock and process
 * runner doubles that record what would happen. Each test arranges files, taken ports, existing
 * services and canned process answers. It then calls Provisioner, ConflictChecker, Upgrader or
 * Uninstaller directly, or Program.Main through the assembly entry point. Finally it checks the
 * exit code, the exact or ordered command lines the runner saw, the lock calls, and the files left
 * behind. The fakes are fresh per test because xUnit builds a new class instance for each one.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Syvanex.Autologon.PgProvision;

namespace Syvanex.Autologon.PgProvision.Tests;

public class PgProvisionTests
{
    const string Data = "/pg/data", Admin = "/pg/admin/admin.json", Svc = "SvcPg";
    readonly FakeFs fs = new();
    readonly FakeProbe probe = new();
    readonly FakeLock locks = new();
    /// <summary>
    /// Built in the constructor rather than inline because it needs the fs field, and field
    /// initializers cannot reference other instance fields.
    /// </summary>
    readonly FakeRunner runner;

    public PgProvisionTests() => runner = new FakeRunner(fs);

    /// <summary>
    /// A fresh install: binaries under /pg16, port 5433, role and database both autologon, admin
    /// file and service name from the constants above.
    /// </summary>
    static readonly ProvisionOptions Fresh = new("/pg16", Data, 5433, "autologon", "autologon", Admin, Svc);
    /// <summary>
    /// Major upgrade from the /pg15 binaries to /pg16. The pg_upgrade call below shows /pg15 as
    /// --old-bindir.
    /// </summary>
    static readonly MajorUpgradeOptions Major = new("/pg15", "/pg16", Data, "autologon", Svc, AdminFile: Admin);

    int Provision(ProvisionOptions o) => new Provisioner(runner, probe, fs, locks).Provision(o);
    /// <summary>
    /// Passing null for the lock double lets the no-lock precheck case exercise an upgrader that
    /// has nothing to apply locks with.
    /// </summary>
    Upgrader Upgrader(bool withLock = true) => new(runner, probe, fs, withLock ? locks : null);
    /// <summary>
    /// Produces the admin file exactly as the production helper would, so tests can compare file
    /// contents byte for byte.
    /// </summary>
    static string AdminJson(string password) =>
        AdminCredentialFile.BuildJson(AdminCredentialFile.BuildConnectionString("localhost", 5433, "autologon", "postgres", password));

    /// <summary>A provisioned PostgreSQL 15 cluster with its service and admin credential file.</summary>
    void Kept15()
    {
        fs.Files[Data + "/PG_VERSION"] = "15\n";
        // Both a commented default and an active port line. The minor-upgrade test's psql call
        // uses -p 5433 although its options name no port.
        fs.Files[Data + "/postgresql.conf"] = "#port = 5432\nport = 5433\n";
        fs.Files[Admin] = AdminJson("s3cret");
        probe.Services.Add(Svc);
    }

    /// <summary>
    /// Asserts that expected is a subsequence of calls, with other calls allowed in between.
    /// </summary>
    static void InOrder(List<string> calls, params string[] expected)
    {
        var at = 0;
        foreach (var e in expected)
        {
            // Searching from at, the slot after the previous match, enforces order. With calls
            // [a,b,c], (a,c) passes, but (c,a) fails because the search for a starts at index 3.
            var i = calls.FindIndex(at, c => c == e);
            Assert.True(i >= 0, $"missing (in order): {e}\nin:\n{string.Join("\n", calls)}");
            at = i + 1;
        }
    }

    // ---- provision ----

    [Fact]
    public void Provision_creates_a_fresh_sspi_cluster_and_the_admin_credential_file()
    {
        Assert.Equal(0, Provision(Fresh));

        // Superuser psql prefix: -w never prompts for a password and ON_ERROR_STOP makes a failing
        // SQL statement fail the process.
        const string su = "/pg16/psql.exe -w -X -v ON_ERROR_STOP=1 -h localhost -p 5433 -U postgres -d postgres -c ";
        Assert.Equal([
            "/pg16/initdb.exe -D /pg/data -U postgres --pwfile=/pg/admin/initdb.pw -A scram-sha-256 -E UTF8 --locale=C",
            "/pg16/pg_ctl.exe register -N SvcPg -U NT AUTHORITY\\NetworkService -D /pg/data -S auto",
            "sc.exe start SvcPg",
            su + "SELECT 1;", su + "CREATE ROLE autologon LOGIN;", su + "CREATE DATABASE autologon OWNER autologon;",
            "/pg16/psql.exe -w -X -A -t -h localhost -p 5433 -U autologon -d autologon -c SELECT 1"], runner.Calls);
        // Locking runs on the admin directory first, then on the data directory before
        // verification.
        Assert.Equal(["cred /pg/admin", "apply /pg/data", "verify /pg/data"], locks.Calls);
        // initdb's temporary password file must be gone once provisioning ends.
        Assert.False(fs.FileExists("/pg/admin/initdb.pw"));
        Assert.Contains("port = 5433", fs.Files[Data + "/postgresql.conf"]);
        // The autologon role logs in over IPv6 loopback with SSPI through the syvanex ident map,
        // whose entry is checked next.
        Assert.Contains("host  all  autologon  ::1/128       sspi           map=syvanex", fs.Files[Data + "/pg_hba.conf"]);
        Assert.Contains("syvanex    \"SYSTEM@NT AUTHORITY\"    autologon", fs.Files[Data + "/pg_ident.conf"]);
        // The file holds the very password initdb was given, under the key its readers look up.
        Assert.Equal(48, runner.InitdbPassword!.Length);
        // Ties the admin file to the password the fake runner captured from initdb's --pwfile.
        Assert.Equal($"Host=localhost;Port=5433;Database=autologon;Username=postgres;Password={runner.InitdbPassword}",
            JsonDocument.Parse(fs.Files[Admin]).RootElement.GetProperty("ConnectionString").GetString());
    }

    [Fact]
    public void Provision_adopts_a_kept_cluster_through_its_admin_credential_file()
    {
        fs.Files[Data + "/PG_VERSION"] = "16\n";
        fs.Files[Admin] = AdminJson("s3cret");

        Assert.Equal(0, Provision(Fresh));

        // An existing cluster of the same major is adopted, never re-initialised, and roles and
        // databases are not recreated.
        Assert.DoesNotContain(runner.Calls, c => c.Contains("initdb"));
        InOrder(runner.Calls, "/pg16/postgres.exe -V", "/pg16/pg_ctl.exe register -N SvcPg -U NT AUTHORITY\\NetworkService -D /pg/data -S auto",
            "sc.exe start SvcPg", "/pg16/psql.exe -w -X -v ON_ERROR_STOP=1 -h localhost -p 5433 -U postgres -d postgres -c SELECT 1;",
            "/pg16/psql.exe -w -X -A -t -h localhost -p 5433 -U autologon -d autologon -c SELECT 1");
        Assert.DoesNotContain(runner.Calls, c => c.Contains("CREATE"));
        Assert.Equal(["cred /pg/admin", "apply /pg/data", "verify /pg/data"], locks.Calls);
        // The existing admin file is left byte-for-byte unchanged.
        Assert.Equal(AdminJson("s3cret"), fs.Files[Admin]);
        Assert.Contains("sspi", fs.Files[Data + "/pg_hba.conf"]);
    }

    [Theory]
    [InlineData("15", true, "", 5)]                 // another major: left untouched
    [InlineData("16", false, "", 6)]                // credential file missing
    [InlineData("16", true, "no password", 6)]      // credential file without a password
    public void Provision_refuses_a_kept_cluster_it_cannot_manage(string kept, bool adminFile, string json, int exit)
    {
        fs.Files[Data + "/PG_VERSION"] = kept;
        // An empty json means a valid file with a password. Any other text only marks the case,
        // and a connection string without a Password is written instead.
        if (adminFile) fs.Files[Admin] = json == "" ? AdminJson("s3cret") : JsonSerializer.Serialize(new { ConnectionString = "Host=localhost" });

        Assert.Equal(exit, Provision(Fresh));
        // Only the version probe of the new binaries runs before the refusal; no lock is applied.
        Assert.Equal(["/pg16/postgres.exe -V"], runner.Calls);
        Assert.Empty(locks.Calls);
    }

    [Theory]
    [InlineData("role", 2)]
    [InlineData("db", 2)]
    [InlineData("port", 3)]
    [InlineData("service", 3)]
    public void Provision_refuses_bad_names_and_conflicts_before_touching_anything(string what, int exit)
    {
        if (what == "port") probe.Ports.Add(5433);
        if (what == "service") probe.Services.Add(Svc);
        // "autologon; DROP" and "1db" are rejected names (exit 2). A taken port or existing
        // service is a conflict (exit 3).
        var o = Fresh with { Role = what == "role" ? "autologon; DROP" : "autologon", Db = what == "db" ? "1db" : "autologon" };

        Assert.Equal(exit, Provision(o));
        Assert.Empty(runner.Calls);
        // Checked before anything else, so not even a file is written.
        Assert.Empty(fs.Files);
    }

    [Fact]
    public void Provision_reports_initdb_failure_and_leaves_no_password_file()
    {
        // The answer for initdb is registered under its executable path.
        runner.Answers["/pg16/initdb.exe"] = new(1, "initdb: error");
        Assert.Equal(4, Provision(Fresh));
        // The initdb password file written beforehand is removed even on failure.
        Assert.Empty(fs.Files);
    }

    [Fact]
    public void Provision_unwinds_a_fresh_cluster_when_the_service_fails_to_start()
    {
        runner.Answers["sc.exe start"] = new(1, "access denied");
        // A stale sibling log directory is expected to go as well: after the unwind no file at all
        // remains.
        fs.Files[Data + ".upgrade-logs/x"] = "stale";

        Assert.Equal(1, Provision(Fresh));

        // The failed service is stopped, polled, then deleted.
        InOrder(runner.Calls, "sc.exe start SvcPg", "sc.exe stop SvcPg", "sc.exe query SvcPg", "sc.exe delete SvcPg");
        Assert.Empty(fs.Files);
    }

    // ---- check ----

    [Theory]
    [InlineData(true, true, "port 5433 is already in use")]
    [InlineData(false, true, "a service named 'SvcPg' already exists")]
    [InlineData(false, false, null)]
    public void Check_reports_port_then_service_conflicts(bool port, bool service, string? reason)
    {
        if (port) probe.Ports.Add(5433);
        if (service) probe.Services.Add(Svc);

        var r = new ConflictChecker(probe).Check(5433, Svc);

        Assert.Equal(reason is null, r.Ok);
        // A taken port is reported even when the service also exists, so the port check comes
        // first.
        if (reason is null) Assert.Null(r.Reason); else Assert.StartsWith(reason, r.Reason);
    }

    // ---- upgrade-minor ----

    [Theory]
    [InlineData(true, 0, 0, 0, 0)]
    [InlineData(true, 1, 0, 0, 0)]     // stop failing is tolerated (already stopped)
    [InlineData(true, 0, 1, 0, 1)]     // start fails
    [InlineData(true, 0, 0, 1, 1)]     // SSPI login fails
    [InlineData(false, 0, 0, 0, 2)]    // no service
    public void UpgradeMinor_restarts_and_verifies_the_sspi_login(bool service, int stop, int start, int login, int exit)
    {
        Kept15();
        // Kept15 registers the service; clearing it gives the exit-2 case.
        if (!service) probe.Services.Clear();
        runner.Answers["sc.exe stop"] = new(stop, "");
        runner.Answers["sc.exe start"] = new(start, "");
        // Fails the SSPI login probe, which runs with the old binaries.
        runner.Answers["/pg15/psql.exe"] = new(login, "");

        Assert.Equal(exit, Upgrader(withLock: false).UpgradeMinor(new MinorUpgradeOptions("/pg15", Data, "autologon", Svc)));

        // Exit 2 runs nothing. A failed start ends right after sc.exe start. Otherwise the login
        // probe follows, against the postgres database.
        if (exit == 2) Assert.Empty(runner.Calls);
        else if (start != 0) Assert.Equal(["sc.exe stop SvcPg", "sc.exe query SvcPg", "sc.exe start SvcPg"], runner.Calls);
        else Assert.Equal(["sc.exe stop SvcPg", "sc.exe query SvcPg", "sc.exe start SvcPg", "sc.exe query SvcPg",
            "/pg15/psql.exe -w -X -A -t -h localhost -p 5433 -U autologon -d postgres -c SELECT 1"], runner.Calls);
    }

    // ---- upgrade-major ----

    [Fact]
    public void UpgradeMajor_rebuilds_on_new_binaries_and_keeps_the_old_cluster()
    {
        Kept15();

        Assert.Equal(0, Upgrader().UpgradeMajor(Major));

        InOrder(runner.Calls, "/pg15/postgres.exe -V", "/pg16/postgres.exe -V", "sc.exe qc SvcPg", "sc.exe stop SvcPg", "sc.exe query SvcPg",
            "/pg15/pg_controldata.exe -D /pg/data",
            "/pg16/initdb.exe -D /pg/data.new -U postgres --pwfile=/pg/admin/initdb.pw -A scram-sha-256 -E UTF8 --locale=C",
            "/pg16/pg_upgrade.exe --old-bindir /pg15 --new-bindir /pg16 --old-datadir /pg/data --new-datadir /pg/data.new --old-port 50432 --new-port 50433 --username postgres",
            "sc.exe config SvcPg binPath= \"/pg16/pg_ctl.exe\" runservice -N \"SvcPg\" -D \"/pg/data\"",
            "sc.exe start SvcPg",
            "/pg16/psql.exe -w -X -v ON_ERROR_STOP=1 -h localhost -p 5433 -U postgres -d postgres -c SELECT 1;",
            "/pg16/psql.exe -w -X -A -t -h localhost -p 5433 -U autologon -d autologon -c SELECT 1",
            "/pg16/vacuumdb.exe -w -h localhost -p 5433 -U postgres --all --analyze-in-stages");
        // The fresh cluster's initdb reuses the password from the kept admin file.
        Assert.Equal("s3cret", runner.InitdbPassword);
        // Only the new data directory is locked before the swap; verification then runs on the
        // final path.
        Assert.Equal(["apply /pg/data.new", "verify /pg/data"], locks.Calls);
        // The old 15 cluster is kept beside the data directory as .pre-upgrade.
        Assert.Equal("15\n", fs.Files[Data + ".pre-upgrade/PG_VERSION"]);
        Assert.Contains("sspi", fs.Files[Data + "/pg_hba.conf"]);
        // Scratch directories and the password file are gone after success.
        Assert.False(fs.DirectoryExists(Data + ".new") || fs.DirectoryExists(Data + ".upgrade-work") || fs.FileExists("/pg/admin/initdb.pw"));
    }

    [Theory]
    [InlineData("no-service", 2)]
    [InlineData("no-cluster", 5)]
    [InlineData("old-bin-mismatch", 5)]
    [InlineData("not-newer", 5)]
    [InlineData("no-admin-file", 6)]
    [InlineData("no-password", 6)]
    [InlineData("no-lock", 6)]
    [InlineData("scratch-port", 3)]
    [InlineData("disk", 7)]
    [InlineData("backups", 8)]
    public void UpgradeMajor_prechecks_refuse_without_changing_anything(string kind, int exit)
    {
        Kept15();
        switch (kind)
        {
            case "no-service": probe.Services.Clear(); break;
            case "no-cluster": fs.Files.Remove(Data + "/PG_VERSION"); break;
            case "old-bin-mismatch": fs.Files[Data + "/PG_VERSION"] = "14"; break;
            // The new binaries report the same major as the cluster, so the upgrade is refused.
            case "not-newer": runner.Answers["/pg16/postgres.exe -V"] = new(0, "postgres (PostgreSQL) 15.9"); break;
            case "no-admin-file": fs.Files.Remove(Admin); break;
            // The password sits under a camel-case key. The test expects exit 6, as for a missing
            // password.
            case "no-password": fs.Files[Admin] = """{"connectionString":"Host=localhost;Password=s3cret"}"""; break;
            case "scratch-port": probe.Ports.Add(50433); break;
            // Free space is set just above the data size, which the precheck still rejects with
            // exit 7.
            case "disk": fs.Free = fs.Size + 1; break;
            // A retained backup plus an older numbered one makes the tool refuse with exit 8.
            case "backups": fs.Files[Data + ".pre-upgrade/PG_VERSION"] = "14"; fs.Dirs.Add(Data + ".pre-upgrade-14"); break;
        }
        // A copy of the files, so the later comparison detects any change.
        var before = fs.Files.ToDictionary();

        Assert.Equal(exit, Upgrader(withLock: kind != "no-lock").UpgradeMajor(Major));

        // No sc.exe call at all: the service was never stopped, queried or reconfigured.
        Assert.DoesNotContain(runner.Calls, c => c.StartsWith("sc.exe"));
        Assert.Equal(before, fs.Files);
    }

    [Fact]
    public void UpgradeMajor_failure_restores_the_original_cluster_and_service()
    {
        Kept15();
        // Failure comes after the service stop and the new initdb, so this checks the unwind path.
        runner.Answers["/pg16/pg_upgrade.exe"] = new(1, "pg_upgrade: incompatible");

        Assert.Equal(1, Upgrader().UpgradeMajor(Major));

        Assert.Equal("15\n", fs.Files[Data + "/PG_VERSION"]);
        Assert.False(fs.DirectoryExists(Data + ".new") || fs.DirectoryExists(Data + ".pre-upgrade"));
        // The service is restarted last, on the restored 15 cluster, and its binary path was never
        // rewritten.
        Assert.Equal("sc.exe start SvcPg", runner.Calls[^1]);
        Assert.DoesNotContain(runner.Calls, c => c.StartsWith("sc.exe config"));
    }

    // ---- upgrade-major-rollback ----

    [Theory]
    [InlineData("16", "15", 0, "15")]    // newer active cluster: the retained one comes back
    [InlineData("15", "15", 1, "15")]    // same major: refused, both left alone
    [InlineData(null, "15", 0, "15")]    // interrupted swap: the backup is put back, nothing else
    [InlineData("16", null, 0, "16")]    // nothing retained: nothing to do
    public void RollbackMajor_restores_the_retained_cluster_only_when_the_active_one_is_newer(string? active, string? retained, int exit, string after)
    {
        // A null leaves that PG_VERSION absent. The rows cover a real swap, same-major refusal
        // (exit 1), an interrupted swap, and nothing retained.
        if (active is not null) fs.Files[Data + "/PG_VERSION"] = active;
        if (retained is not null) fs.Files[Data + ".pre-upgrade/PG_VERSION"] = retained;

        Assert.Equal(exit, Upgrader(withLock: false).RollbackMajor(new MajorRollbackOptions(Data, Svc)));

        Assert.Equal(after, fs.Files[Data + "/PG_VERSION"]);
        // The backup directory survives only in the refused same-major row.
        Assert.Equal(active == "15" && retained == "15", fs.DirectoryExists(Data + ".pre-upgrade"));
        Assert.False(fs.DirectoryExists(Data + ".new"));
        // The service is stopped only when a newer active cluster is actually swapped out.
        Assert.Equal(exit == 0 && active == "16" && retained == "15", runner.Calls.Contains("sc.exe stop SvcPg"));
    }

    [Fact]
    public void RollbackMajor_after_an_upgrade_puts_the_service_back_on_the_old_binaries_and_starts_it()
    {
        // As a major upgrade left it: the 16 cluster in place, the 15 one retained, the service on /pg16.
        fs.Files[Data + "/PG_VERSION"] = "16\n";
        fs.Files[Data + ".pre-upgrade/PG_VERSION"] = "15\n";
        // The query reports the service running the /pg16 pg_ctl, so rollback must rewrite it to
        // OldPgBin.
        runner.Answers["sc.exe qc"] = new(0, "BINARY_PATH_NAME   : \"/pg16/pg_ctl.exe\" runservice -N \"SvcPg\" -D \"/pg/data\"");

        Assert.Equal(0, Upgrader(withLock: false).RollbackMajor(new MajorRollbackOptions(Data, Svc, OldPgBin: "/pg15")));

        Assert.Equal("15\n", fs.Files[Data + "/PG_VERSION"]);
        InOrder(runner.Calls, "sc.exe stop SvcPg", "sc.exe config SvcPg binPath= \"/pg15/pg_ctl.exe\" runservice -N \"SvcPg\" -D \"/pg/data\"",
            "sc.exe start SvcPg");
    }

    // ---- uninstall ----

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Uninstall_removes_the_service_and_purges_data_only_when_asked(bool purge)
    {
        Kept15();
        // A retained backup next to the data directory, which purge is expected to remove too.
        fs.Files[Data + ".pre-upgrade/PG_VERSION"] = "14";
        // An unrelated file outside the data and admin paths that must survive a purge.
        fs.Files["/pg/other/keep"] = "x";
        var before = fs.Files.Keys.Order().ToList();

        Assert.Equal(0, new Uninstaller(runner, probe, fs).Uninstall(new UninstallOptions(Data, Admin, Svc, purge)));

        Assert.Equal(["sc.exe stop SvcPg", "sc.exe query SvcPg", "sc.exe delete SvcPg"], runner.Calls);
        // Without purge every file stays; with purge only /pg/other/keep remains.
        Assert.Equal(purge ? ["/pg/other/keep"] : before, fs.Files.Keys.Order().ToList());
    }

    [Fact]
    public void Uninstall_without_a_service_only_purges()
    {
        fs.Files[Data + "/PG_VERSION"] = "16";
        Assert.Equal(0, new Uninstaller(runner, probe, fs).Uninstall(new UninstallOptions(Data, Admin, Svc, Purge: true)));
        // No service means no sc.exe calls, yet purge still removes everything.
        Assert.Empty(runner.Calls);
        Assert.Empty(fs.Files);
    }

    // ---- Program.Main ----

    static (int Exit, string Err) RunMain(params string[] args)
    {
        var err = new StringWriter();
        var old = Console.Error;
        Console.SetError(err);
        // Calls the real Main with args as its single string-array argument. Console.Error is
        // swapped to capture messages and restored in finally even if Main throws.
        try { return ((int)typeof(Provisioner).Assembly.EntryPoint!.Invoke(null, [args])!, err.ToString()); }
        finally { Console.SetError(old); }
    }

    /// <summary>
    /// Option names match case-insensitively (--PGBIN, --Role). With --db given twice, the later "b
    /// c" is the one validated and rejected.
    /// </summary>
    [Theory]
    [InlineData(1, "Usage: pg-provision <provision|check|")]
    [InlineData(2, "verb 'frobnicate' is not implemented yet", "frobnicate")]
    [InlineData(1, "'pgbin' was not present", "provision", "--data", "/d", "--port", "5433", "--admin-file", "/a/f")]
    [InlineData(1, "pg-provision: The input string 'x' was not in a correct format", "check", "--port", "x")]
    [InlineData(1, "option '--port' has no value", "check", "--port")]
    [InlineData(1, "expected an option starting with '--', got 'port'", "check", "port", "1")]
    [InlineData(2, "role and database names must match", "provision", "--PGBIN", "/b", "--data", "/d", "--port", "5433", "--admin-file", "/a/f", "--Role", "bad-name")]
    [InlineData(2, "role and database names must match", "provision", "--pgbin", "/b", "--data", "/d", "--port", "5433", "--admin-file", "/a/f", "--db", "a", "--db", "b c")]
    [InlineData(1, "'maybe' was not recognized as a valid Boolean", "uninstall", "--data", "/d", "--purge", "maybe")]
    public void Main_parses_verbs_and_options_into_exit_codes(int exit, string message, params string[] args)
    {
        var (code, err) = RunMain(args);
        Assert.Equal(exit, code);
        Assert.Contains(message, err);
    }

    [Fact]
    public void Main_check_fails_on_a_port_in_use()
    {
        // Port 0 makes the OS pick a free port. The listener is held open so the check finds that
        // port taken.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        var (code, err) = RunMain("check", "--port", port.ToString());

        Assert.Equal(1, code);
        Assert.Contains($"pg-provision check: port {port} is already in use", err);
    }
}
