/*
 * Cancels confirmed restaurant reservations whose end time has passed, then returns recent
 * reservations and active tables for the mobile client. The permission and store-type checks run
 * before any data is touched. The cancellations are saved before the listing query, so the
 * returned rows already show them as cancelled.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce(PosDbContext db)
{
    // ═══ RESTAURANT RESERVATIONS ═══
    public async Task<object> HandleStaleActiveReservationsAsync(MobileUser user)
    {
        user.Require("ventas");
        if (user.Store.BusinessType != "Restaurante")
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        // Listing cutoff: reservations that ended within the last day or end later are included;
        // one that ended 25 hours ago is not.
        var from = DateTime.UtcNow.AddDays(-1);
        // Staleness is tested against the current time, not the one-day cutoff.
        var stale = await db.RestaurantReservations.Where(x => x.Status == "Confirmada" && x.EndsUtc < DateTime.UtcNow).ToListAsync();
        if (stale.Count > 0)
        {
            foreach (var reservation in stale)
            {
                reservation.Status = "Cancelada";
                // A fresh Version marks the row as changed; it is the same value returned to the
                // client.
                reservation.Version = Guid.NewGuid();
            }
            // All cancellations are written in one save, skipped when none are stale.
            await db.SaveChangesAsync();
        }
        // Ordering before Take keeps the 100 earliest-starting rows.
        var rows = await db.RestaurantReservations.AsNoTracking()
            .Where(x => x.EndsUtc >= from)
            .OrderBy(x => x.StartsUtc)
            .Take(100)
            .Select(x => new
            {
                id = x.Id,
                table_id = x.TableId,
                table_name = db.RestaurantTables.Where(t => t.Id == x.TableId).Select(t => t.Name).FirstOrDefault(),
                guest = x.GuestName,
                phone = x.Phone,
                guests = x.Guests,
                starts_at = Utc(x.StartsUtc),
                ends_at = Utc(x.EndsUtc),
                status = x.Status,
                note = x.Note,
                version = x.Version
            })
            .ToListAsync();
        // Only active tables are listed.
        var tables = await db.RestaurantTables.AsNoTracking()
            .Where(x => x.Active)
            .Select(x => new { id = x.Id, name = x.Name, space = x.SpaceName, capacity = x.Capacity })
            .ToListAsync();
        return new { reservations = rows, tables };
    }
}
