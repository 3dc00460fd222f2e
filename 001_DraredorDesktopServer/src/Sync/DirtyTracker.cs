/*
 * Keeps a per-business change counter in the SQLite table DraredorSyncDirty, bumped by database
 * triggers rather than by application code. EnsureAsync creates the table, then installs insert,
 * update and delete triggers on every existing replicated table that has a business column, plus
 * one organization trigger that fans out to member businesses. RevisionAsync reads the counter, so
 * comparing two readings shows whether a business changed in between.
 */
using System.Text.Json;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Draredor.Desktop.Server;
using Draredor.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace Draredor.Desktop.Server.Sync;

public static class DirtyTracker
{
    /// <summary>
    /// Quotes an SQL identifier by doubling embedded quotes, so a"b becomes "a""b".
    /// </summary>
    static string Q(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    public static async Task EnsureAsync(PosDbContext db)
    {
        var store = new StateStore(db);
        await store.SqlAsync("CREATE TABLE IF NOT EXISTS DraredorSyncDirty(Business TEXT PRIMARY KEY,Revision INTEGER NOT NULL);");
        foreach (var type in db.Model.GetEntityTypes().Where(type => ReplicaCodec.Includes(type.ClrType)))
        {
            var table = type.GetTableName();
            if (table is null) continue;
            // Tenant rows are keyed by their own Id, other tables by TenantId; types with neither
            // are skipped.
            var property = type.FindProperty(type.ClrType == typeof(Tenant) ? nameof(Tenant.Id) : "TenantId");
            if (property is null) continue;
            var column = property.GetColumnName(StoreObjectIdentifier.Table(table, type.GetSchema()));
            // Mapped types whose table does not exist yet in this database get no triggers.
            var exists = (await store.ScalarAsync("SELECT name FROM sqlite_master WHERE type='table' AND name=@name", ("name", table))) is not null;
            if (!exists) continue;
            foreach (var operation in new[] { "INSERT", "UPDATE", "DELETE" })
            {
                // Inside a DELETE trigger only OLD exists; INSERT and UPDATE use NEW.
                var row = operation == "DELETE" ? "OLD" : "NEW";
                // Hashing table plus operation gives a stable, quote-free name, and dropping first
                // replaces any earlier trigger body.
                var name = "sync_dirty_" + SyncJson.Hash(table + operation)[..20];
                await store.SqlAsync($"DROP TRIGGER IF EXISTS {Q(name)};");
                // The first change inserts Revision 1 and later ones add 1; lower() keeps keys
                // matching lookups.
                await store.SqlAsync($"CREATE TRIGGER IF NOT EXISTS {Q(name)} AFTER {operation} ON {Q(table)} BEGIN INSERT INTO DraredorSyncDirty(Business,Revision) VALUES(lower({row}.{Q(column)}),1) ON CONFLICT(Business) DO UPDATE SET Revision=Revision+1; END;");
            }
        }
        // Membership is materialized by relationship, not by a business-id
        // column, so an update of the organization marks every business that
        // belongs to it through this dedicated fanout trigger.
        var organization = db.Model.FindEntityType(typeof(BusinessOrganization))!;
        var tenants = db.Model.FindEntityType(typeof(Tenant))!;
        var organizationTable = organization.GetTableName();
        var tenantTable = tenants.GetTableName();
        // Every tenant whose OrganizationId matches the updated organization gets its counter
        // inserted or incremented.
        await store.SqlAsync($"CREATE TRIGGER IF NOT EXISTS sync_dirty_organization AFTER UPDATE ON {Q(organizationTable!)} BEGIN INSERT INTO DraredorSyncDirty(Business,Revision) SELECT lower({Column(tenants, nameof(Tenant.Id))}),1 FROM {Q(tenantTable!)} WHERE lower({Column(tenants, nameof(Tenant.OrganizationId))})=lower(NEW.{Column(organization, nameof(BusinessOrganization.Id))}) ON CONFLICT(Business) DO UPDATE SET Revision=Revision+1; END;");
    }
    /// <summary>
    /// The "D" format is lowercase with hyphens, matching the lower() keys; a business never
    /// changed reads 0.
    /// </summary>
    public static async Task<long> RevisionAsync(PosDbContext db, Guid business) => Convert.ToInt64(await new StateStore(db).ScalarAsync("SELECT Revision FROM DraredorSyncDirty WHERE Business=@business", ("business", business.ToString("D"))) ?? 0L);
    /// <summary>
    /// Returns the quoted column name of a property in its entity's table.
    /// </summary>
    internal static string Column(IEntityType type, string property) { var p = type.FindProperty(property); return Q(p.GetColumnName(StoreObjectIdentifier.Table(type.GetTableName()!, type.GetSchema()))); }
}
