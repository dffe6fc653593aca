using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Maintenance;

namespace Syvanex.Autologon.Server.Cli;

/// <summary>
/// The <c>backup</c> and <c>restore</c> verbs of <c>Syvanex.Autologon.Server.exe</c>
/// (<c>backup</c>, <c>restore</c>).
/// </summary>
/// <remarks>
/// Both run on the Windows server only, from an elevated prompt. They delegate to the
/// PostgreSQL client tools (<c>pg_dump</c>, <c>pg_restore</c>) that ship in the install's
/// <c>PostgreSQL\bin</c> folder, locating them from the install path by default.
/// <para>
/// The database is dumped as-is, but some stored values and files are <i>machine-bound</i>
/// (DPAPI LocalMachine) and the restoring host cannot decrypt them. The backup therefore holds
/// their plaintext, and restore re-encrypts it on the new host. The whole archive is sealed
/// with a passphrase - <see cref="BackupContainer"/>.
/// </para>
/// <para>
/// Restore validates the backup's schema version against the migrations this build contains
/// before touching anything, so a backup from a newer release fails with a clear message
/// instead of half-restoring.
/// </para>
/// </remarks>
public static class BackupCommand
{
    /// <summary>The Windows service name.</summary>
    public const string ServiceName = "SyvanexAutologonServer";

    private const string DefaultPgBin =
        @"C:\Program Files\Syvanex\AutologonManager\PostgreSQL\bin";

    /// <summary>
    /// The PostgreSQL <c>bin</c> folder that sits under an installed server's own folder.
    /// Backup runs installed on the server it is backing up, so the sibling folder is the
    /// right answer - and unlike the fixed installer default, it holds when the bundle was
    /// installed to a different folder.
    /// </summary>
    internal static string DefaultPgBinFor(string baseDirectory)
    {
        string candidate = Path.GetFullPath(Path.Combine(baseDirectory, "..", "PostgreSQL", "bin"));
        // If the sibling folder is absent, the fixed installer path is used, even if it does not
        // exist either. RunPgAsync then reports the missing tool.
        return Directory.Exists(candidate) ? candidate : DefaultPgBin;
    }

    public static async Task<int> RunAsync(string[] args)
    {
        // ASPNETCORE_ENVIRONMENT takes precedence over DOTNET_ENVIRONMENT. The chosen name picks
        // the optional appsettings.{environment}.json, and environment variables override both
        // files.
        string environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                             ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                             ?? "Production";

        IConfigurationRoot config = new ConfigurationBuilder()
                                    .SetBasePath(AppContext.BaseDirectory)
                                    .AddJsonFile("appsettings.json", optional: true)
                                    .AddJsonFile($"appsettings.{environment}.json", optional: true)
                                    .AddEnvironmentVariables()
                                    .Build();

        try
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new BackupException("Backup and restore run on the Windows server only.");
            }

            WindowsPrincipal principal = new(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new BackupException(
                    "Run this from an elevated (Administrator) prompt on the server.");
            }

            // args[0] is read without a length check. Any first argument other than "backup", in
            // any case, runs restore.
            return args[0].Equals("backup", StringComparison.OrdinalIgnoreCase)
                ? await BackupAsync(args, config)
                : await RestoreAsync(args, config);
        }
        catch (Exception ex) when (ex is BackupException or CryptographicException
                                   or NpgsqlException or IOException or UnauthorizedAccessException)
        {
            await Console.Error.WriteLineAsync(
                $"{(args[0].Equals("backup", StringComparison.OrdinalIgnoreCase) ? "Backup" : "Restore")} failed: {ex.Message}");
            return 1;
        }
    }

    private static async Task<int> BackupAsync(string[] args, IConfiguration config)
    {
        string host = Environment.MachineName;
        string outFile = Arg(args, "--out")
                         ?? Path.Combine(
                             Environment.CurrentDirectory,
                             $"autologon-backup-{host}-{DateTime.Now:yyyyMMdd-HHmm}.skybak");
        string passphrase = ReadPassphrase(Arg(args, "--passphrase-file"), confirm: true);

        (string adminCs, string source) = BreakGlassCommand.ResolveConnectionString(config);
        Console.WriteLine($"Database: connecting with the {source}.");

        // The ordinal comparer keeps keys exact, which the prefix matching at restore depends on.
        Dictionary<string, byte[]> entries = new(StringComparer.Ordinal);

        // The PostgreSQL dump is the whole relational store.
        entries["db.dump"] = await PgDumpAsync(adminCs, PgBin(args), Path.GetTempPath());
        Console.WriteLine($"  database dump: {entries["db.dump"].Length / 1024:N0} KB");

        // The machine-bound values, decrypted to plaintext so they survive the move to a host
        // with a different key.
        List<SecretColumnValue> secrets = [];
        string lastMigration;
        await using (NpgsqlConnection conn = new(adminCs))
        {
            await conn.OpenAsync();
            foreach ((string table, string column) in MachineBoundSecrets.Columns)
            {
                // Without this check, the SELECT on a column this database lacks would fail the
                // whole backup.
                if (!await ColumnExistsAsync(conn, table, column))
                {
                    // A column shipped by a later migration than this database's.
                    continue;
                }

                await using NpgsqlCommand cmd = new(
                    $"SELECT \"Id\"::text, \"{column}\" FROM \"{table}\" WHERE \"{column}\" IS NOT NULL AND length(\"{column}\") > 0",
                    conn);
                await using NpgsqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    byte[] ciphertext = (byte[])r[1];
                    byte[] plain = Unprotect(ciphertext, $"{table}.{column} (Id {r.GetString(0)})");
                    secrets.Add(new SecretColumnValue(
                        table, column, r.GetString(0), Convert.ToBase64String(plain)));
                    // Only the byte array is cleared. Its Base64 string copy stays in the list
                    // until the process ends.
                    CryptographicOperations.ZeroMemory(plain);
                }
            }

            await using NpgsqlCommand migCmd = new(
                "SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\" ORDER BY \"MigrationId\" DESC LIMIT 1",
                conn);
            // EF Core migration ids begin with a timestamp, so a descending sort puts the newest
            // first. With no history rows the value is "", and restore then skips its schema
            // check.
            lastMigration = (string?)await migCmd.ExecuteScalarAsync() ?? "";
        }

        entries["secrets.json"] = BackupContainer.Json(secrets);
        Console.WriteLine($"  machine-bound secret values: {secrets.Count}");

        List<string> secretBackedUp = [];
        string? caThumb = null;
        foreach ((string contentType, string relative, string[] files) in MachineBoundSecrets.Files)
        {
            string dir = MachineBoundSecrets.ResolveDir(config, contentType, relative);
            foreach (string file in files)
            {
                string path = Path.Combine(dir, file);
                if (!File.Exists(path))
                {
                    continue;
                }

                // Each file is decrypted here, so a file written on another machine stops the
                // backup with its path named.
                byte[] plain = Unprotect(await File.ReadAllBytesAsync(path), path);
                entries[$"secret-files/{contentType}/{file}"] = plain;
                secretBackedUp.Add($"{contentType}/{file}");

                // Only ca.dpapi feeds the thumbprint. If it is missing from every folder, caThumb
                // stays null and the backup is refused below.
                if (file == "ca.dpapi")
                {
                    using X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(
                        plain, null, X509KeyStorageFlags.EphemeralKeySet);
                    // SHA-256 of the certificate's DER bytes as 64 lowercase hex characters. This
                    // is the value printed here and again at restore for comparison.
                    caThumb = Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant();
                }
            }
        }

        if (caThumb is null)
        {
            throw new BackupException(
                "No internal CA (ca.dpapi) found - a backup without it cannot restore the fleet. " +
                "Check Pki:DataDir.");
        }

        List<string> plainBackedUp = [];
        foreach ((string contentType, string relative, string[] files) in MachineBoundSecrets.PlainFiles)
        {
            string dir = MachineBoundSecrets.ResolveDir(config, contentType, relative);
            foreach (string file in files)
            {
                string path = Path.Combine(dir, file);
                if (!File.Exists(path))
                {
                    continue;
                }

                // Plain files are copied byte for byte and need no re-encryption at restore.
                entries[$"plain-files/{contentType}/{file}"] = await File.ReadAllBytesAsync(path);
                plainBackedUp.Add($"{contentType}/{file}");
            }
        }

        Console.WriteLine("  machine-bound files: " + string.Join(", ", secretBackedUp));

        BackupManifest manifest = new(
            1,
            ProductVersion(),
            DateTimeOffset.UtcNow,
            host,
            caThumb,
            lastMigration,
            secrets.Count,
            secretBackedUp,
            plainBackedUp);
        entries["manifest.json"] = BackupContainer.Json(manifest);

        byte[] sealedBytes = BackupContainer.Seal(entries, passphrase, BackupContainer.Iterations);

        // The plaintext secrets leave memory here.
        foreach (string key in entries.Keys.Where(k => k.StartsWith("secret-files/")).ToList())
        {
            CryptographicOperations.ZeroMemory(entries[key]);
        }

        await File.WriteAllBytesAsync(outFile, sealedBytes);
        Console.WriteLine();
        Console.WriteLine($"Backup written: {outFile} ({sealedBytes.Length / 1024:N0} KB)");
        Console.WriteLine($"  internal CA SHA256 {caThumb}");
        Console.WriteLine("This file contains the internal CA private key and every stored credential, protected only by");
        Console.WriteLine("the passphrase. Keep it off this server, and keep the passphrase separately.");
        return 0;
    }

    private static async Task<int> RestoreAsync(string[] args, IConfiguration config)
    {
        string inFile = Arg(args, "--in")
                        ?? throw new BackupException(
                            "Usage: restore --in <file.skybak> [--passphrase-file f] [--pg-bin dir] [--yes]");
        if (!File.Exists(inFile))
        {
            throw new BackupException($"Backup file not found: {inFile}");
        }

        string passphrase = ReadPassphrase(Arg(args, "--passphrase-file"), confirm: false);
        byte[] blob = await File.ReadAllBytesAsync(inFile);
        Dictionary<string, byte[]> entries = BackupContainer.Open(blob, passphrase);

        BackupManifest manifest = BackupContainer.FromJson<BackupManifest>(entries["manifest.json"]);
        Console.WriteLine(
            $"Backup of {manifest.SourceHost}, taken {manifest.CreatedUtc:u} by version {manifest.ProductVersion}.");
        Console.WriteLine(
            $"  internal CA SHA256 {manifest.CaThumbprintSha256}; " +
            $"{manifest.SecretColumnValues} secret values; " +
            $"files: {string.Join(", ", manifest.SecretFiles.Concat(manifest.PlainFiles))}");

        (string adminCs, string source) = BreakGlassCommand.ResolveConnectionString(config);
        string appCs = config.GetConnectionString("Default")
                       ?? "Host=localhost;Port=5432;Database=autologon;Username=autologon";
        // The role that owns the recreated database and the restored objects comes from the
        // application's connection string, not the admin one.
        string appRole = new NpgsqlConnectionStringBuilder(appCs).Username ?? "autologon";

        // Refuse a backup from a newer release whose schema this build does not know.
        await using (AutologonDbContext probe = new(
                         new DbContextOptionsBuilder<AutologonDbContext>().UseNpgsql(adminCs).Options))
        {
            HashSet<string> known = probe.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
            // An empty LastMigration means the source database had no recorded migrations. That
            // case passes this check.
            if (manifest.LastMigration.Length > 0 && !known.Contains(manifest.LastMigration))
            {
                throw new BackupException(
                    $"The backup comes from a newer version ({manifest.ProductVersion}, schema {manifest.LastMigration}). " +
                    "Install that version (or newer) first, then restore.");
            }
        }

        // The service must be stopped while its database and keys are replaced.
        try
        {
            using ServiceController svc = new(ServiceName);
            // ServiceController throws InvalidOperationException from Status when no such service
            // exists, and the catch below treats that as already stopped.
            if (svc.Status != ServiceControllerStatus.Stopped)
            {
                throw new BackupException(
                    $"Stop the server first: Stop-Service {ServiceName}  (restore replaces its database and keys).");
            }
        }
        catch (InvalidOperationException)
        {
            // Service not installed - nothing to stop.
        }

        // --yes is matched anywhere in args and skips the typed confirmation. The comparison is
        // exact, so "restore" in lower case cancels.
        if (!args.Contains("--yes"))
        {
            Console.Write("This REPLACES this server's database, internal CA and licence with the backup's. Type RESTORE to continue: ");
            if (!string.Equals(Console.ReadLine()?.Trim(), "RESTORE", StringComparison.Ordinal))
            {
                throw new BackupException("Cancelled.");
            }
        }

        string pgBin = PgBin(args);

        // Park the current machine-bound state before overwriting it - cheap insurance against a
        // backup that turns out not to be the one wanted.
        string pkiDir = MachineBoundSecrets.ResolveDir(config, "Pki:DataDir", "pki-data");
        // TrimEnd makes GetDirectoryName return the parent of the PKI folder and not the folder
        // itself. For example, "C:\x\pki-data\" gives "C:\x". Seconds in the name keep two
        // restores in the same minute apart.
        string safety = Path.Combine(
            Path.GetDirectoryName(pkiDir.TrimEnd('\\'))!,
            $"pre-restore-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(safety);
        Console.WriteLine($"Database: connecting with the {source}.");

        try
        {
            // A dump of the current database can fail if its source is unreachable right now -
            // there is then nothing to save, and that is not a reason to block the restore.
            string currentDump = Path.Combine(safety, "database-before-restore.dump");
            // A failed pg_dump surfaces as BackupException, which the catch turns into a note.
            // Other exceptions still stop the restore.
            byte[] dump = await PgDumpAsync(adminCs, pgBin, safety);
            await File.WriteAllBytesAsync(currentDump, dump);
        }
        catch (BackupException ex)
        {
            Console.WriteLine($"  (no safety dump of the current database: {ex.Message})");
        }

        foreach ((string contentType, string relative, string[] files) in
                 MachineBoundSecrets.Files.Concat(MachineBoundSecrets.PlainFiles))
        {
            string dir = MachineBoundSecrets.ResolveDir(config, contentType, relative);
            foreach (string file in files)
            {
                string current = Path.Combine(dir, file);
                if (File.Exists(current))
                {
                    // ':' is not valid in a Windows file name. "Pki:DataDir" plus "ca.dpapi" is
                    // saved as "Pki_DataDir_ca.dpapi".
                    File.Copy(current, Path.Combine(safety, contentType.Replace(':', '_') + "_" + file), overwrite: true);
                }
            }
        }

        Console.WriteLine($"  previous state saved to {safety}");

        // Database first.
        await RestoreDatabaseAsync(adminCs, appRole, pgBin, entries["db.dump"]);
        Console.WriteLine("  database restored");

        // Re-encrypt the machine-bound values for THIS host.
        List<SecretColumnValue> secrets = BackupContainer.FromJson<List<SecretColumnValue>>(entries["secrets.json"]);
        int updated = 0;
        await using (NpgsqlConnection conn = new(adminCs))
        {
            await conn.OpenAsync();
            foreach (SecretColumnValue sc in secrets)
            {
                byte[] plain = Convert.FromBase64String(sc.PlainBase64);
                await using NpgsqlCommand cmd = new(
                    $"UPDATE \"{sc.Table.Replace("\"", "\"\"")}\" SET \"{sc.Column.Replace("\"", "\"\"")}\" = @v WHERE \"Id\"::text = @id", conn);
                cmd.Parameters.AddWithValue("v", ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine));
                cmd.Parameters.AddWithValue("id", sc.Id);
                // ExecuteNonQueryAsync returns the rows affected. A value whose Id is absent from
                // the restored database adds 0, which the count check below catches.
                updated += await cmd.ExecuteNonQueryAsync();
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        Console.WriteLine($"  secret values re-encrypted for this host: {updated}/{secrets.Count}");
        // The check runs after all updates. Values that did match are already re-encrypted when
        // this throws.
        if (updated != secrets.Count)
        {
            throw new BackupException(
                $"Only {updated} of {secrets.Count} secret values could be re-encrypted. The database may not match the backup.");
        }

        // Machine-bound files: clear this host's current ones, then write the backup's,
        // re-encrypting the secret ones for this host.
        foreach ((string contentType, string relative, string[] files) in
                 MachineBoundSecrets.Files.Concat(MachineBoundSecrets.PlainFiles))
        {
            string dir = MachineBoundSecrets.ResolveDir(config, contentType, relative);
            foreach (string file in files)
            {
                string path = Path.Combine(dir, file);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        foreach (string key in entries.Keys.Where(k =>
                     k.StartsWith("secret-files/") || k.StartsWith("plain-files/")))
        {
            // A limit of 3 keeps the file name whole. For example,
            // "secret-files/Pki:DataDir/ca.dpapi" splits into "secret-files", "Pki:DataDir" and
            // "ca.dpapi". This relies on content types holding no '/'.
            string[] parts = key.Split('/', 3);
            string contentType = parts[1];
            // First throws if the archive names a content type that this build's tables do not
            // list. Such an entry stops the restore instead of being written to a guessed folder.
            string relative = MachineBoundSecrets.Files.Concat(MachineBoundSecrets.PlainFiles)
                .First(x => x.Item1 == contentType).Item2;
            string dir = MachineBoundSecrets.ResolveDir(config, contentType, relative);
            Directory.CreateDirectory(dir);

            // Only secret-files entries are encrypted for this machine. Plain-files entries are
            // written back unchanged.
            byte[] content = parts[0] == "secret-files"
                ? ProtectedData.Protect(entries[key], null, DataProtectionScope.LocalMachine)
                : entries[key];
            await File.WriteAllBytesAsync(Path.Combine(dir, parts[2]), content);
        }

        Console.WriteLine("  files written: " + string.Join(", ", manifest.SecretFiles.Concat(manifest.PlainFiles)));

        Console.WriteLine();
        Console.WriteLine("Restore complete. Next:");
        Console.WriteLine($"  1. Make sure the name agents connect to ({manifest.SourceHost}'s server address) resolves to THIS host.");
        Console.WriteLine($"  2. Start-Service {ServiceName}  - schema upgrades, if any, apply on start.");
        Console.WriteLine("  3. Agents reconnect on their next poll with no re-enrolment (same internal CA).");
        return 0;
    }

    /// <summary>
    /// Restores the dump into the database. When the connecting role is a superuser, the
    /// database is dropped and recreated first; otherwise <c>pg_restore --clean</c> replaces
    /// the existing objects.
    /// </summary>
    private static async Task RestoreDatabaseAsync(string adminCs, string appRole, string pgBin, byte[] dump)
    {
        NpgsqlConnectionStringBuilder target = new(adminCs);
        string dbName = target.Database ?? "autologon";
        string dumpFile = Path.Combine(Path.GetTempPath(), $"skyr-restore-{Guid.NewGuid():N}.dump");
        // pg_restore reads from a file, so the dump is written to a uniquely named temp file. The
        // finally removes it whether the restore succeeds or not.
        await File.WriteAllBytesAsync(dumpFile, dump);
        try
        {
            bool isSuperuser;
            await using (NpgsqlConnection conn = new(adminCs))
            {
                await conn.OpenAsync();
                await using NpgsqlCommand superuserQuery = new("SELECT rolsuper FROM pg_roles WHERE rolname = current_user", conn);
                object? isSuper = await superuserQuery.ExecuteScalarAsync();
                // The "is true" test treats a null result, when no matching role row exists, the
                // same as a non-superuser. Those cases take the pg_restore --clean path.
                isSuperuser = isSuper is true;
            }

            if (isSuperuser)
            {
                // Database-level maintenance runs on the postgres database, not the one being dropped.
                NpgsqlConnectionStringBuilder adminDb = new(adminCs) { Database = "postgres", Pooling = false };
                await using (NpgsqlConnection conn = new(adminDb.ConnectionString))
                {
                    await conn.OpenAsync();

                    // A database cannot be dropped while anything is connected to it.
                    string[] ddl =
                    [
                        $"SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = '{dbName.Replace("'", "''")}' AND pid <> pg_backend_pid()",
                        $"DROP DATABASE IF EXISTS \"{dbName.Replace("\"", "\"\"")}\"",
                        $"CREATE DATABASE \"{dbName.Replace("\"", "\"\"")}\" OWNER \"{appRole.Replace("\"", "\"\"")}\""
                    ];
                    foreach (string sql in ddl)
                    {
                        await using NpgsqlCommand cmd = new(sql, conn);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                // Owner and ACLs are dropped; the restored objects belong to the application role.
                await RunPgAsync(pgBin, "pg_restore",
                    target, ["--no-owner", "--no-privileges", $"--role={appRole}", "--exit-on-error", "-d", dbName, dumpFile]);

                // Stale pooled connections would still point at the dropped database.
                NpgsqlConnection.ClearAllPools();
            }
            else
            {
                await RunPgAsync(pgBin, "pg_restore",
                    target, ["--clean", "--if-exists", "--no-owner", "--no-privileges", "--exit-on-error", "-d", dbName, dumpFile]);
            }
        }
        finally
        {
            File.Delete(dumpFile);
        }
    }

    /// <summary>
    /// Produces a custom-format dump of the database at <paramref name="adminCs"/> via
    /// <c>pg_dump</c>, and returns its bytes.
    /// </summary>
    private static async Task<byte[]> PgDumpAsync(string adminCs, string pgBin, string tempDir)
    {
        NpgsqlConnectionStringBuilder target = new(adminCs);
        string tmp = Path.Combine(tempDir, $"skyr-backup-{Guid.NewGuid():N}.dump");
        try
        {
            // Custom format (-Fc), which pg_restore reads.
            await RunPgAsync(pgBin, "pg_dump", target, ["-Fc", "-d", target.Database ?? "", "-f", tmp]);
            return await File.ReadAllBytesAsync(tmp);
        }
        finally
        {
            // The temp file may not exist if pg_dump failed before creating it.
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
        }
    }

    /// <summary>Runs a PostgreSQL client tool with the connection's password in its environment.</summary>
    private static async Task RunPgAsync(
        string pgBin, string tool, NpgsqlConnectionStringBuilder target, IEnumerable<string> arguments)
    {
        string exe = Path.Combine(pgBin, tool + ".exe");
        if (!File.Exists(exe))
        {
            throw new BackupException($"{tool}.exe not found in {pgBin} - pass --pg-bin <PostgreSQL bin folder>.");
        }

        ProcessStartInfo psi = new(exe)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Each value is passed as its own argument, so none of them can alter the command line.
        foreach (string argument in new[] { "-h", target.Host ?? "", "-p", target.Port.ToString(), "-U", target.Username ?? "" }
                     .Concat(arguments))
        {
            psi.ArgumentList.Add(argument);
        }

        // The password travels in PGPASSWORD rather than on a command line visible to other processes.
        if (!string.IsNullOrEmpty(target.Password))
        {
            psi.Environment["PGPASSWORD"] = target.Password;
        }

        using Process p = Process.Start(psi)!;
        // Reading stderr starts before stdout is drained so that neither pipe can fill up and
        // stall the child process. Reading the two streams one after the other could hang on a
        // tool that writes a lot to the stream not being read.
        Task<string> errTask = p.StandardError.ReadToEndAsync();
        await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        string err = await errTask;

        if (p.ExitCode != 0)
        {
            throw new BackupException($"{tool} failed (exit {p.ExitCode}): {err.Trim()}");
        }
    }

    private static async Task<bool> ColumnExistsAsync(NpgsqlConnection conn, string table, string column)
    {
        await using NpgsqlCommand cmd = new(
            "SELECT 1 FROM information_schema.columns WHERE table_schema = 'public' AND table_name = @t AND column_name = @c", conn);
        cmd.Parameters.AddWithValue("t", table);
        cmd.Parameters.AddWithValue("c", column);
        return await cmd.ExecuteScalarAsync() is not null;
    }

    /// <summary>
    /// Unprotects a machine-bound value for the snapshot, or fails naming the value - a backup
    /// that silently omitted a value would restore into a fleet that cannot come back.
    /// </summary>
    private static byte[] Unprotect(byte[] data, string what)
    {
        try
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            throw new BackupException(
                $"Cannot decrypt {what} on this host - it was written on another machine. " +
                "Back up from the server that owns this data.");
        }
    }

    /// <summary>
    /// Where <c>pg_dump</c>/<c>pg_restore</c> live. An explicit <c>--pg-bin</c> wins; otherwise
    /// the install's own <c>PostgreSQL\bin</c> under the application directory.
    /// </summary>
    private static string PgBin(string[] args) => Arg(args, "--pg-bin") ?? DefaultPgBinFor(AppContext.BaseDirectory);

    private static string? Arg(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // A flag given as the last argument, with no value after it, counts as absent.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    /// <summary>
    /// The version recorded in the archive. Prefers the informational version (carries the
    /// release tag) and falls back to the assembly version.
    /// </summary>
    private static string ProductVersion()
    {
        string? informational = typeof(BackupCommand).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return informational ?? (typeof(BackupCommand).Assembly.GetName().Version?.ToString() ?? "unknown");
    }

    /// <summary>Reads the passphrase from a file or the console.</summary>
    private static string ReadPassphrase(string? file, bool confirm)
    {
        if (file is not null)
        {
            if (!File.Exists(file))
            {
                throw new BackupException($"Passphrase file not found: {file}");
            }

            // Tolerate a trailing newline so the file can be produced with plain text editors,
            // but not leading or interior whitespace - that would make the wrong passphrase.
            string filePassphrase = File.ReadAllText(file).TrimEnd('\r', '\n');
            BackupContainer.CheckPassphrase(filePassphrase);
            return filePassphrase;
        }

        string passphrase = Prompt("Backup passphrase: ");
        BackupContainer.CheckPassphrase(passphrase);
        // The repeat is asked only when creating a backup. Restore takes a single entry, since a
        // wrong one fails when the archive is opened.
        if (confirm && Prompt("Repeat passphrase: ") != passphrase)
        {
            throw new BackupException("The passphrases do not match.");
        }

        return passphrase;
    }

    /// <summary>Reads a line from the console without echoing it.</summary>
    private static string Prompt(string label)
    {
        Console.Write(label);
        System.Text.StringBuilder sb = new();
        while (true)
        {
            ConsoleKeyInfo key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                return sb.ToString();
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                if (sb.Length > 0)
                {
                    sb.Length--;
                }

                continue;
            }

            // Every other key, including other control keys, appends its KeyChar. Backspace on an
            // empty buffer does nothing.
            sb.Append(key.KeyChar);
        }
    }
}
