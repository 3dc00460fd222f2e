/*
 * Brings an existing database up to the delivery feature's schema without migrations. EnsureAsync
 * first creates any missing delivery tables by running the matching parts of the EF Core create
 * script through EnsureTablesAsync. It then adds columns one statement at a time, picking the
 * SQLite or MySQL text for each. Tables must come first because several of the added columns
 * belong to Repartidores and Domicilios. Each step tolerates objects that already exist, so the
 * routine can run again on a database it has already updated.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace SistemaPos.Web.Data;

public static class DeliverySchema
{
    public static async Task EnsureAsync(PosDbContext db)
    {
        // These names are compared exactly with the table names parsed from the create script, so
        // a name that matches no statement creates nothing.
        await EnsureTablesAsync(db, new HashSet<string>{"ZonasDomicilio","Repartidores","Domicilios","SeguimientoDomicilios","NotificacionesDomicilios","JornadasRepartidores","PagosRepartidores"});
        // Each pair holds the same change for both dialects, which name some items differently,
        // e.g. "Customers"."Address" on SQLite against `Clientes`.`Direccion` on MySQL. New NOT
        // NULL columns carry defaults so rows already present get a value.
        foreach (var (sqlite,mysql) in new[]{
            ("ALTER TABLE \"Customers\" ADD COLUMN \"Address\" TEXT NOT NULL DEFAULT '';",
             "ALTER TABLE `Clientes` ADD COLUMN IF NOT EXISTS `Direccion` varchar(250) NOT NULL DEFAULT '';"),
            ("ALTER TABLE \"BorradoresVenta\" ADD COLUMN \"DeliveryJson\" TEXT NULL;",
             "ALTER TABLE `BorradoresVenta` ADD COLUMN IF NOT EXISTS `DeliveryJson` longtext NULL;"),
            ("ALTER TABLE \"VentasEnEspera\" ADD COLUMN \"DeliveryJson\" TEXT NULL;",
             "ALTER TABLE `VentasEnEspera` ADD COLUMN IF NOT EXISTS `DeliveryJson` longtext NULL;"),
            ("ALTER TABLE \"Repartidores\" ADD COLUMN \"OperatorId\" INTEGER NULL;",
             "ALTER TABLE `Repartidores` ADD COLUMN IF NOT EXISTS `OperadorId` int NULL;"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"CollectionMode\" TEXT NOT NULL DEFAULT 'Online';",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `CollectionMode` varchar(20) NOT NULL DEFAULT 'Online';"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"CollectedCents\" INTEGER NOT NULL DEFAULT 0;",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `CollectedCents` bigint NOT NULL DEFAULT 0;"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"CollectionMethod\" TEXT NOT NULL DEFAULT '';",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `CollectionMethod` varchar(30) NOT NULL DEFAULT '';"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"CollectedUtc\" TEXT NULL;",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `CollectedUtc` datetime NULL;"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"ReceivedBy\" TEXT NOT NULL DEFAULT '';",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `ReceivedBy` varchar(120) NOT NULL DEFAULT '';"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"DeliveryObservation\" TEXT NOT NULL DEFAULT '';",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `DeliveryObservation` varchar(250) NOT NULL DEFAULT '';"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"EvidenceUrl\" TEXT NOT NULL DEFAULT '';",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `EvidenceUrl` varchar(500) NOT NULL DEFAULT '';"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"ScheduledUtc\" TEXT NULL;",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `ScheduledUtc` datetime NULL;"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"IssueType\" TEXT NOT NULL DEFAULT '';",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `IssueType` varchar(40) NOT NULL DEFAULT '';"),
            ("ALTER TABLE \"Domicilios\" ADD COLUMN \"IssueNote\" TEXT NOT NULL DEFAULT '';",
             "ALTER TABLE `Domicilios` ADD COLUMN IF NOT EXISTS `IssueNote` varchar(250) NOT NULL DEFAULT '';")})
        {
            // SQLite's ADD COLUMN has no IF NOT EXISTS form, so a rerun raises a duplicate column
            // error. Only errors whose message mentions a duplicate column or an existing object
            // are swallowed; any other error stops the routine.
            try { await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()?sqlite:mysql); }
            catch (Exception ex) when (ex.Message.Contains("duplicate column",StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("already exists",StringComparison.OrdinalIgnoreCase)) { }
        }
    }

    /// <summary>
    /// Runs only those CREATE TABLE and CREATE INDEX statements from the model's full create script
    /// whose target table is in names, rewriting each into an IF NOT EXISTS form.
    /// </summary>
    public static async Task EnsureTablesAsync(PosDbContext db, HashSet<string> names)
    {
        // Splitting on ';' removes each statement's terminator, which is appended again before
        // execution; blank fragments are dropped.
        foreach(var sql in db.Database.GenerateCreateScript().Split(';',StringSplitOptions.None).Select(s=>s.Trim()).Where(s=>s.Length>0))
        {
            // Example: "CREATE TABLE `Domicilios` (" captures Domicilios, and the statement runs
            // as "CREATE TABLE IF NOT EXISTS `Domicilios` (...;".
            var table=Regex.Match(sql,@"^CREATE TABLE [""`]?([A-Za-z0-9_]+)");
            // The lazy match stops at the first " ON " after INDEX, so "CREATE UNIQUE INDEX `IX_A`
            // ON `Domicilios` (...)" yields Domicilios, and the rewrite keeps UNIQUE through $1.
            var index=Regex.Match(sql,@"^CREATE (?:UNIQUE )?INDEX[\s\S]*? ON [""`]?([A-Za-z0-9_]+)");
            // Table statements are checked before index statements. An index whose key column is
            // missing from an already existing table fails with a "Key column ... doesn't exist"
            // error, which is ignored, leaving that index absent.
            if(table.Success && names.Contains(table.Groups[1].Value))
                await db.Database.ExecuteSqlRawAsync(Regex.Replace(sql,"^CREATE TABLE ","CREATE TABLE IF NOT EXISTS ")+";");
            else if(index.Success && names.Contains(index.Groups[1].Value))
                try { await db.Database.ExecuteSqlRawAsync(Regex.Replace(sql,"^CREATE (UNIQUE )?INDEX ","CREATE $1INDEX IF NOT EXISTS ")+";"); }
                catch(Exception ex) when(ex.Message.Contains("Key column",StringComparison.OrdinalIgnoreCase) && ex.Message.Contains("doesn't exist",StringComparison.OrdinalIgnoreCase)) { }
        }
    }
}
