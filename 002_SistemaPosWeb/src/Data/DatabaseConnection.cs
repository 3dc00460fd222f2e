/*
 * Resolves the MySQL connection string. A value from the supplied configuration is returned
 * unchanged; otherwise the optional local JSON file under App_Data is read, and only that fallback
 * gets pooling and timeout settings.
 */
using MySqlConnector;
using Microsoft.Extensions.Configuration;

namespace SistemaPos.Web.Data;

/// <summary>
/// Acepta la cadena MySQL en ConnectionStrings:Pos, ConnectionStrings__Pos
/// o App_Data/database.local.json local.
/// </summary>
public static class DatabaseConnection
{
    public static string Resolve(IConfiguration configuration, string contentRoot)
    {
        var connectionString = configuration.GetConnectionString("Pos");
        // Whitespace-only values count as missing, so lookup falls through to the local file.
        if (!string.IsNullOrWhiteSpace(connectionString))
            return connectionString;
        var local = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(contentRoot, "App_Data", "database.local.json"), optional: true)
            .Build();
        connectionString = local.GetConnectionString("Pos");
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException("Falta ConnectionStrings:Pos. Configura secretos de usuario, ConnectionStrings__Pos o App_Data/database.local.json.");
        // These settings replace any same-named keys parsed from the file's string; the configured
        // path never receives them.
        var builder = new MySqlConnectionStringBuilder(connectionString)
        {
            Pooling = true,
            MinimumPoolSize = 5,
            MaximumPoolSize = 100,
            ConnectionIdleTimeout = 300,
            DefaultCommandTimeout = 30
        };
        return builder.ConnectionString;
    }
}
