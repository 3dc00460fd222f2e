/*
 * Adds a nullable BirthDate column to the customer table using SQLite or other-provider syntax,
 * treats an existing column as success, then passes the two birthday table names to
 * DeliverySchema.
 */
using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Data;

public static class BirthdaySchema
{
    public static async Task EnsureAsync(PosDbContext db)
    {
        var alter = db.Database.IsSqlite()
            ? "ALTER TABLE Customers ADD COLUMN BirthDate TEXT NULL;"
            : "ALTER TABLE `Clientes` ADD COLUMN IF NOT EXISTS `BirthDate` datetime(6) NULL;";
        // SQLite's ALTER has no IF NOT EXISTS, so rerunning it raises a duplicate-column error;
        // only errors about an existing column are ignored, and any other error propagates.
        try
        {
            await db.Database.ExecuteSqlRawAsync(alter);
        }
        catch (Exception ex) when (ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase) ||
                                   ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
        {
        }
        // This step is reached only if the column step succeeded or was ignored.
        await DeliverySchema.EnsureTablesAsync(db, new HashSet<string>
        {
            "OfertasCumpleanos",
            "CanjesCumpleanos"
        });
    }
}
