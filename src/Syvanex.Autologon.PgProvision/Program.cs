using System;
using System.Collections.Generic;
using Syvanex.Autologon.PgProvision;

static int Run(string[] args)
{
    try
    {
        // Missing required options surface as KeyNotFoundException, and bad numbers as
        // FormatException; both are reported by the catch below with exit code 1.
        var cmd = CommandLine.Parse(args);
        switch (cmd.Verb)
        {
            case "provision":
            {
                var runner = new ProcessRunner();
                var probe = new SystemProbe();
                var fs = new RealFileSystem();
                var locks = new DataDirLock(runner);
                var provisioner = new Provisioner(runner, probe, fs, locks);
                return provisioner.Provision(new ProvisionOptions(
                    PgBin: cmd.Options["pgbin"],
                    DataDir: cmd.Options["data"],
                    Port: int.Parse(cmd.Options["port"]),
                    Role: cmd.Options.GetValueOrDefault("role", "autologon"),
                    Db: cmd.Options.GetValueOrDefault("db", "autologon"),
                    AdminFile: cmd.Options["admin-file"],
                    ServiceName: cmd.Options.GetValueOrDefault("service", "SyvanexAutologonPg")));
            }
            case "check":
            {
                // Conflict preflight only: no cluster creation, no writes.
                var port = int.Parse(cmd.Options["port"]);
                var serviceName = cmd.Options.GetValueOrDefault("service", "SyvanexAutologonPg");
                var check = new ConflictChecker(new SystemProbe()).Check(port, serviceName);
                if (check.Ok) { Console.WriteLine($"pg-provision check: port {port} and service '{serviceName}' are free."); return 0; }
                Console.Error.WriteLine("pg-provision check: " + check.Reason);
                return 1;
            }
            case "upgrade-minor":
            {
                // A minor upgrade passes no DataDirLock, so it does not re-lock any folders.
                var up = new Upgrader(new ProcessRunner(), new SystemProbe(), new RealFileSystem(), dataDirLock: null);
                return up.UpgradeMinor(new MinorUpgradeOptions(
                    PgBin: cmd.Options["pgbin"],
                    DataDir: cmd.Options["data"],
                    Role: cmd.Options.TryGetValue("role", out var role) ? role : "autologon",
                    ServiceName: cmd.Options.TryGetValue("service", out var serviceName) ? serviceName : "SyvanexAutologonPg"));
            }
            case "upgrade-major":
            {
                // A major upgrade gets a DataDirLock so the new data directory can be locked
                // again.
                var up = new Upgrader(new ProcessRunner(), new SystemProbe(), new RealFileSystem(), new DataDirLock(new ProcessRunner()));
                return up.UpgradeMajor(new MajorUpgradeOptions(
                    OldPgBin: cmd.Options["old-pgbin"],
                    NewPgBin: cmd.Options["new-pgbin"],
                    DataDir: cmd.Options["data"],
                    Role: cmd.Options.TryGetValue("role", out var role) ? role : "autologon",
                    ServiceName: cmd.Options.TryGetValue("service", out var serviceName) ? serviceName : "SyvanexAutologonPg",
                    BackupDir: cmd.Options.GetValueOrDefault("backup", ""),
                    AdminFile: cmd.Options["admin-file"],
                    Db: cmd.Options.GetValueOrDefault("db", "autologon")));
            }
            case "upgrade-major-rollback":
            {
                var up = new Upgrader(new ProcessRunner(), new SystemProbe(), new RealFileSystem(), dataDirLock: null);
                return up.RollbackMajor(new MajorRollbackOptions(
                    DataDir: cmd.Options["data"],
                    ServiceName: cmd.Options.GetValueOrDefault("service", "SyvanexAutologonPg"),
                    BackupDir: cmd.Options.GetValueOrDefault("backup", ""),
                    OldPgBin: cmd.Options.GetValueOrDefault("old-pgbin", "")));
            }
            case "uninstall":
            {
                var uninstallOptions = new UninstallOptions(
                    DataDir: cmd.Options["data"],
                    AdminFile: cmd.Options.GetValueOrDefault("admin-file", ""),
                    ServiceName: cmd.Options.GetValueOrDefault("service", "SyvanexAutologonPg"),
                    Purge: bool.Parse(cmd.Options.GetValueOrDefault("purge", "false")));
                return new Uninstaller(new ProcessRunner(), new SystemProbe(), new RealFileSystem()).Uninstall(uninstallOptions);
            }
            // An empty verb means no arguments were given, so the usage text is printed.
            case "":
                Console.Error.WriteLine("Usage: pg-provision <provision|check|upgrade-minor|upgrade-major|upgrade-major-rollback|uninstall> [--key value ...]");
                Console.Error.WriteLine("  check --port <n> [--service <name>]");
                Console.Error.WriteLine("  upgrade-minor --pgbin <dir> --data <dir> [--role autologon] [--service SyvanexAutologonPg]");
                Console.Error.WriteLine("  upgrade-major --old-pgbin <dir> --new-pgbin <dir> --data <dir> --admin-file <file> [--role] [--db] [--service] [--backup <dir>]");
                Console.Error.WriteLine("  upgrade-major-rollback --data <dir> [--service <name>] [--backup <dir>] [--old-pgbin <dir>]");
                Console.Error.WriteLine("  uninstall --data <dir> [--admin-file <file>] [--service <name>] [--purge true]");
                return 1;
            default:
                // Exit code 2 tells an unknown verb apart from a failed operation, which returns
                // 1.
                Console.Error.WriteLine($"pg-provision: verb '{cmd.Verb}' is not implemented yet.");
                return 2;
        }
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine("pg-provision: " + ex.Message);
        return 1;
    }
}

return Run(args);
