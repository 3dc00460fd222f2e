/*
 * Returns the data for the mobile delivery screen, reading through the class's shared `db`
 * context. Jobs are filtered by an optional status and by the caller's role, then projected into
 * snake_case anonymous objects. After the jobs it makes sure the General zone exists, then loads
 * the active zones and, for roles other than Repartidor, the active couriers. All of these reads
 * are no-tracking.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    // Jobs de reparto: exactamente MIS jobs si soy Repartidor; los dem\u00e1s ven todos.
    // Filtro opcional por estado. \u00daltimos 100 jobs por fecha de actualizaci\u00f3n.
    // Tambi\u00e9n devuelve las zonas activas y los repartidores activos (vac\u00edo para
    // un Repartidor).
    public async Task<object> DeliveryJobs(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas", "domicilios");

        // A missing `status` key gives an empty string, and an empty string turns off the status
        // filter, so every status is returned.
        var status = query["status"].ToString().Trim();
        // Both filters run before the sort and the `Take`, so the result is the 100 most recently
        // updated jobs among those that match.
        var q = db.DeliveryJobs.AsNoTracking()
            .Where(x => status == "" || x.Status == status)
            .Where(x => user.Employee.Role != "Repartidor"
                || x.CourierId == user.Courier!.Id)
            .OrderByDescending(x => x.UpdatedUtc).Take(100);

        // Nullable timestamps stay null instead of being converted, and `sale_total_cents` comes
        // from the related sale through the `Sale` navigation inside the same query.
        var jobs = await q.Select(x => new
            {
                id = x.Id,
                sale_id = x.SaleId,
                customer = x.CustomerName,
                phone = x.Phone,
                address = x.Address,
                instructions = x.Instructions,
                zone = x.ZoneName,
                fee_cents = x.FeeCents,
                courier_id = x.CourierId,
                courier = x.CourierName,
                status = x.Status,
                version = x.Version,
                created_at = Utc(x.CreatedUtc),
                updated_at = Utc(x.UpdatedUtc),
                delivered_at = x.DeliveredUtc == null ? null : Utc(x.DeliveredUtc.Value),
                sale_total_cents = x.Sale!.TotalCents,
                collection_mode = x.CollectionMode,
                collected_cents = x.CollectedCents,
                collection_method = x.CollectionMethod,
                collected_at = x.CollectedUtc == null ? null : Utc(x.CollectedUtc.Value),
                received_by = x.ReceivedBy,
                delivery_observation = x.DeliveryObservation,
                evidence_url = x.EvidenceUrl,
                scheduled_at = x.ScheduledUtc == null ? null : Utc(x.ScheduledUtc.Value),
                issue_type = x.IssueType,
                issue_note = x.IssueNote
            })
            .ToListAsync();

        // La zona "General" debe existir siempre antes de listar las zonas.
        await DeliveryService.EnsureGeneralZoneAsync(db);
        // Only active zones are listed, sorted by name, each with its fee and version.
        var zones = await db.DeliveryZones.AsNoTracking()
            .Where(x => x.Active).OrderBy(x => x.Name)
            .Select(x => new { id = x.Id, name = x.Name, fee_cents = x.FeeCents, version = x.Version })
            .ToListAsync();
        // For a Repartidor no courier query runs at all. `Cast<object>` lets the anonymous-typed
        // list share the `List<object>` type with the empty branch.
        List<object> couriers = user.Employee.Role == "Repartidor"
            ? new List<object>()
            : (await db.Couriers.AsNoTracking()
                .Where(x => x.Active).OrderBy(x => x.Name)
                .Select(x => new { id = x.Id, name = x.Name, phone = x.Phone, pay_kind = x.PayKind, rate_cents = x.RateCents })
                .ToListAsync())
                .Cast<object>().ToList();
        // The response always has all three keys, and `couriers` may be an empty list.
        return new { jobs, zones, couriers };
    }
}
