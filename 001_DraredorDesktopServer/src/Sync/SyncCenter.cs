/*
 * Builds a per-business synchronisation summary and handles manual retry requests. ReadAsync loads
 * every stored replica state and every tenant, decodes the queued request, response and conflict
 * JSON kept in each state's Meta dictionary, and combines it with the coordinator's live status.
 * From that it derives a status code, Spanish labels, counts and a breakdown by area. RetryAsync
 * checks the tenant and its configuration and refuses while conflicts are open or a run is active.
 * Otherwise it clears error flags, stamps a fresh manual token, saves the state and asks the
 * coordinator to run.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Draredor.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server.Sync;

public sealed class SyncCenter(PosDbContext db, SyncCoordinator coordinator, StoreAddress address)
{
    /// <summary>
    /// Groups entity names into Spanish display areas for the summary, for example
    /// "GoodsReceiptLine" becomes "Compras y proveedores"; any entity not listed here falls into
    /// "Otros cambios".
    /// </summary>
    static string Area(string entity) => entity switch
    {
        "Sale" or "SaleLine" or "SalePayment" or "CreditPayment" => "Ventas y pagos",
        "Product" or "InventoryMovement" or "RestaurantIngredient" or "IngredientMovement" or "DishRecipeLine" => "Productos e inventario",
        "Customer" or "BirthdayOffer" or "BirthdayRedemption" or "CustomerProfile" or "LoyaltyMovement" => "Clientes y fidelización",
        "OnlineOrder" or "RestaurantOrder" or "OnlineOrderLine" or "PreventiveOrder" or "RestaurantOrderLine" or "PreventiveOrderLine" => "Pedidos y comandas",
        "Operator" or "PayrollSettlement" or "OperatorPermission" or "EmployeeProfile" or "CashShift" => "Personal y caja",
        "Supplier" or "PurchaseOrder" or "PurchaseOrderLine" or "SupplierPayment" or "GoodsReceipt" or "GoodsReceiptLine" => "Compras y proveedores",
        "ServiceComplement" or "ServiceAppointment" or "ServiceOffering" => "Servicios y citas",
        "Category" or "BusinessOrganization" or "PaymentMethodSetting" or "LoyaltyProgram" or "SaleSettings" or "TransferProvider" or "Tenant" => "Configuración del negocio",
        "ActionHistoryEntry" => "Historial de acciones",
        _ => "Otros cambios",
    };

    public async Task<List<BusinessSync>> ReadAsync(HttpRequest request)
    {
        var states = await new StateStore(db).ListAsync();
        // At most one state per tenant is expected, since a duplicate Tenant key would make
        // ToDictionary throw.
        var byTenant = states.ToDictionary(state => state.Tenant);
        var tenants = await db.Tenants.AsNoTracking().OrderBy(row => row.Name).ToListAsync();
        var result = new List<BusinessSync>();
        foreach (var tenant in tenants)
        {
            // Tenants with no stored state get an empty default, so they are still listed, and
            // without a slug and owner they show as "local".
            var state = byTenant.GetValueOrDefault(tenant.Id) ?? new ReplicaState { Tenant = tenant.Id, Organization = tenant.OrganizationId };
            var settings = SyncSettings.From(state);
            SyncRequest? pending = null;
            SyncResponse? response = null;
            ConflictReply? manual = null;
            string? readIssue = null;
            try
            {
                // Entries are parsed in order, so if a later one fails, values already read are
                // kept.
                if (state.Meta.TryGetValue("pending", out var rawPending)) pending = SyncJson.Read<SyncRequest>(rawPending);
                if (state.Meta.TryGetValue("response", out var rawResponse)) response = SyncJson.Read<SyncResponse>(rawResponse);
                if (state.Meta.TryGetValue("conflict", out var rawConflict)) manual = SyncJson.Read<ConflictReply>(rawConflict);
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidDataException)
            {
                // A corrupt entry blocks only this business, leaving the rest of the list intact.
                readIssue = "No se pudo leer parte de la cola. Revisa la sincronización antes de continuar.";
            }
            // A business counts as configured when it has a slug, a positive owner, and is
            // enabled, already registered or holding a queued request.
            var configured = settings.CloudSlug.Length > 0 && settings.Owner > 0 &&
                (settings.Enabled || state.Meta.ContainsKey("registered") || pending is not null);
            var blocked = state.Meta.ContainsKey("conflict") || state.Meta.ContainsKey("attention") || readIssue is not null;
            var runtime = coordinator.Status(tenant.Id);
            var active = !blocked && (coordinator.IsQueued(tenant.Id) || runtime?.Phase is "collecting" or "registering" or "uploading");
            // While a request is queued, its recorded pendingRevision is the baseline, falling
            // back to lastDirty when that entry is absent.
            var dirty = state.Meta.GetValueOrDefault(pending is null ? "lastDirty" : "pendingRevision") ?? state.Meta.GetValueOrDefault("lastDirty");
            // Short-circuiting means the revision query runs only for configured businesses
            // without a rescan flag and with a parseable saved revision.
            var changed = configured && (state.Meta.GetValueOrDefault("rescan") == "true" || !long.TryParse(dirty, out var saved) || await DirtyTracker.RevisionAsync(db, tenant.Id) != saved);
            // Once a response is stored, the sent batch counts as zero and the received rows are
            // shown instead.
            var sentCount = response is not null ? 0 : pending?.Changes.Count ?? 0;
            var receivedCount = response?.Rows.Count ?? 0;
            var rows = response?.Rows ?? pending?.Changes.Select(change => change.Row) ?? Enumerable.Empty<SyncRow>();
            var areas = rows.GroupBy(row => Area(row.Entity)).Select(group => new PendingArea(group.Key, group.Count())).OrderBy(row => row.Area).ToList();
            // Only the first 30 conflicts are listed, while conflictCount keeps the full total.
            var conflicts = manual?.Conflicts.Take(30).Select(issue => new CenterConflict(Area(issue.Entity), issue.Reason)).ToList() ?? new List<CenterConflict>();
            var conflictCount = manual?.Conflicts.Count ?? 0;
            var failure = readIssue ?? state.Meta.GetValueOrDefault("error");
            // The first matching state wins, in order: review, syncing, local, offline, error,
            // pending, paused, ready. For example, a configured, idle business with both an error
            // and connection "offline" shows "offline".
            var status = blocked ? "review" : active ? "syncing" : !configured ? "local" : state.Meta.GetValueOrDefault("connection") == "offline" ? "offline" : failure is not null ? "error" : sentCount + receivedCount > 0 || changed ? "pending" : !settings.Enabled ? "paused" : "ready";
            var label = status switch { "review" => "Requiere revisión", "syncing" => "Sincronizando", "local" => "Solo en este equipo", "offline" => "Sin conexión", "error" => "Reintento pendiente", "pending" => "Cambios pendientes", "paused" => "Automática desactivada", _ => "Al día" };
            var mode = !settings.Enabled ? "Manual" : settings.Mode switch { "online" => "Online", "daily" => "Diaria", "interval" => "Por intervalo", "hybrid" => "Al guardar", _ => "Manual" };
            result.Add(new BusinessSync(tenant.Id, tenant.Name, state.Meta.GetValueOrDefault("hidden") == "true", status, label, mode, active, configured && !active && !state.Meta.ContainsKey("conflict") && readIssue is null, sentCount, receivedCount, changed, conflictCount, failure, state.Meta.GetValueOrDefault("lastSuccess"), state.Meta.GetValueOrDefault("next"), areas, conflicts, address.Url(request, tenant.Slug, "/DesktopSync"), (settings.Enabled && (settings.Mode != "manual" || pending is not null)) || state.Meta.ContainsKey("manualSync") || state.Meta.ContainsKey("restoreSync")));
        }
        return result;
    }

    public async Task<string> RetryAsync(Guid id)
    {
        if (!await db.Tenants.AnyAsync(row => row.Id == id)) return "No se encontró el negocio.";
        var store = new StateStore(db);
        var state = await store.ReadAsync(id);
        if (state is null) return "Configura primero la sincronización de este negocio.";
        var settings = SyncSettings.From(state);
        // Uses the same configured rule as ReadAsync, so a business shown as "local" is refused
        // here.
        if (settings.CloudSlug.Length == 0 || settings.Owner <= 0 || (!settings.Enabled && !state.Meta.ContainsKey("registered") && !state.Meta.ContainsKey("pending"))) return "Configura primero la sincronización de este negocio.";
        if (state.Meta.ContainsKey("conflict")) return "Revisa los conflictos del negocio antes de reintentar. Los cambios siguen guardados.";
        if (coordinator.IsQueued(id) || coordinator.Status(id)?.Phase is "collecting" or "registering" or "uploading") return "Este negocio ya se está sincronizando.";
        // Clearing attention and error unblocks the business and removes the failure from the
        // summary.
        state.Meta.Remove("attention");
        state.Meta.Remove("error");
        // A new token marks this as a manual run. Removing manualBatch and setting next to now
        // lets the coordinator treat it as due immediately.
        state.Meta["manualSync"] = Guid.NewGuid().ToString("N");
        state.Meta.Remove("manualBatch");
        state.Meta["next"] = DateTimeOffset.UtcNow.ToString("O");
        await store.SaveAsync(id, state);
        // The state is saved first, so the new manualSync and next values are already stored when
        // the run is requested.
        coordinator.Request(id);
        return "Sincronización solicitada. Los lotes pendientes se conservarán y se reintentarán sin duplicarlos.";
    }
}
