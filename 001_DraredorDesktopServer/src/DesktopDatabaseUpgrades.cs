using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace Draredor.Desktop.Server;

public static class DesktopDatabaseUpgrades
{
    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    public static async Task EnsureAsync(PosDbContext db, LocalFiles files)
    {
        if (!db.Database.IsSqlite()) throw new InvalidOperationException("La versión de escritorio requiere SQLite.");
        await db.Database.OpenConnectionAsync();
        try
        {
            var conn = (Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection();

            // Comparamos el modelo compilado de EF con las tablas reales y, sólo
            // si falta algo, usamos DDL incremental: jamás se reconstruye una tabla vacía.
            var pending = new List<string>();
            // Each table is read only once, although RestaurantOrder supplies three of the four
            // entries.
            var existing = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // The defaults let these NOT NULL columns be added to tables that already hold rows.
            var requiredColumns = new (Type Entity, string Property, string Definition)[]
            {
                (typeof(RestaurantOrderLine), nameof(RestaurantOrderLine.Station), "TEXT NOT NULL DEFAULT 'Cocina'"),
                (typeof(RestaurantOrder), nameof(RestaurantOrder.EstimatedMinutes), "INTEGER NOT NULL DEFAULT 15"),
                (typeof(RestaurantOrder), nameof(RestaurantOrder.Priority), "INTEGER NOT NULL DEFAULT 0"),
                (typeof(RestaurantOrder), nameof(RestaurantOrder.CustomerName), "TEXT NOT NULL DEFAULT ''")
            };
            foreach (var required in requiredColumns)
            {
                var entity = db.Model.FindEntityType(required.Entity)!;
                var table = entity.GetTableName()!;
                var property = entity.FindProperty(required.Property)!;
                var objectId = StoreObjectIdentifier.Table(table, entity.GetSchema());
                // The column name comes from the EF mapping, not from the property name.
                var column = property.GetColumnName(in objectId);
                if (!existing.TryGetValue(table, out var cols))
                {
                    cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = $"PRAGMA table_info({Quote(table)});";
                    await using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync()) cols.Add(reader.GetString(1));
                    if (cols.Count == 0)
                        throw new InvalidOperationException($"No se encontró la tabla {table}. No se modificaron sus datos.");
                    existing[table] = cols;
                }
                if (!cols.Contains(column))
                    pending.Add($"ALTER TABLE {Quote(table)} ADD COLUMN {Quote(column)} {required.Definition};");
            }

            if (pending.Count > 0)
            {
                // Un respaldo antes de cambiar el esquema y transacción completa o reversión total.
                Directory.CreateDirectory(files.Backups);
                // The GUID fragment keeps two backups made in the same second from colliding.
                var backup = Path.Combine(files.Backups, "Before-DesktopSchema-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + ".db");
                await using (var targetConn = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = backup, Pooling = false }.ToString()))
                {
                    await targetConn.OpenAsync();
                    conn.BackupDatabase(targetConn);
                    await using (var validation = targetConn.CreateCommand())
                    {
                        validation.CommandText = "PRAGMA integrity_check;";
                        // integrity_check returns the single value "ok" for a sound copy; any
                        // other result stops the run before the schema changes.
                        if ((string?)await validation.ExecuteScalarAsync() != "ok") throw new IOException("No se pudo validar el respaldo previo a la actualización. No se modificaron las comandas.");
                    }
                }

                // If any ALTER throws, disposal without a commit rolls back the columns already
                // added.
                await using var tx = await db.Database.BeginTransactionAsync();
                foreach (var sql in pending) await db.Database.ExecuteSqlRawAsync(sql);
                await tx.CommitAsync();
            }
        }
        finally
        {
            await db.Database.CloseConnectionAsync();
        }
    }
}
