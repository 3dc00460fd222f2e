using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Data;

/// <summary>
/// Los comandos de diseño no ejecutan la aplicación, por lo que deben reconstruir
/// exactamente el mismo modelo multitienda con el proveedor de producción elegido.
/// </summary>
public sealed class MySqlPosDbContextFactory : IDesignTimeDbContextFactory<MySqlPosDbContext>
{
    /// <summary>
    /// The arguments are ignored. Later configuration sources override earlier ones: environment
    /// variables beat user secrets, which beat appsettings.json.
    /// </summary>
    public MySqlPosDbContext CreateDbContext(string[] args)
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: true)
            .AddUserSecrets<Program>(optional: true)
            .AddEnvironmentVariables()
            .Build();
        // Relative paths in the configuration resolve against the directory the tooling runs from.
        var connection = DatabaseConnection.Resolve(configuration, Directory.GetCurrentDirectory());
        // A fixed server version avoids connecting to the database to detect it, so design-time
        // commands work without a live server.
        var options = new DbContextOptionsBuilder<MySqlPosDbContext>()
            .UseMySql(connection, new MariaDbServerVersion(new System.Version(11, 5, 2)), _ => { })
            .Options;
        return new MySqlPosDbContext(options, new TenantContext());
    }
}
