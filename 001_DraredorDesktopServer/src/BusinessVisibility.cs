/*
 * Hides a business by storing a hidden flag in its replica state, or restores it by clearing that
 * flag. For a restored business that counts as linked to the web, it also clears error markers,
 * schedules sync for now and asks the coordinator to run it.
 */
using Microsoft.EntityFrameworkCore;
using Draredor.Desktop.Server.Sync;
using Draredor.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace Draredor.Desktop.Server;

/// <summary>Hides or restores local businesses and requests a sync when a linked business is restored.</summary>
public sealed class BusinessVisibility(PosDbContext db, SyncCoordinator coordinator)
{
    public async Task<string> SetAsync(Guid id, bool hidden)
    {
        var business = await db.Tenants.AsNoTracking().SingleOrDefaultAsync(row => row.Id == id) ?? throw new InvalidOperationException("No se encontró el negocio en este equipo.");
        var store = new StateStore(db);
        var state = await store.ReadAsync(id);
        // A business with no stored state gets a fresh one, so hiding works before any sync has
        // run.
        state ??= new ReplicaState { Tenant = id, Organization = business.OrganizationId }; var meta = state.Meta;
        if (hidden)
        {
            meta["hidden"] = "true"; await store.SaveAsync(id, state);
            return "Negocio oculto. Sus datos se conservan y puedes recuperarlo en Restaurar negocios.";
        }
        meta.Remove("hidden"); var settings = SyncSettings.From(state);
        // Linked means a "registered" marker, a non-empty cloud slug and a positive owner;
        // otherwise only the cleared flag is saved.
        if (!meta.ContainsKey("registered") || settings.CloudSlug.Length == 0 || settings.Owner <= 0)
        {
            await store.SaveAsync(id, state);
            return "Negocio restaurado en este equipo. No tiene un vínculo con la web; puedes configurarlo desde Sincronización.";
        }
        // The new restoreSync token and a "next" time of now mark the business for sync; Request
        // comes after SaveAsync, so these markers are stored first.
        meta["restoreSync"] = Guid.NewGuid().ToString("D"); meta.Remove("restoreBatch"); meta["next"] = DateTimeOffset.UtcNow.ToString("O");
        meta.Remove("attention"); meta.Remove("error"); await store.SaveAsync(id, state); coordinator.Request(id);
        return "Negocio restaurado. Estamos revisando los cambios del servidor; sin conexión se reintentará automáticamente.";
    }
}
