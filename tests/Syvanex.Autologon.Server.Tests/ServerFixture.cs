// ServerFixture: starts the REAL built server as a process (`dotnet Syvanex.Autologon.Server.dll`, from the
// server project's own output folder) for server tests.
//
//  * Database: a new, uniquely named PostgreSQL database on localhost:5432 (role autologon/autologon). By
//    default the fixture applies the server's own InitialCreate migration to it and stores a ServerSettings
//    row with free HTTP/HTTPS ports (the console ports come only from stored settings, as an operator sets
//    them on Settings → Server); the server then seeds the rest on start. With emptyDatabase: true the
//    server creates the schema itself, and its HTTP port is then the stored default, 80 (so only one such
//    server at a time: put such tests in the non-parallel "Port80" collection).
//  * Ports: free loopback ports for every listener (Agent:Port, Agent:EnrollPort, Admin:Port via
//    environment variables; HTTP/HTTPS via that settings row, or Console:Port when the database is empty).
//  * Known secrets: the admin API token (Admin:Token, seeded on first start) and the bootstrap admin
//    "admin"'s password (Authentication:LocalBootstrapPassword).
//  * Data folders (Pki, License, Branding) in a temp folder of its own.
//  * Dispose kills the process tree, drops the database and deletes the temp folder.
//
// Use as IClassFixture<ServerFixture>, or `await ServerFixture.StartAsync(env, emptyDatabase)` for a server
// with extra settings (environment variables, e.g. ["Pki__AutoRotation"] = "false"); dispose it yourself.
// Members: ports and base URIs (HttpUri, HttpsUri, AgentUri, EnrollUri, AdminUri), AdminToken, AdminUpn,
// AdminPassword, CreateClient / CreateAdminClient, NewDbContext, ExecuteSqlAsync / ScalarAsync, RunCliAsync
// (server CLI verbs), StdOut / StdErr / WaitForOutputAsync, Environment + RestartAsync, StopAsync.
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Tests;

public sealed class ServerFixture : IAsyncLifetime, IAsyncDisposable
{
    public const string PgBase = "Host=localhost;Port=5432;Username=autologon;Password=autologon";
    public const string AdminUpn = "admin";

    private readonly Dictionary<string, string?> _extraEnv;
    private readonly bool _emptyDatabase;
    private readonly StringBuilder _stdout = new(), _stderr = new();
    private Process? _process;

    public ServerFixture() : this(null, false) { }

    private ServerFixture(IDictionary<string, string?>? environment, bool emptyDatabase)
    {
        _extraEnv = new(environment ?? new Dictionary<string, string?>());
        _emptyDatabase = emptyDatabase;
        var id = Guid.NewGuid().ToString("N")[..12];
        DatabaseName = "autologon_test_" + id;
        ConnectionString = $"{PgBase};Database={DatabaseName}";
        DataDirectory = Path.Combine(Path.GetTempPath(), "autologon-server-test-" + id);
        var ports = FreePorts(6);
        (HttpPort, HttpsPort, AgentPort, EnrollPort, AdminPort) = (ports[0], ports[1], ports[2], ports[3], ports[4]);
    }

    /// <summary>Extra environment variables for the server process; change them and RestartAsync to apply.</summary>
    public IDictionary<string, string?> Environment => _extraEnv;

    public string DatabaseName { get; }
    public string ConnectionString { get; }
    public string DataDirectory { get; }
    public int HttpPort { get; }
    public int HttpsPort { get; }
    public int AgentPort { get; }
    public int EnrollPort { get; }
    public int AdminPort { get; }
    public Uri HttpUri => new($"http://127.0.0.1:{HttpPort}/");
    public Uri HttpsUri => new($"https://127.0.0.1:{HttpsPort}/");
    public Uri AgentUri => new($"https://127.0.0.1:{AgentPort}/");
    public Uri EnrollUri => new($"https://127.0.0.1:{EnrollPort}/");
    public Uri AdminUri => new($"http://127.0.0.1:{AdminPort}/");
    public string AdminToken { get; } = "test-admin-token-" + Guid.NewGuid().ToString("N");
    public string AdminPassword { get; } = "Bootstrap-Pass-" + Guid.NewGuid().ToString("N")[..8] + "1!";

    /// <summary>Folder of the built server (Syvanex.Autologon.Server.dll, appsettings.json).</summary>
    public static string ServerDirectory { get; } = FindServerDirectory();

    public string StdOut { get { lock (_stdout) return _stdout.ToString(); } }
    public string StdErr { get { lock (_stderr) return _stderr.ToString(); } }

    public static async Task<ServerFixture> StartAsync(IDictionary<string, string?>? environment = null, bool emptyDatabase = false)
    {
        var f = new ServerFixture(environment, emptyDatabase);
        try { await f.InitializeAsync(); }
        catch { await f.DisposeAsync(); throw; }
        return f;
    }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(DataDirectory);
        if (_emptyDatabase)
        {
            if (!PortIsFree(80))
                throw new InvalidOperationException("emptyDatabase: the server binds the stored default HTTP port 80, which is in use.");
            await using var conn = new NpgsqlConnection(PgBase + ";Database=postgres");
            await conn.OpenAsync();
            await new NpgsqlCommand($"CREATE DATABASE \"{DatabaseName}\"", conn).ExecuteNonQueryAsync();
        }
        else
        {
            await using var db = NewDbContext();
            await db.Database.MigrateAsync();
            db.ServerSettings.Add(new ServerSettings { Id = ServerSettings.SingletonId, HttpPort = HttpPort, HttpsPort = HttpsPort });
            await db.SaveChangesAsync();
        }
        await StartProcessAsync();
    }

    /// <summary>Stops the server and starts it again on the same database and ports.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartProcessAsync();
    }

    public async Task StopAsync()
    {
        if (_process is null) return;
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
        _process = null;
    }

    public async Task DisposeAsync()
    {
        await StopAsync();
        NpgsqlConnection.ClearAllPools();
        await using (var conn = new NpgsqlConnection(PgBase + ";Database=postgres"))
        {
            await conn.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{DatabaseName}\" WITH (FORCE)", conn).ExecuteNonQueryAsync();
        }
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { }
    }

    ValueTask IAsyncDisposable.DisposeAsync() => new(DisposeAsync());

    /// <summary>An HttpClient that accepts the server's self-signed certificates (optionally presenting a client
    /// certificate) and does not follow redirects. Base address defaults to the admin port.</summary>
    public HttpClient CreateClient(Uri? baseAddress = null, X509Certificate2? clientCertificate = null)
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
            AllowAutoRedirect = false,
        };
        if (clientCertificate is not null) handler.ClientCertificates.Add(clientCertificate);
        return new HttpClient(handler) { BaseAddress = baseAddress ?? AdminUri, Timeout = TimeSpan.FromSeconds(100) };
    }

    /// <summary>A client for /api/admin with the X-Admin-Token header set.</summary>
    public HttpClient CreateAdminClient()
    {
        var client = CreateClient(AdminUri);
        client.DefaultRequestHeaders.Add("X-Admin-Token", AdminToken);
        return client;
    }

    /// <summary>An EF context on the server's database, for in-process service tests.</summary>
    public AutologonDbContext NewDbContext()
        => new(new DbContextOptionsBuilder<AutologonDbContext>().UseNpgsql(ConnectionString).Options);

    /// <summary>Runs SQL on the server's database; values go in as @p0, @p1, ...</summary>
    public async Task<int> ExecuteSqlAsync(string sql, params object[] values)
    {
        await using var conn = new NpgsqlConnection(ConnectionString);
        await conn.OpenAsync();
        return await Command(sql, conn, values).ExecuteNonQueryAsync();
    }

    /// <summary>First column of the first row, or default.</summary>
    public async Task<T?> ScalarAsync<T>(string sql, params object[] values)
    {
        await using var conn = new NpgsqlConnection(ConnectionString);
        await conn.OpenAsync();
        var result = await Command(sql, conn, values).ExecuteScalarAsync();
        return result is null or DBNull ? default : (T)result;
    }

    /// <summary>Runs a CLI verb of the server (e.g. "break-glass", "--upn", "admin") with the server's
    /// environment, bounded to one minute.</summary>
    public async Task<(int ExitCode, string StdOut, string StdErr)> RunCliAsync(params string[] args)
    {
        using var p = Process.Start(StartInfo(args))!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { p.Kill(entireProcessTree: true); throw new TimeoutException("CLI did not finish: " + string.Join(' ', args)); }
        return (p.ExitCode, await stdout, await stderr);
    }

    /// <summary>Waits until the server's stdout contains <paramref name="text"/>.</summary>
    public async Task WaitForOutputAsync(string text, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (!StdOut.Contains(text, StringComparison.Ordinal))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException($"'{text}' not seen in server output:\n{StdOut}\n{StdErr}");
            await Task.Delay(200);
        }
    }

    private async Task StartProcessAsync()
    {
        lock (_stdout) _stdout.Clear();
        lock (_stderr) _stderr.Clear();
        var p = new Process { StartInfo = StartInfo([]), EnableRaisingEvents = true };
        p.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_stdout) _stdout.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_stderr) _stderr.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _process = p;

        using var http = CreateClient(AdminUri);
        // Generous: a first start generates RSA-4096 CA keys, slow when many servers start at once.
        var until = DateTime.UtcNow.AddSeconds(180);
        while (true)
        {
            if (p.HasExited) throw new InvalidOperationException($"Server exited with {p.ExitCode}:\n{StdOut}\n{StdErr}");
            try
            {
                if ((await http.GetAsync("health")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            if (DateTime.UtcNow > until) throw new TimeoutException($"Server did not answer /health:\n{StdOut}\n{StdErr}");
            await Task.Delay(250);
        }
    }

    private ProcessStartInfo StartInfo(string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = ServerDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(ServerDirectory, "Syvanex.Autologon.Server.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        var env = new Dictionary<string, string?>
        {
            ["ConnectionStrings__Default"] = ConnectionString,
            ["Agent__Port"] = AgentPort.ToString(),
            ["Agent__EnrollPort"] = EnrollPort.ToString(),
            ["Admin__Port"] = AdminPort.ToString(),
            ["Admin__Token"] = AdminToken,
            ["Authentication__EnableLocalLogin"] = "true",
            ["Authentication__BootstrapAdmins__0"] = AdminUpn,
            ["Authentication__LocalBootstrapPassword"] = AdminPassword,
            ["Pki__DataDir"] = Path.Combine(DataDirectory, "pki-data"),
            ["License__DataDir"] = Path.Combine(DataDirectory, "license-data"),
            ["Branding__DataDir"] = Path.Combine(DataDirectory, "branding-data"),
            ["Logging__Console__FormatterName"] = "simple",
        };
        if (_emptyDatabase) env["Console__Port"] = HttpsPort.ToString();
        foreach (var (k, v) in _extraEnv) env[k] = v;
        foreach (var (k, v) in env) psi.Environment[k] = v;
        return psi;
    }

    private static NpgsqlCommand Command(string sql, NpgsqlConnection conn, object[] values)
    {
        var cmd = new NpgsqlCommand(sql, conn);
        for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i]);
        return cmd;
    }

    private static bool PortIsFree(int port)
    {
        try { var l = new TcpListener(IPAddress.IPv6Any, port) { Server = { DualMode = true } }; l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>Free ports below the ephemeral range (32768 and up on Linux), so an outgoing connection of another
    /// test cannot take one between this check and the server's bind.</summary>
    private static int[] FreePorts(int count) =>
        Enumerable.Repeat(0, int.MaxValue).Select(_ => Random.Shared.Next(20000, 32768)).Where(PortIsFree).Distinct().Take(count).ToArray();

    /// <summary>src/Syvanex.Autologon.Server/bin/&lt;Configuration&gt;/net10.0, found from this test assembly's
    /// bin/&lt;Configuration&gt;/net10.0 by walking up to the repository root.</summary>
    private static string FindServerDirectory()
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var tfm = testBin.Name;
        var configuration = testBin.Parent!.Name;
        for (var dir = testBin; dir is not null; dir = dir.Parent)
        {
            if (!File.Exists(Path.Combine(dir.FullName, "Syvanex.Autologon.slnx"))) continue;
            var serverBin = Path.Combine(dir.FullName, "src", "Syvanex.Autologon.Server", "bin", configuration, tfm);
            if (File.Exists(Path.Combine(serverBin, "Syvanex.Autologon.Server.dll"))) return serverBin;
        }
        throw new DirectoryNotFoundException("Built server not found; build src/Syvanex.Autologon.Server first.");
    }
}
