/*
 * Implements restaurant order back-office operations: a two-step cancellation workflow and
 * per-station closing of paid orders. Each public operation takes the database context and the
 * acting username. Resolving a cancellation and closing a station first pass RequireAdministrator.
 * The caller supplies Guid ids, so a repeated request with the same id does nothing. Guid Version
 * values act as optimistic concurrency tokens: a caller must present the version it saw, and every
 * accepted change writes a fresh one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using System.Text.Json;

namespace SistemaPos.Web.Services;

public static class Operations
{
    /// <summary>
    /// CloseStationAsync accepts only these exact, case-sensitive names.
    /// </summary>
    public static readonly string[] Stations = new[] { "Cocina", "Bebidas", "Postres" };

    public static async Task RequireAdministrator(PosDbContext db, string actor)
    {
        // Passes only when the username has a joined employee profile that is active and has the
        // role "Administrador"; otherwise it throws.
        bool authorized = await db.Operators.Join(
                db.EmployeeProfiles,
                u => u.Id,
                p => p.OperatorId,
                (u, p) => new { u, p })
            .Where(x => x.u.Username == actor && x.p.Active && x.p.Role == "Administrador")
            .Select(x => x.u.Id)
            .AnyAsync();
        if (!authorized)
            throw new CheckoutException("Esta operación requiere un administrador activo del negocio.");
    }

    /// <summary>The requester registers a pending cancellation; a separate authorized act applies it.</summary>
    public static async Task RequestCancellationAsync(PosDbContext db, Guid id, Guid orderId, Guid version, string reason, string actor)
    {
        if (id == Guid.Empty || string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > 250)
            throw new CheckoutException("Indica el motivo de la anulación, de hasta 250 caracteres.");
        // A retry with an already stored id returns silently instead of adding a second request.
        if (await db.OrderCancellations.AnyAsync(x => x.Id == id)) return;
        RestaurantOrder? order = await db.RestaurantOrders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == orderId);
        // The caller's version must match the stored order and the order must still be in an
        // active state, so a request can't target a stale or finished order.
        if (order == null || order.Version != version || !DiningRoom.ActiveStates.Contains(order.Status))
            throw new CheckoutException("La comanda cambió o ya fue cobrada/anulada. Actualiza la vista.");
        // Keeps at most one pending request per order.
        if (await db.OrderCancellations.AnyAsync(x => x.OrderId == orderId && x.Status == "Pendiente"))
            throw new CheckoutException("La comanda ya tiene una solicitud pendiente.");
        db.OrderCancellations.Add(new OrderCancellation
        {
            Id = id, TenantId = db.CurrentTenantId, OrderId = orderId, OrderVersion = version,
            Reason = reason.Trim(), RequestedBy = actor.Length > 120 ? actor[..120] : actor
        });
        await db.SaveChangesAsync();
    }

    /// <summary>An administrator approves or rejects; approval cancels the order and frees its table.</summary>
    public static async Task ResolveCancellationAsync(PosDbContext db, Guid id, Guid version, bool approve, string actor)
    {
        await RequireAdministrator(db, actor);
        // The order cancellation, table refresh and request resolution commit together; any
        // exception disposes the transaction uncommitted.
        await using var tx = await db.Database.BeginTransactionAsync();
        OrderCancellation request = await db.OrderCancellations.SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new CheckoutException("Solicitud no disponible.");
        if (request.Status != "Pendiente" || request.Version != version)
            throw new CheckoutException("La solicitud ya fue resuelta o cambió.");
        if (approve)
        {
            RestaurantOrder order = await db.RestaurantOrders.SingleAsync(x => x.Id == request.OrderId);
            // The order must still have the version recorded when the request was made, so any
            // edit after the request blocks approval.
            if (order.Version != request.OrderVersion || !DiningRoom.ActiveStates.Contains(order.Status))
                throw new CheckoutException("La comanda cambió o fue cobrada. Rechaza esta solicitud y crea otra si corresponde.");
            order.Status = "Anulada";
            order.ClosedUtc = DateTime.UtcNow;
            // A new version makes views or requests holding the old one fail their checks.
            order.Version = Guid.NewGuid();
            // Only orders linked to a table trigger the table refresh.
            if (order.TableId is int tableId)
                await DiningRoom.RefreshAsync(db, tableId, order.Id, false);
        }
        request.Status = approve ? "Aprobada" : "Rechazada";
        request.AuthorizedBy = actor;
        request.ResolvedUtc = DateTime.UtcNow;
        request.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>Only administrators close a station; repeats with the same id are idempotent.</summary>
    public static async Task CloseStationAsync(PosDbContext db, Guid id, string station, DateTime from, DateTime to,
        string? note, string actor)
    {
        await RequireAdministrator(db, actor);
        DeliveryService.ValidatePeriod(from, to);
        // The day span is measured on dates only: day 1 to day 32 gives 31 and passes, while day 1
        // to day 33 gives 32 and is rejected.
        if (id == Guid.Empty || !Stations.Contains(station) || (to.Date - from.Date).Days > 31 || (note?.Length ?? 0) > 250)
            throw new CheckoutException("Selecciona una estación, un período de hasta 31 días y una nota válida.");
        // An existing close with this id means the call was already applied.
        if (await db.StationCloses.AnyAsync(c => c.Id == id)) return;
        await using var tx = await db.Database.BeginTransactionAsync();
        var start = DeliveryService.ToUtc(from.Date);
        // The end bound is exclusive and falls at the midnight after the last day, so the whole
        // last day is included.
        var end = DeliveryService.ToUtc(to.Date.AddDays(1));
        // Selects closed orders in the window that have a line at this station and no entry for
        // this station yet, so each order is counted once per station.
        List<RestaurantOrder> orders = await db.RestaurantOrders.AsNoTracking().Include(o => o.Lines)
            .Where(o => o.Status == "Cerrada" && o.ClosedUtc >= start && o.ClosedUtc < end
                && o.Lines.Any(l => l.Station == station)
                && !db.StationCloseEntries.Any(e => e.OrderId == o.Id && e.Station == station))
            .ToListAsync();
        if (orders.Count == 0) throw new CheckoutException("No hay comandas cobradas pendientes de incluir en el cierre de esta estación.");
        var close = new StationClose {
            Id = id, TenantId = db.CurrentTenantId, Station = station, FromUtc = start, ToUtc = end,
            Actor = actor, Note = (note ?? "").Trim()
        };
        foreach (RestaurantOrder o in orders)
        {
            close.Entries.Add(new StationCloseEntry {
                TenantId = db.CurrentTenantId, OrderId = o.Id, Station = station,
                Units = o.Lines.Where(l => l.Station == station).Sum(l => (long)l.Quantity),
                Detail = JsonSerializer.Serialize(o.Lines.Where(l => l.Station == station).Select(l => new { l.ProductName, l.Quantity }))
            });
        }
        db.StationCloses.Add(close);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
}
