/*
 * Runs the initial MySQL schema by reading an SQL script embedded in this assembly and handing
 * each statement to the migration builder. It skips the script's own creation of the EF history
 * table. The target model snapshot comes from InitialMySqlModel, and rolling back is refused.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;

namespace SistemaPos.Web.Data.MySqlMigrations;

[DbContext(typeof(MySqlPosDbContext))]
[Migration("20261017040000_InitialMySql")]
public sealed class InitialMySql : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        var assembly = typeof(InitialMySql).Assembly;
        using var stream = assembly.GetManifestResourceStream(
            "SistemaPos.Web.Data.MySqlMigrations.InitialMySql.sql")
            ?? throw new InvalidOperationException("No se encontró el esquema inicial MySQL.");
        using var reader = new StreamReader(stream);
        // The script is split on every semicolon, with empty pieces dropped and whitespace
        // trimmed, so each piece runs as one statement.
        foreach (var statement in reader.ReadToEnd()
            .Split(";", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // EF owns this tracking table and requires its current schema version.
            if (statement.StartsWith("CREATE TABLE `__EFMigrationsHistory`", StringComparison.Ordinal))
                continue;
            migrationBuilder.Sql(statement, suppressTransaction: false);
        }
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        InitialMySqlModel.Build(modelBuilder);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down always throws, so restoring from a backup is the only way back.
        throw new NotSupportedException(
            "La migración inicial MySQL no se revierte eliminando datos. Restaura una copia de seguridad.");
    }
}
