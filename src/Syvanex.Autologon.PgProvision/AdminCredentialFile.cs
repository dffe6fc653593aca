/*
 * Builds a Host/Port/Database/Username/Password connection string with values inserted as given,
 * and wraps it in indented JSON under one ConnectionString property.
 */
using System.Text.Json;

namespace Syvanex.Autologon.PgProvision;

public static class AdminCredentialFile
{
    public static string BuildConnectionString(string host, int port, string db, string user, string password) =>
        $"Host={host};Port={port};Database={db};Username={user};Password={password}";

    public static string BuildJson(string connectionString) =>
        JsonSerializer.Serialize(new { ConnectionString = connectionString }, new JsonSerializerOptions { WriteIndented = true });
}
