using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Services;
using System.Text.Json;

namespace Syvanex.Autologon.Server.Cli;

/// <summary>
/// Break-glass recovery: resets a bootstrap admin's password and clears every MFA factor when the
/// directory is unreachable.
///
/// Deliberately built on its own minimal configuration rather than the full server host.
/// </summary>
public static class BreakGlassCommand
{
    /// <summary>Absolute last-resort connection string when nothing else is configured.</summary>
    public const string FallbackConnectionString = "Host=localhost;Port=5432;Database=autologon;Username=autologon";

    public static async Task<int> RunAsync(string[] args)
    {
        var env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? "Production";
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings." + env + ".json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        return await RunAsync(args, config);
    }

    public static async Task<int> RunAsync(string[] args, IConfiguration config)
    {
        string? upn = null;
        string? newPassword = null;
        for (var i = 1; i < args.Length; i++)
        {
            if (args[i] == "--upn" && i + 1 < args.Length) upn = args[++i];
            else if (args[i] == "--new-password" && i + 1 < args.Length) newPassword = args[++i];
        }

        if (string.IsNullOrWhiteSpace(upn))
        {
            Console.Error.WriteLine("Usage: Syvanex.Autologon.Server break-glass --upn <upn> [--new-password <password>]");
            Console.Error.WriteLine("Resets the password and clears all MFA factors for a configured bootstrap admin.");
            return 1;
        }

        using var loggerFactory = LoggerFactory.Create(b =>
        {
            b.AddConsole();
            // The event log exists only on Windows; elsewhere its logger throws when created.
            try { if (OperatingSystem.IsWindows()) b.AddEventLog(new Microsoft.Extensions.Logging.EventLog.EventLogSettings { SourceName = "Syvanex Autologon Server" }); } catch { }
        });
        var logger = loggerFactory.CreateLogger<LocalAccountService>();

        string connectionString;
        string source;
        try
        {
            (connectionString, source) = ResolveConnectionString(config);
        }
        catch (BreakGlassConfigException ex)
        {
            Console.Error.WriteLine("Break-glass recovery failed: " + ex.Message);
            return 1;
        }

        // Say which identity we are about to connect as.
        Console.WriteLine("Connecting with the " + source + ".");

        var options = new DbContextOptionsBuilder<AutologonDbContext>()
            .UseNpgsql(connectionString)
            .Options;
        await using var db = new AutologonDbContext(options);

        var svc = new LocalAccountService(db, logger);
        var bootstrap = config.GetSection("Authentication:BootstrapAdmins").Get<string[]>() ?? [];

        var (ok, error, generated) = await svc.BreakGlassResetAsync(upn, bootstrap, newPassword);
        if (!ok)
        {
            Console.Error.WriteLine("Break-glass recovery failed: " + error);
            return 1;
        }

        Console.WriteLine($"Password and MFA reset for '{upn}'. The account must change its password at next sign-in.");
        if (generated is not null) Console.WriteLine($"Generated password: {generated}");
        return 0;
    }

    /// <summary>
    /// Resolves which identity to connect as, returning the connection string to use and a note on
    /// which source it came from for display.
    ///
    /// The database admin credential file, when present, takes precedence over the configured
    /// service connection string: an operator who has installed the file is declaring "recovery
    /// must use this".
    /// </summary>
    public static (string ConnectionString, string Source) ResolveConnectionString(IConfiguration config)
    {
        var path = config["Database:AdminConnectionFile"];
        if (!string.IsNullOrWhiteSpace(path))
        {
            string json;
            try
            {
                json = File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                json = "";
            }
            catch (UnauthorizedAccessException)
            {
                // Exists but not readable: fail closed rather than silently connecting as something else.
                throw new BreakGlassConfigException(
                    $"cannot read the database admin credential at '{path}'. Run this from an elevated " +
                    "(Administrator) command prompt.");
            }

            if (json.Length > 0)
                return (ParseAdminCredential(json, path),
                    "database admin credential (" + path + ")");
        }

        var configured = config.GetConnectionString("Default");
        return (string.IsNullOrWhiteSpace(configured) ? FallbackConnectionString : configured,
            "service connection string (ConnectionStrings:Default)");
    }

    private static string ParseAdminCredential(string json, string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("ConnectionString", out var el)
                && el.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(el.GetString()))
                return el.GetString()!;
        }
        catch (JsonException)
        {
        }
        throw new BreakGlassConfigException(
            $"the database admin credential at '{path}' is malformed: expected a JSON object with a non-empty \"ConnectionString\" string.");
    }
}

/// <summary>A break-glass configuration problem that can be reported without a stack trace.</summary>
public sealed class BreakGlassConfigException(string message) : Exception(message);
