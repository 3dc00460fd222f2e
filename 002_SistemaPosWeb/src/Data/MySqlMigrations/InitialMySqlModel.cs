using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Data.MySqlMigrations;

/// <summary>
/// Target model of InitialMySql and RenombrarEsquemaEspanol. The English-named first schema and its
/// script (InitialMySql.sql) are not in the repository, so the model stays empty; the migration
/// folders are not applied, DatabaseInitializer builds the schema (README).
/// </summary>
internal static class InitialMySqlModel
{
    public static void Build(ModelBuilder modelBuilder)
    {
    }
}
