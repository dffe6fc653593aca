namespace Syvanex.Autologon.PgProvision;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>Minor/major upgrade of an existing provisioned cluster (REQ-7.1.4).</summary>
public sealed class Upgrader
{
    /// <summary>
    /// The runner, probe and file system are required; every upgrade path calls them without a null
    /// check.
    /// </summary>
    private readonly IProcessRunner _runner;
    private readonly ISystemProbe _probe;
    private readonly IFileSystem _fs;
    /// <summary>
    /// Optional in the constructor, but UpgradeMajor's preflight refuses to run when it is null, so
    /// only minor upgrade and rollback work without it.
    /// </summary>
    private readonly IDataDirLock? _dataDirLock;

    private const int DefaultPort = 5432;
    private const int OldScratchPort = 50432;
    private const int NewScratchPort = 50433;
    private const string VerifyDb = "postgres";

    public Upgrader(IProcessRunner runner, ISystemProbe probe, IFileSystem fs, IDataDirLock? dataDirLock = null)
    {
        // No argument is validated here; a null runner, probe or file system only fails on first
        // use.
        _runner = runner; _probe = probe; _fs = fs; _dataDirLock = dataDirLock;
    }

    /// <summary>
    /// Exit codes: 2 when the service is missing, 1 when the start or the SSPI login fails, 0 on
    /// success. The data directory is never moved.
    /// </summary>
    public int UpgradeMinor(MinorUpgradeOptions o)
    {
        if (!_probe.ServiceExists(o.ServiceName))
        {
            Console.Error.WriteLine($"pg-provision: service '{o.ServiceName}' does not exist; cannot upgrade-minor.");
            return 2;
        }
        // An already stopped service reports a nonzero sc.exe exit (REQ-9.7.2); that is tolerated here
        // exactly because the next step starts it and then verifies a live login.
        var stop = _runner.Run("sc.exe", new[] { "stop", o.ServiceName });
        if (stop.ExitCode != 0)
        {
            Console.WriteLine($"pg-provision: service stop reported exit {stop.ExitCode} (tolerated - service may already be stopped): {stop.Output}");
        }
        WaitForServiceStopped(o.ServiceName);
        var start = _runner.Run("sc.exe", new[] { "start", o.ServiceName });
        if (start.ExitCode != 0)
        {
            Console.Error.WriteLine($"pg-provision: service start failed: {start.Output}");
            return 1;
        }
        WaitForServiceRunning(o.ServiceName);
        // The passwordless SSPI login must still come from the rebuilt binaries themselves, and loopback
        // only, against the data directory's own port (REQ-7.1.4).
        var verify = ClusterVerification.PsqlAsRole(_runner, o.PgBin, ReadPort(o.DataDir), o.Role, VerifyDb);
        if (verify.ExitCode != 0)
        {
            Console.Error.WriteLine($"pg-provision: passwordless SSPI login as '{o.Role}' failed after minor upgrade: {verify.Output}");
            return 1;
        }
        Console.WriteLine($"pg-provision: minor upgrade of '{o.ServiceName}' complete; role '{o.Role}' still logs in via SSPI.");
        return 0;
    }

    /// <summary>
    /// Rebuilds an older cluster on newer binaries with <c>pg_upgrade</c> (REQ-7.1.4 / REQ-7.3.1): run the
    /// pre-upgrade checks, stop the service, initdb a fresh cluster under the SSPI-only configuration, run
    /// copy-mode <c>pg_upgrade</c> against the old cluster (which is left intact), then swap directories and
    /// re-register. The old cluster is retained and never modified in place, so a failure unwinds to the
    /// original directory, keeping pg_upgrade's logs. <c>--link</c> / <c>--clone</c> is never used.
    /// </summary>
    public int UpgradeMajor(MajorUpgradeOptions o)
    {
        if (!_probe.ServiceExists(o.ServiceName))
        {
            Console.Error.WriteLine($"pg-provision: service '{o.ServiceName}' does not exist; cannot upgrade-major.");
            return 2;
        }

        // Every path and setting is fixed before anything is stopped. The backup needs a free name so a
        // second upgrade never silently overwrites an earlier one, and a leftover swap-intermediate from a
        // crash mid-swap is restored first so the run proceeds against a real cluster.
        var st = new MajorState
        {
            NewData = o.DataDir + ".new",
            Backup = string.IsNullOrWhiteSpace(o.BackupDir) ? o.DataDir + ".pre-upgrade" : o.BackupDir,
            WorkDir = o.DataDir + ".upgrade-work",
            LogsDir = o.DataDir + ".upgrade-logs",
        };
        // This runs before Preflight, because Preflight reads PG_VERSION from DataDir and would
        // report "no cluster" while the cluster sits under the backup name.
        RecoverInterruptedSwap(o.DataDir, st.Backup);

        var pre = Preflight(o, st);
        if (pre != 0)
        {
            return pre;
        }
        // An existing backup is archived rather than overwritten. The archive name carries its own
        // major, so a backup of 15 becomes "<DataDir>.pre-upgrade-15", or "-unknown" without a
        // PG_VERSION.
        if (_fs.DirectoryExists(st.Backup))
        {
            var prev = ReadMajor(st.Backup);
            var archive = o.DataDir + ".pre-upgrade-" + (prev ?? "unknown");
            // Exit 8 fires before any stop or move. This is the only point after Preflight that
            // refuses the run without touching anything.
            if (_fs.DirectoryExists(archive))
            {
                Console.Error.WriteLine($"pg-provision: '{st.Backup}' and '{archive}' both exist; remove the old retained backups you no longer need and retry. Nothing was changed.");
                return 8;
            }
            // This is outside the try block, so a failure of this move propagates to the caller
            // and never triggers UnwindMajor.
            _fs.MoveDirectory(st.Backup, archive);
            Console.WriteLine($"pg-provision: archived the previous upgrade's retained data to '{archive}'.");
        }

        try
        {
            // The registration is rebuilt from the captured current one, so whatever the service already
            // carried is preserved everywhere except the executable (REQ-7.3.1).
            st.OriginalBinPath = QueryBinPath(o.ServiceName);
            Console.WriteLine($"pg-provision: major upgrade {st.OldMajor} -> {st.NewMajor}: stopping '{o.ServiceName}'.");
            // The stop's exit code is ignored; only the STOPPED state polled below matters. A
            // service that was already stopped passes straight through.
            _runner.Run("sc.exe", new[] { "stop", o.ServiceName });
            if (!WaitForServiceStopped(o.ServiceName))
            {
                throw new InvalidOperationException("the service did not reach STOPPED");
            }

            // These clear leftovers of an earlier failed run. initdb needs NewData absent or
            // empty, and the work directory is pg_upgrade's current directory for its own files.
            _fs.Delete(st.NewData);
            _fs.Delete(st.WorkDir);
            _fs.CreateDirectory(st.WorkDir);

            InitNewCluster(o, st);
            RunPgUpgrade(o, st);

            // pg_upgrade succeeded; only now is the old cluster touched. The rename order never deletes
            // anything: the old cluster moves aside first, then the upgraded one takes its place.
            Console.WriteLine($"pg-provision: pg_upgrade succeeded; swapping '{o.DataDir}' -> '{st.Backup}' and '{st.NewData}' -> '{o.DataDir}'.");
            // Swapped is set between the two moves. If the second move throws, UnwindMajor will
            // try to move DataDir, which does not exist at that point, and the outer handler will
            // then report the restore as incomplete.
            _fs.MoveDirectory(o.DataDir, st.Backup);
            st.Swapped = true;
            _fs.MoveDirectory(st.NewData, o.DataDir);

            // REQ-4.4.3: nothing must reach the upgraded pgdata outside the reviewed principal set.
            var findings = _dataDirLock?.Verify(o.DataDir) ?? Array.Empty<string>();
            if (findings.Count > 0)
            {
                throw new InvalidOperationException($"upgraded pgdata still reachable by {findings.Count} broad principal(s)");
            }

            // A service already registered against the new pg_ctl.exe needs no repoint.
            string? repointed = RepointedBinPath(st.OriginalBinPath, o.NewPgBin, o.DataDir, o.ServiceName);
            // The registration is rewritten only when the executable differs. Repointed stays
            // false otherwise, so the unwind never runs a config with the original path it did not
            // change.
            if (repointed is not null)
            {
                var config = _runner.Run("sc.exe", new[] { "config", o.ServiceName, "binPath=", repointed });
                if (config.ExitCode != 0)
                {
                    throw new InvalidOperationException($"service repoint failed: {config.Output}");
                }
                st.Repointed = true;
            }
            var start = _runner.Run("sc.exe", new[] { "start", o.ServiceName });
            if (start.ExitCode != 0)
            {
                throw new InvalidOperationException($"service start failed: {start.Output}");
            }
            // The readiness wait uses the port captured from the old postgresql.conf. ConfAppend
            // wrote that same port into the new cluster, so the restarted service listens where
            // this waits.
            if (!ClusterVerification.WaitForDatabase(_runner, o.NewPgBin, st.Port, st.Password, VerifyDb))
            {
                throw new InvalidOperationException("the upgraded database did not become ready");
            }
            // The whole rebuild is acceptable only if the passwordless SSPI login still works on the
            // upgraded data directory (REQ-7.1.4).
            var verify = ClusterVerification.PsqlAsRole(_runner, o.NewPgBin, st.Port, o.Role, o.Db);
            if (verify.ExitCode != 0)
            {
                throw new InvalidOperationException($"passwordless SSPI login as '{o.Role}' into '{o.Db}' failed after major upgrade: {verify.Output}");
            }

            // REQ-7.3.2: statistics do not survive pg_upgrade, so the plans would be bad until the next
            // autovacuum. Non-fatal - the rebuild already succeeded.
            RefreshStatistics(o, st);

            // The old cluster stays at st.Backup on purpose: an independent recovery point that is never
            // modified (REQ-7.3.1). Only the scratch area is disposable.
            TryDelete(st.WorkDir);
            TryDelete(st.LogsDir);
            Console.WriteLine($"pg-provision: major upgrade {st.OldMajor} -> {st.NewMajor} of '{o.ServiceName}' complete; role '{o.Role}' logs in via SSPI on the new binaries. " +
                              $"The pre-upgrade data is retained at '{st.Backup}' (delete it once you are satisfied).");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"pg-provision: {ex.Message} - restoring the pre-upgrade cluster.");
            try
            {
                // A failing unwind step aborts the remaining steps. The inner catch only prints
                // where the data is, so the operator may have to rename it by hand.
                UnwindMajor(o, st);
            }
            catch (Exception inner)
            {
                Console.Error.WriteLine($"pg-provision: RESTORE INCOMPLETE: {inner.Message} The pre-upgrade data is at '{st.Backup}' (if pgdata is missing, rename it back to '{o.DataDir}').");
            }
            return 1;
        }
    }

    /// <summary>Every precondition is read-only - nothing is stopped, moved or written.</summary>
    private int Preflight(MajorUpgradeOptions o, MajorState st)
    {
        var currentMajor = ReadMajor(o.DataDir);
        if (currentMajor is null)
        {
            Console.Error.WriteLine($"pg-provision: '{o.DataDir}' has no PG_VERSION; there is no cluster to upgrade.");
            return 5;
        }
        var oldBinMajor = BinMajor(o.OldPgBin);
        var newBinMajor = BinMajor(o.NewPgBin);
        if (oldBinMajor is null || newBinMajor is null)
        {
            Console.Error.WriteLine($"pg-provision: cannot determine the PostgreSQL version of '{o.OldPgBin}' / '{o.NewPgBin}'.");
            return 5;
        }
        // Only a strict increase is a major upgrade (REQ-7.1.3): same-major binaries are a minor upgrade,
        // and pg_upgrade only moves forward (REQ-7.3.3).
        if (oldBinMajor != currentMajor)
        {
            Console.Error.WriteLine($"pg-provision: the data directory is PostgreSQL {currentMajor} but --old-pgbin is {oldBinMajor}.");
            return 5;
        }
        // The majors are compared as integers, not strings; as strings "9" would sort after "16".
        // Non-numeric output from either side also lands in exit 5.
        if (!(int.TryParse(newBinMajor, out var newMaj) && int.TryParse(currentMajor, out var oldMaj) && newMaj > oldMaj))
        {
            Console.Error.WriteLine($"pg-provision: --new-pgbin (PostgreSQL {newBinMajor}) is not newer than the data directory (PostgreSQL {currentMajor}); nothing to upgrade.");
            return 5;
        }
        st.OldMajor = currentMajor;
        st.NewMajor = newBinMajor;

        // The superuser password comes from the admin credential file, never from a flag. Without it
        // pg_upgrade cannot run, so nothing is touched (REQ-7.1.4).
        if (string.IsNullOrWhiteSpace(o.AdminFile) || !_fs.FileExists(o.AdminFile))
        {
            Console.Error.WriteLine($"pg-provision: the admin credential file '{o.AdminFile}' is missing; pg_upgrade needs the superuser password. Nothing was changed.");
            return 6;
        }
        // The password is checked for emptiness only after the ?? "", so both a missing password
        // and an empty one reach the same exit 6.
        st.Password = Provisioner.SuperUserPassword(_fs.ReadAllText(o.AdminFile)) ?? "";
        if (string.IsNullOrEmpty(st.Password))
        {
            Console.Error.WriteLine($"pg-provision: the admin credential file '{o.AdminFile}' has no password. Nothing was changed.");
            return 6;
        }

        if (_dataDirLock is null)
        {
            Console.Error.WriteLine($"pg-provision: internal error - upgrade-major needs the pgdata lock. Nothing was changed.");
            return 6;
        }

        // 50432/50433 are the pg_upgrade scratch ports (REQ-7.3.2); a listener on either would make the
        // temporary postmasters fail and look like a pg_upgrade defect.
        foreach (var scratch in new[] { OldScratchPort, NewScratchPort })
        {
            if (_probe.IsPortListening(scratch))
            {
                Console.Error.WriteLine($"pg-provision: port {scratch} (pg_upgrade scratch port) is in use. Nothing was changed.");
                return 3;
            }
        }

        // Copy mode writes a whole second data directory while the old one still exists, so the free
        // space must exceed the old size by a margin (REQ-7.3.2).
        var size = _fs.DirectorySize(o.DataDir);
        // The headroom is 10% of the cluster or 256 MiB, whichever is larger. For a 10 GiB cluster
        // that needs 11 GiB free; for a 1 GiB cluster it needs 1.25 GiB.
        var required = size + Math.Max(size / 10, 256L * 1024 * 1024);
        var free = _fs.FreeSpace(o.DataDir);
        if (free < required)
        {
            Console.Error.WriteLine($"pg-provision: not enough free disk space for a copy-mode upgrade: need ~{required / 1048576} MB, have {free / 1048576} MB. Nothing was changed.");
            return 7;
        }
        // The port is captured here, before the swap, because after the swap DataDir holds the new
        // cluster.
        st.Port = ReadPort(o.DataDir);
        return 0;
    }

    /// <summary>
    /// Initializes <c>pgdata.new</c> on the new binaries from the reviewed fresh-setup file set,
    /// bootstrapping with a throwaway secret and checksums that match the old cluster.
    /// </summary>
    private void InitNewCluster(MajorUpgradeOptions o, MajorState st)
    {
        // pg_upgrade refuses to combine a checksummed cluster with a non-checksummed one. The setting is
        // not negotiable (WRITE_ONCE - REQ-7.3.2), so initdb is told to match the old cluster exactly.
        var control = _runner.Run(Path.Combine(o.OldPgBin, "pg_controldata.exe"), new[] { "-D", o.DataDir });
        var checksumsMatch = Regex.Match(control.Output ?? "", @"Data page checksum version:\s+(\d+)");
        if (control.ExitCode != 0 || !checksumsMatch.Success)
        {
            throw new InvalidOperationException($"cannot read the old cluster's checksum setting: {control.Output}");
        }
        // Any nonzero version counts as checksummed; "0" is the only off value that pg_controldata
        // reports.
        var checksums = checksumsMatch.Groups[1].Value != "0";

        // The superuser password file lives only beside the admin credential file and is deleted as soon
        // as initdb returns (REQ-7.3.2).
        var dir = Path.GetDirectoryName(o.AdminFile)!;
        // Password and AdminFile have both been validated by this point, so GetDirectoryName only
        // returns null for a root path.
        var pwFile = Path.Combine(dir, "initdb.pw");
        _fs.WriteAllText(pwFile, st.Password);
        var initArgs = new List<string> { "-D", st.NewData, "-U", SspiClusterConfig.SuperUser, "--pwfile=" + pwFile,
                                          "-A", "scram-sha-256", "-E", "UTF8", "--locale=C" };
        if (checksums)
        {
            initArgs.Add("--data-checksums");
        }
        else if (int.Parse(st.NewMajor) >= 18)
        {
            // PostgreSQL 18 changed the initdb default to checksums on (REQ-7.1.3 notes the
            // PG18+/Windows line pending fuller validation), so an un-checksummed old cluster needs the
            // explicit opt-out.
            initArgs.Add("--no-data-checksums");
        }

        ProcessResult init;
        try
        {
            init = _runner.Run(Path.Combine(o.NewPgBin, "initdb.exe"), initArgs.ToArray());
        }
        finally
        {
            // The password file is removed even when initdb throws, so the plaintext never
            // outlives the call.
            _fs.Delete(pwFile);
        }
        if (init.ExitCode != 0)
        {
            throw new InvalidOperationException($"initdb of the new cluster failed: {init.Output}");
        }

        // The SSPI-only configuration is written onto the NEW cluster, so it can be reviewed and verified
        // before it ever becomes pgdata.
        var confPath = Path.Combine(st.NewData, "postgresql.conf");
        // The SSPI settings are appended rather than replacing the file, so the defaults initdb
        // wrote still apply unless ConfAppend overrides them.
        _fs.WriteAllText(confPath, (_fs.FileExists(confPath) ? _fs.ReadAllText(confPath) : "") + SspiClusterConfig.ConfAppend(st.Port));
        _fs.WriteAllText(Path.Combine(st.NewData, "pg_hba.conf"), SspiClusterConfig.HbaText(o.Role));
        _fs.WriteAllText(Path.Combine(st.NewData, "pg_ident.conf"), SspiClusterConfig.IdentText(o.Role));

        // REQ-4.4.3: the new cluster must already satisfy the reviewed ACL when it takes pgdata's place.
        _dataDirLock!.Apply(st.NewData);
    }

    private void RunPgUpgrade(MajorUpgradeOptions o, MajorState st)
    {
        Console.WriteLine($"pg-provision: running pg_upgrade {st.OldMajor} -> {st.NewMajor} (copy mode; the old cluster stays intact).");
        // This sets the variable for the whole process, so any other process this tool launches
        // meanwhile also inherits the password. It is blanked in the finally block, not removed.
        Environment.SetEnvironmentVariable("PGPASSWORD", st.Password);
        ProcessResult up;
        try
        {
            // RunIn fixes the current directory on the work directory, where pg_upgrade writes its
            // own scratch files.
            up = _runner.RunIn(st.WorkDir, Path.Combine(o.NewPgBin, "pg_upgrade.exe"),
                new[] { "--old-bindir", o.OldPgBin, "--new-bindir", o.NewPgBin,
                        "--old-datadir", o.DataDir, "--new-datadir", st.NewData,
                        "--old-port", OldScratchPort.ToString(), "--new-port", NewScratchPort.ToString(),
                        "--username", SspiClusterConfig.SuperUser });
        }
        finally
        {
            Environment.SetEnvironmentVariable("PGPASSWORD", "");
        }
        if (!string.IsNullOrWhiteSpace(up.Output))
        {
            Console.WriteLine(up.Output);
        }
        if (up.ExitCode != 0)
        {
            throw new InvalidOperationException($"pg_upgrade failed (exit {up.ExitCode})");
        }
    }

    /// <summary>
    /// Best-effort <c>vacuumdb --analyze-in-stages</c> on the upgraded cluster (REQ-7.3.2), using password
    /// authentication over loopback. pg_upgrade does not carry planner statistics across major versions,
    /// so without this the upgraded database runs on no statistics until a later autovacuum/ANALYZE. On
    /// PostgreSQL 18+ this adds <c>--missing-stats-only</c>. Non-throwing: a failure here is logged and
    /// never unwinds the rebuild.
    /// </summary>
    private void RefreshStatistics(MajorUpgradeOptions o, MajorState st)
    {
        var analyzeArgs = new List<string> { "-w", "-h", "localhost", "-p", st.Port.ToString(),
                                             "-U", SspiClusterConfig.SuperUser, "--all", "--analyze-in-stages" };
        // NewMajor is parsed without a guard because Preflight already confirmed that it parses as
        // an int.
        if (int.Parse(st.NewMajor) >= 18)
        {
            analyzeArgs.Add("--missing-stats-only");
        }
        Environment.SetEnvironmentVariable("PGPASSWORD", st.Password);
        try
        {
            var analyze = _runner.Run(Path.Combine(o.NewPgBin, "vacuumdb.exe"), analyzeArgs.ToArray());
            Console.WriteLine($"pg-provision: post-upgrade analyze (vacuumdb --analyze-in-stages) exit {analyze.ExitCode}" +
                              (analyze.ExitCode == 0 ? "." : " (non-fatal): " + analyze.Output));
        }
        catch (Exception ex)
        {
            // vacuumdb is best-effort; never let an analyze failure unwind an otherwise-complete rebuild.
            Console.WriteLine($"pg-provision: post-upgrade analyze skipped (non-fatal): {ex.Message}");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PGPASSWORD", "");
        }
    }

    /// <summary>Everything known so far is put back: the old directory, service and binary path.</summary>
    private void UnwindMajor(MajorUpgradeOptions o, MajorState st)
    {
        // pg_upgrade starts its own postmasters on the data directories; if the tool died mid-run one may
        // still be alive and holding files, which a directory move would then fail on.
        StopStrayPostmaster(o.OldPgBin, o.DataDir);
        StopStrayPostmaster(o.NewPgBin, st.NewData);
        _runner.Run("sc.exe", new[] { "stop", o.ServiceName });
        // The result is ignored. The unwind presses on even if the service never reports STOPPED,
        // and a later move may then fail.
        WaitForServiceStopped(o.ServiceName);

        // Logs must be copied before TryDelete(NewData) below, which deletes their only copy.
        KeepLogs(st);
        // If the swap already moved the old directory away, put it back before discarding anything: the
        // upgraded copy is disposable, the original is not (REQ-7.3.1).
        if (st.Swapped)
        {
            _fs.MoveDirectory(o.DataDir, st.NewData);
            _fs.MoveDirectory(st.Backup, o.DataDir);
        }
        TryDelete(st.NewData);
        TryDelete(st.WorkDir);
        if (st.Repointed && st.OriginalBinPath.Length > 0)
        {
            _runner.Run("sc.exe", new[] { "config", o.ServiceName, "binPath=", st.OriginalBinPath });
        }
        // Start the service only if it was registered against the old cluster; one pointed at the new
        // binaries must not come up on a directory it was never rebuilt for.
        if (st.OriginalBinPath.Contains(Path.Combine(o.OldPgBin, "pg_ctl.exe"), StringComparison.OrdinalIgnoreCase))
        {
            _runner.Run("sc.exe", new[] { "start", o.ServiceName });
        }
    }

    /// <summary>
    /// pg_upgrade writes its logs inside the new data directory, and that directory is about to be
    /// discarded - so they are kept first, somewhere outside pgdata (REQ-7.3.1).
    /// </summary>
    private void KeepLogs(MajorState st)
    {
        if (st.Swapped)
        {
            // After the swap, UnwindMajor moves the rebuilt directory back to NewData and then
            // deletes it, so its logs are not kept.
            return; // the new directory was renamed into place, so its logs are inside pgdata.
        }
        var logDir = Path.Combine(st.NewData, "pg_upgrade_output.d");
        if (!_fs.DirectoryExists(logDir))
        {
            return;
        }
        try
        {
            TryDelete(st.LogsDir);
            _fs.CreateDirectory(st.LogsDir);
            // robocopy rather than a second recursive copy of our own.
            _runner.Run("robocopy.exe", new[] { logDir, st.LogsDir, "/E", "/R:1", "/W:1", "/NFL", "/NDL", "/NJH", "/NJS", "/NP" });
            _dataDirLock?.ApplyCredentialDir(st.LogsDir);
            Console.Error.WriteLine($"pg-provision: pg_upgrade's logs were kept at '{st.LogsDir}'.");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"pg-provision: could not keep the pg_upgrade logs: {ex.Message}");
        }
    }

    /// <summary>
    /// Restores the retained pre-upgrade cluster: swapping it back requires the rebuilt directory out of
    /// the way first, so both moves are accounted for. Never deletes the retained backup. Given the old
    /// binaries, the service is repointed to them and started.
    /// </summary>
    public int RollbackMajor(MajorRollbackOptions o)
    {
        var backup = string.IsNullOrWhiteSpace(o.BackupDir) ? o.DataDir + ".pre-upgrade" : o.BackupDir;
        var parked = o.DataDir + ".new";
        RecoverInterruptedSwap(o.DataDir, backup);
        if (!_fs.DirectoryExists(backup))
        {
            Console.WriteLine("pg-provision: upgrade-major-rollback: no retained pre-upgrade data; nothing to restore.");
            return 0;
        }
        var retainedMajor = ReadMajor(backup);
        var activeMajor = ReadMajor(o.DataDir);
        // Read BEFORE the destructive move below: restoring data is only sound if the cluster being
        // discarded is strictly newer than the one coming back. Restoring across the same major or
        // downgrading is refused outright.
        if (retainedMajor is null || activeMajor is null
            || !int.TryParse(retainedMajor, out var retainedInt)
            || !int.TryParse(activeMajor, out var activeInt)
            || activeInt <= retainedInt)
        {
            Console.Error.WriteLine($"pg-provision: upgrade-major-rollback: '{o.DataDir}' (PostgreSQL {activeMajor ?? "?"}) is not newer than '{backup}' (PostgreSQL {retainedMajor ?? "?"}); leaving both untouched.");
            return 1;
        }
        _runner.Run("sc.exe", new[] { "stop", o.ServiceName });
        WaitForServiceStopped(o.ServiceName);
        // The same park-then-restore order as the forward swap. A crash between these two moves is
        // what RecoverInterruptedSwap repairs on the next run.
        _fs.MoveDirectory(o.DataDir, parked);
        _fs.MoveDirectory(backup, o.DataDir);
        TryDelete(parked);
        // The service still runs the upgrade's binaries; it is put back on the restored cluster's own
        // and started.
        if (o.OldPgBin.Length > 0)
        {
            var binPath = RepointedBinPath(QueryBinPath(o.ServiceName), o.OldPgBin, o.DataDir, o.ServiceName);
            if (binPath is not null) _runner.Run("sc.exe", new[] { "config", o.ServiceName, "binPath=", binPath });
            _runner.Run("sc.exe", new[] { "start", o.ServiceName });
        }
        Console.WriteLine($"pg-provision: upgrade-major-rollback: PostgreSQL {retainedMajor} data restored to '{o.DataDir}'.");
        return 0;
    }

    /// <summary>
    /// A crash between the two swap moves leaves the cluster under the backup name with no pgdata; the
    /// backup name is then the only copy, so putting it back is the safe completion of that swap.
    /// </summary>
    private void RecoverInterruptedSwap(string dataDir, string backup)
    {
        // It acts only when DataDir is absent and the backup is present; in every other
        // combination nothing moves.
        if (_fs.DirectoryExists(dataDir) || !_fs.DirectoryExists(backup))
        {
            return;
        }
        Console.Error.WriteLine($"pg-provision: '{dataDir}' is missing but '{backup}' exists (an interrupted swap); restoring it.");
        _fs.MoveDirectory(backup, dataDir);
    }

    private void StopStrayPostmaster(string pgBin, string dataDir)
    {
        if (!_fs.FileExists(Path.Combine(dataDir, "postmaster.pid")))
        {
            return;
        }
        // Immediate mode skips the shutdown checkpoint. This only runs on directories that are
        // about to be restored or discarded.
        _runner.Run(Path.Combine(pgBin, "pg_ctl.exe"), new[] { "stop", "-D", dataDir, "-m", "immediate", "-w" });
    }

    /// <summary>The data directory's PG_VERSION, or null when the cluster cannot be identified.</summary>
    private string? ReadMajor(string dataDir)
    {
        var f = Path.Combine(dataDir, "PG_VERSION");
        if (!_fs.FileExists(f))
        {
            return null;
        }
        var v = _fs.ReadAllText(f).Trim();
        return v.Length == 0 ? null : v;
    }

    /// <summary>Asks the binaries what version of PostgreSQL they are, rather than trusting a directory name.</summary>
    private string? BinMajor(string pgBin)
    {
        var r = _runner.Run(Path.Combine(pgBin, "postgres.exe"), new[] { "-V" });
        var m = Regex.Match(r.Output ?? "", @"\(PostgreSQL\)\s+(\d+)");
        // This yields only the major digits: "postgres (PostgreSQL) 16.4" gives "16".
        return r.ExitCode == 0 && m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>The service's current binary path, exactly as SCM reports it.</summary>
    private string QueryBinPath(string service)
    {
        var m = Regex.Match(_runner.Run("sc.exe", new[] { "qc", service }).Output ?? "", @"BINARY_PATH_NAME\s*:\s*(.+)");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    /// <summary>
    /// Waits for SCM to report the service STOPPED before anything moves data.
    /// </summary>
    private bool WaitForServiceStopped(string service)
    {
        // This polls for at most 60 seconds at one-second intervals. A "FAILED" query output, as
        // for an unknown service, also counts as stopped.
        for (int wait = 0; wait < 60; wait++)
        {
            var q = _runner.Run("sc.exe", new[] { "query", service });
            var output = q.Output ?? "";
            // A STOPPED state, or a FAILED query, ends the wait.
            if (output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase)
                || output.Contains("FAILED", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            Thread.Sleep(1000);
        }
        return false;
    }

    /// <summary>
    /// Waits for SCM to report the service RUNNING; pg_ctl runservice reports that only once the server
    /// accepts connections.
    /// </summary>
    private bool WaitForServiceRunning(string service)
    {
        for (int wait = 0; wait < 60; wait++)
        {
            var output = _runner.Run("sc.exe", new[] { "query", service }).Output ?? "";
            if (output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase)
                || output.Contains("FAILED", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            Thread.Sleep(1000);
        }
        return false;
    }

    private void TryDelete(string path)
    {
        try
        {
            _fs.Delete(path);
        }
        catch (Exception ex)
        {
            // Best-effort housekeeping; a leftover scratch directory is harmless.
            Console.Error.WriteLine($"pg-provision: could not delete '{path}': {ex.Message} (left in place)");
        }
    }

    /// <summary>
    /// The command line the service runs after a major upgrade - the captured current one with only the
    /// executable swapped for the new <c>pg_ctl.exe</c> (REQ-7.3.1; REQ-7.2.5), or for the old one on
    /// rollback. A null or blank original (the service could not be queried), or one with an unterminated
    /// quote, is rebuilt from the server's own parameters; an original already pointing at the new
    /// <c>pg_ctl.exe</c> yields null, which tells the caller to leave the registration untouched.
    /// </summary>
    public static string? RepointedBinPath(string original, string newPgBin, string dataDir, string serviceName)
    {
        var newCtl = Path.Combine(newPgBin, "pg_ctl.exe");
        if (string.IsNullOrWhiteSpace(original))
        {
            return BuildBinPath(newPgBin, dataDir, serviceName);
        }
        string arguments;
        string exe;
        if (original.StartsWith('"'))
        {
            var end = original.IndexOf('"', 1);
            if (end < 0)
            {
                return BuildBinPath(newPgBin, dataDir, serviceName);
            }
            exe = original.Substring(1, end - 1);
            arguments = original.Substring(end + 1);
        }
        else
        {
            var space = original.IndexOf(' ');
            exe = space < 0 ? original : original.Substring(0, space);
            // arguments keeps its leading space, so the original arguments are appended unchanged.
            // "C:\pg15\bin\pg_ctl.exe runservice -N x" becomes "\"C:\pg16\bin\pg_ctl.exe\"
            // runservice -N x".
            arguments = space >= 0 ? original.Substring(space) : "";
        }
        // A live service already pointed at this exact executable needs no rewrite at all.
        if (string.Equals(exe, newCtl, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return "\"" + newCtl + "\"" + arguments;
    }

    /// <summary>
    /// The self-contained runservice registration both entry points install. The data directory is
    /// absolute, so a fixed command line is self-describing and matches the repair check (REQ-7.2.5).
    /// </summary>
    private static string BuildBinPath(string pgBin, string dataDir, string serviceName) =>
        $"\"{Path.Combine(pgBin, "pg_ctl.exe")}\" runservice -N \"{serviceName}\" -D \"{dataDir}\"";

    /// <summary>The control port the cluster listens on, for the post-upgrade SSPI re-check.</summary>
    private int ReadPort(string dataDir)
    {
        var conf = Path.Combine(dataDir, "postgresql.conf");
        if (!_fs.FileExists(conf))
        {
            return DefaultPort;
        }
        var m = Regex.Match(_fs.ReadAllText(conf), @"^\s*port\s*=\s*(\d+)", RegexOptions.Multiline);
        // The first uncommented "port =" line wins. A later override in the same file, or one in
        // an included file, is not seen.
        return m.Success ? int.Parse(m.Groups[1].Value) : DefaultPort;
    }

    private sealed class MajorState
    {
        public int Port;
        public bool Swapped;     // the old cluster has been renamed aside
        public bool Repointed;   // the service's binary path has been rebuilt
        public string OldMajor = "", NewMajor = "";
        public string NewData = "", Backup = "", WorkDir = "", LogsDir = "";
        public string Password = "", OriginalBinPath = "";
    }
}

/// <summary>A seam over the system so port and service checks are testable.</summary>
public interface ISystemProbe
{
    bool IsPortListening(int port);
    bool ServiceExists(string name);
}

/// <summary>
/// The locking seam <c>upgrade-major</c> needs: every path <c>pg_upgrade</c> produces gets the reviewed
/// ACL before it is used.
/// </summary>
public interface IDataDirLock
{
    /// <summary>Full ACL on a whole data directory (pgdata.new).</summary>
    void Apply(string dir);
    /// <summary>Credential ACL on one dedicated directory (the kept pg_upgrade logs).</summary>
    void ApplyCredentialDir(string dir);
    /// <summary>Entries for non-reviewed broad principals; empty means the directory is contained.</summary>
    System.Collections.Generic.IReadOnlyList<string> Verify(string dir);
}
