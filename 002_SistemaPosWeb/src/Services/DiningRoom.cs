/*
 * Manages dining-room tables, table groups, table orders and reservations through a PosDbContext,
 * and reports every broken rule as a CheckoutException with a user-facing message. A group is a
 * set of RestaurantTableLinks rows that share a GroupId. MembersAsync expands any table to its
 * whole group, so occupancy, reservation, capacity and overlap checks run across every table in
 * that group. Most changing methods open a transaction, load and validate, change entities, give
 * affected orders, reservations and tables a fresh Version Guid, then save and commit.
 * RefreshAsync only sets table statuses and leaves saving to its caller.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

public static class DiningRoom
{
    /// <summary>
    /// Order statuses that count as open. They drive reserved stock, table occupancy, joining,
    /// splitting and transfer checks.
    /// </summary>
    public static readonly string[] ActiveStates = ["Pendiente", "En preparación", "Lista", "Entregada"];
    /// <summary>
    /// Reservation statuses still in effect. ReservationStatusAsync only changes reservations in
    /// these states, and UpdateReservationAsync checks overlaps only against them.
    /// </summary>
    public static readonly string[] BookingStates = ["Confirmada", "Atendida"];

    /// <summary>
    /// Sums the units of each product on lines of open orders and returns them keyed by product id.
    /// A product with no such lines is missing from the result rather than mapped to zero. For
    /// example, lines of 2 and 3 units of product 7 in two pending orders give {7: 5}. With
    /// includeDelivered false, "Entregada" orders are left out. With excludeOrderId set, the lines
    /// of that one order are ignored.
    /// </summary>
    public static async Task<Dictionary<int, long>> ReservedProductUnitsAsync(PosDbContext db, IEnumerable<int> productIds, Guid? excludeOrderId = null, bool includeDelivered = true)
    {
        // Duplicate ids collapse here. An empty input returns an empty dictionary without querying
        // the database.
        var ids = productIds.Distinct().ToList();
        if (ids.Count == 0) return [];
        var q = db.RestaurantOrderLines.AsNoTracking().Where(line => line.ProductId != null && ids.Contains(line.ProductId.Value));
        q = includeDelivered ? q.Where(line => db.RestaurantOrders.Any(o => o.Id == line.RestaurantOrderId && ActiveStates.Contains(o.Status))) : q.Where(line => db.RestaurantOrders.Any(o => o.Id == line.RestaurantOrderId && o.Status != "Entregada" && ActiveStates.Contains(o.Status)));
        if (excludeOrderId != null) q = q.Where(line => line.RestaurantOrderId != excludeOrderId);
        // Each quantity is cast to long before summing, so large totals cannot overflow int.
        var rows = await q.GroupBy(line => line.ProductId!.Value).Select(g => new { Id = g.Key, Units = g.Sum(line => (long)line.Quantity) }).ToListAsync();
        return rows.ToDictionary(x => x.Id, x => x.Units);
    }

    /// <summary>
    /// Returns the ids of every table in tableId's group, including tableId itself. An unlinked
    /// table returns just [tableId], even if that id matches no table. SingleOrDefault throws if
    /// the table has more than one link row.
    /// </summary>
    public static async Task<List<int>> MembersAsync(PosDbContext db, int tableId)
    {
        var group = await db.RestaurantTableLinks.AsNoTracking().Where(l => l.TableId == tableId).Select(l => (Guid?)l.GroupId).SingleOrDefaultAsync();
        return group == null ? [tableId] : await db.RestaurantTableLinks.AsNoTracking().Where(l => l.GroupId == group).Select(l => l.TableId).ToListAsync();
    }
    /// <summary>
    /// Loads tracked tables ordered by id. It throws when any distinct id has no row or any loaded
    /// table is inactive, so later code can rely on a complete active set.
    /// </summary>
    private static async Task<List<RestaurantTable>> TablesAsync(PosDbContext db, List<int> ids)
    {
        var tables = await db.RestaurantTables.Where(t => ids.Contains(t.Id)).OrderBy(t => t.Id).ToListAsync();
        if (tables.Count != ids.Distinct().Count() || tables.Any(t => !t.Active)) throw new CheckoutException("Selecciona mesas activas de tu restaurante.");
        return tables;
    }
    /// <summary>
    /// A new Version marks the table as changed, so a session holding the old version sees it as
    /// stale.
    /// </summary>
    private static void Touch(IEnumerable<RestaurantTable> tables) { foreach (var table in tables) table.Version = Guid.NewGuid(); }

    /// <summary>
    /// Sets one status on every table in the group. The group is "Ocupada" if any member has an
    /// open order other than excludeOrder, or a checked-in reservation in its window. Otherwise it
    /// is "Reservada" when incoming is true and a confirmed reservation starts within the next 30
    /// minutes. Otherwise it is "Disponible". For example, with a reservation confirmed for 20:00,
    /// the table is "Reservada" at 19:40 but not at 19:20.
    /// </summary>
    public static async Task RefreshAsync(PosDbContext db, int tableId, Guid? excludeOrder = null, bool incoming = false)
    {
        var ids = await MembersAsync(db, tableId);
        var now = DateTime.UtcNow;
        var active = await db.RestaurantOrders.AnyAsync(o => o.TableId != null && ids.Contains(o.TableId!.Value) && (excludeOrder == null || o.Id != excludeOrder) && ActiveStates.Contains(o.Status));
        var arriving = incoming && await db.RestaurantReservations.AnyAsync(r => ids.Contains(r.TableId) && r.Status == "Confirmada" && r.StartsUtc.AddMinutes(-30) <= now && r.StartsUtc > now);
        // A checked-in reservation occupies the group from the check-in window (30 minutes before
        // its start) until its end.
        var reserved = await db.RestaurantReservations.AnyAsync(r => ids.Contains(r.TableId) && r.Status == "Atendida" && r.StartsUtc.AddMinutes(-30) <= now && r.EndsUtc > now);
        var tables = await TablesAsync(db, ids);
        // Occupancy wins over an arriving reservation.
        var expected = active || reserved ? "Ocupada" : arriving ? "Reservada" : "Disponible";
        foreach (var table in tables)
        {
            // Only tables whose status actually changes get a new Version, so an unchanged group
            // does not invalidate other sessions.
            if (table.Status == expected) continue;
            table.Status = expected;
            table.Version = Guid.NewGuid();
        }
    }

    /// <summary>
    /// Throws when any member table has a confirmed reservation that is not yet checked in and
    /// whose start-to-end span includes now. Reservations already marked "Atendida" do not block.
    /// </summary>
    public static async Task EnsureSeatingAsync(PosDbContext db, int tableId)
    {
        var ids = await MembersAsync(db, tableId);
        var now = DateTime.UtcNow;
        var blocked = await db.RestaurantReservations.AnyAsync(r => ids.Contains(r.TableId) && r.Status == "Confirmada" && r.StartsUtc <= now && r.EndsUtc > now);
        if (blocked) throw new CheckoutException("La mesa tiene una reserva vigente. Marca la llegada de la reserva antes de abrir o trasladar la comanda.");
    }

    /// <summary>
    /// Merges the selected tables, together with any groups they already belong to, into a single
    /// group. The whole merge runs in one transaction.
    /// </summary>
    public static async Task JoinAsync(PosDbContext db, List<int> selected)
    {
        await using var tx = await db.Database.BeginTransactionAsync();
        var ids = new HashSet<int>();
        // Each selection is expanded to its full group, so picking one member of an existing group
        // pulls in all of that group's tables.
        foreach (var tableId in selected) ids.UnionWith(await MembersAsync(db, tableId));
        var tables = await TablesAsync(db, ids.ToList());
        var floors = tables.Select(t => t.SpaceName).ToHashSet();
        var open = await db.RestaurantOrders.AnyAsync(o => o.TableId != null && ids.Contains(o.TableId!.Value) && ActiveStates.Contains(o.Status));
        // Tables in different spaces can only be joined while none of them has an open order.
        if (open && floors.Count > 1) throw new CheckoutException("Para unir restaurantes, evita mesas abiertas en diferentes establecimientos o áreas.");
        var links = await db.RestaurantTableLinks.Where(l => ids.Contains(l.TableId)).ToListAsync();
        // Reuses the GroupId of the first loaded link, or a new Guid if no table is linked yet.
        // Links pointing to any other group are deleted.
        var link = links.Select(l => (Guid?)l.GroupId).FirstOrDefault() ?? Guid.NewGuid();
        db.RestaurantTableLinks.RemoveRange(links.Where(l => l.GroupId != link));
        await db.SaveChangesAsync();
        // Every table that has no link in the kept group gets one, including tables whose old link
        // was just removed.
        foreach (var table in tables)
            if (!links.Any(l => l.TableId == table.Id && l.GroupId == link)) db.RestaurantTableLinks.Add(new RestaurantTableLink { GroupId = link, TableId = table.Id });
        Touch(tables);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Dissolves the entire group that contains tableId, in one transaction.
    /// </summary>
    public static async Task SeparateAsync(PosDbContext db, int tableId)
    {
        await using var tx = await db.Database.BeginTransactionAsync();
        var members = await db.RestaurantTableLinks.Where(l => l.TableId == tableId).Select(l => l.GroupId).SingleOrDefaultAsync();
        // A default Guid means no link row exists, so the table is not grouped.
        if (members == default) throw new CheckoutException("Esta mesa no forma parte de una agrupación.");
        var ids = await db.RestaurantTableLinks.Where(l => l.GroupId == members).Select(l => l.TableId).ToListAsync();
        var tables = await TablesAsync(db, ids);
        // A checked-in reservation that has not ended keeps the group together.
        var reservation = await db.RestaurantReservations.AnyAsync(r => ids.Contains(r.TableId) && r.Status == "Atendida" && r.EndsUtc > DateTime.UtcNow);
        if (reservation) throw new CheckoutException("Hay reserva vigente atendida en este grupo. Cierra la atención de la reserva antes de separar.");
        var links = await db.RestaurantTableLinks.Where(l => l.GroupId == members).ToListAsync();
        db.RestaurantTableLinks.RemoveRange(links);
        Touch(tables);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Moves chosen quantities from an open table order into a new "Pendiente" order and returns
    /// the new order's id. lineIds and quantities are parallel lists. Zero quantities are dropped
    /// and negative ones are rejected. For example, if A has 3 units and B has 1, passing [A,B]
    /// with [2,0] copies 2 units of A to the new order and leaves 1 A and 1 B behind.
    /// </summary>
    public static async Task<Guid> SplitAsync(PosDbContext db, Guid id, Guid version, Guid requestId, List<Guid> lineIds, List<int> quantities, string label)
    {
        if (lineIds.Count != quantities.Count || lineIds.Count == 0 || quantities.Any(q => q < 0)) throw new CheckoutException("Distribuye al menos una partida válida.");
        var lines = lineIds.Select((line, i) => (line, quantity: quantities[i])).Where(x => x.quantity > 0).ToList();
        if (lines.Count == 0) throw new CheckoutException("Distribuye al menos una partida válida.");
        // Duplicates are detected after zero entries are dropped, so a repeated line only fails if
        // it is repeated with units.
        if (lines.GroupBy(x => x.line).Any(g => g.Count() > 1)) throw new CheckoutException("Evita partidas repetidas en la distribución.");

        await using var tx = await db.Database.BeginTransactionAsync();
        var order = await db.RestaurantOrders.Include(o => o.Lines).SingleOrDefaultAsync(o => o.Id == id)
            ?? throw new CheckoutException("La comanda no está disponible.");
        // The caller must pass the version it last read. Any change from another session rejects
        // the split.
        if (order.Version != version) throw new CheckoutException("Esta comanda cambió desde otra sesión.");
        if (!ActiveStates.Contains(order.Status)) throw new CheckoutException("Solo se distribuyen cuentas de comandas abiertas.");
        if (order.Lines.All(l => !lineIds.Contains(l.Id))) throw new CheckoutException("Selecciona productos válidos de esta comanda.");
        if (order.TableId == null) throw new CheckoutException("Solo se distribuyen cuentas de mesas locales.");

        var take = lines.ToDictionary(x => x.line, x => x.quantity);
        var count = order.Lines.Sum(l => (long)l.Quantity);
        // Every taken line must belong to this order, and its taken amount must not exceed that
        // line's quantity.
        if (take.Keys.Any(l => order.Lines.All(o => o.Id != l)) || order.Lines.Where(l => take.ContainsKey(l.Id)).Any(l => take[l.Id] > l.Quantity)) throw new CheckoutException("Una partida no pertenece a la comanda o excede su cantidad.");
        // At least one unit must stay in the original order. A 4-unit order from which all 4 units
        // are moved fails.
        if (count <= take.Values.Sum(q => (long)q)) throw new CheckoutException("Deja al menos parte del consumo en la cuenta original.");
        if (order.Lines.Any(l => take.ContainsKey(l.Id) && l.ProductId == null)) throw new CheckoutException("Finaliza la reapertura administrativa de los acompañamientos antes de dividir la cuenta.");

        // Copies get new ids and carry only product, name, station, note and the moved quantity.
        var moved = order.Lines.Where(l => take.ContainsKey(l.Id)).Select(l => new RestaurantOrderLine { Id = Guid.NewGuid(), ProductId = l.ProductId, ProductName = l.ProductName, Station = l.Station, Note = l.Note, Quantity = take[l.Id] }).ToList();
        // The note is the trimmed label, or a default text naming the table, followed by the
        // source order id. The new order uses the caller's requestId.
        var child = new RestaurantOrder { Id = Guid.NewGuid(), RequestId = requestId, TableId = order.TableId, TableName = order.TableName, Status = "Pendiente", CustomerName = order.CustomerName, OperatorName = order.OperatorName, Note = (string.IsNullOrWhiteSpace(label) ? $"División de cuenta · mesa {order.TableName}" : label.Trim()) + $" · derivada de {order.Id}", Lines = moved };
        db.RestaurantOrders.Add(child);
        foreach (var line in order.Lines.Where(l => take.ContainsKey(l.Id)).ToList()) line.Quantity -= take[line.Id];
        // Lines whose whole quantity moved are deleted from the original order.
        db.RestaurantOrderLines.RemoveRange(order.Lines.Where(l => l.Quantity <= 0).ToList());
        order.Version = Guid.NewGuid();
        await db.SaveChangesAsync(); await tx.CommitAsync();
        return child.Id;
    }

    /// <summary>
    /// Moves an open order to another table, or to takeaway when tableId is null. Moving to the
    /// current table returns without changes.
    /// </summary>
    public static async Task TransferAsync(PosDbContext db, Guid orderId, int? tableId)
    {
        await using var tx = await db.Database.BeginTransactionAsync();
        var order = await db.RestaurantOrders.Include(o => o.Lines).SingleOrDefaultAsync(o => o.Id == orderId)
            ?? throw new CheckoutException("Comanda no encontrada.");
        if (!ActiveStates.Contains(order.Status)) throw new CheckoutException("Solo se trasladan comandas locales abiertas.");
        if (order.TableId == null && tableId == null) throw new CheckoutException("La comanda ya sirve para llevar.");
        if (order.TableId == tableId) return;
        var oldTable = order.TableId == null ? null : await db.RestaurantTables.AsNoTracking().SingleOrDefaultAsync(t => t.Id == order.TableId);
        if (order.TableId != null && oldTable == null) throw new CheckoutException("La mesa actual no está disponible.");
        var groups = await db.RestaurantTableLinks.Where(l => l.TableId == order.TableId || l.TableId == tableId).ToListAsync();
        // The source and destination tables may not belong to two different groups.
        if (groups.Select(g => g.GroupId).Distinct().Count() > 1) throw new CheckoutException("Cada restaurante conserva su propio plano; no se acercan comandas entre sedes.");
        // The working set is the union of the source and destination groups. Conflicts and touched
        // tables are judged over this set.
        var ids = new HashSet<int>(); foreach (var tid in new[] { order.TableId, tableId }) if (tid != null) ids.UnionWith(await MembersAsync(db, tid.Value));
        if (tableId != null) {
            var target = await db.RestaurantTables.AsNoTracking().SingleOrDefaultAsync(t => t.Id == tableId && t.Active) ?? throw new CheckoutException("La mesa destino debe ser activa.");
            // Only checked when a destination is given. Apart from the current table, every linked
            // table in the set must share the destination's space.
            if (await db.RestaurantTableLinks.AnyAsync(l => ids.Contains(l.TableId) && l.TableId != order.TableId && db.RestaurantTables.Any(t => t.Id == l.TableId && t.SpaceName != target.SpaceName))) throw new CheckoutException("El zoom admite conocidos del mismo área; para otro piso usa uniones.");
        }
        // Any other open order on a table in the set blocks the move.
        var blocked = await db.RestaurantOrders.AnyAsync(o => o.Id != orderId && o.TableId != null && ids.Contains(o.TableId!.Value) && ActiveStates.Contains(o.Status));
        // The message names up to three space names of the set's tables. The fallback text is used
        // only when that joined list is empty.
        if (blocked) throw new CheckoutException((string.Join(", ", await db.RestaurantTables.Where(t => ids.Contains(t.Id)).Select(t=>t.SpaceName).Distinct().Take(3).ToListAsync()) is {Length:>0} sp ? $"Mesa/{sp} ya está ocupada con otra comanda." : "La mesa destino ya tiene una comanda activa: únelas."));
        // Takeaway orders get the name "Para llevar". Otherwise the order takes the destination
        // table's name.
        order.TableId = tableId; order.TableName = tableId == null ? "Para llevar" : (await db.RestaurantTables.AsNoTracking().SingleAsync(t => t.Id == tableId)).Name; order.Version = Guid.NewGuid();
        // Tables in both the source and destination groups get new versions. Their statuses are
        // not recomputed here.
        var tables = await db.RestaurantTables.Where(t => ids.Contains(t.Id)).ToListAsync();
        Touch(tables);
        await db.SaveChangesAsync(); await tx.CommitAsync();
    }

    /// <summary>
    /// Creates a confirmed reservation for the whole group of tableId. It is idempotent per
    /// requestId: if a reservation already uses that id as RequestId or LocalId, the method returns
    /// before any validation.
    /// </summary>
    public static async Task ReserveAsync(PosDbContext db, Guid requestId, int tableId, string? guest, string? phone, int guests, DateTime startUtc, int duration, string? note)
    {
        await using var tx = await db.Database.BeginTransactionAsync();
        var ids = await MembersAsync(db, tableId); var end = startUtc.AddMinutes(duration);
        if (await db.RestaurantReservations.AnyAsync(r => r.RequestId == requestId || r.LocalId == requestId)) return;
        var tables = await TablesAsync(db, ids);
        if (guest?.Length > 160 || phone?.Length > 80 || note?.Length > 500) throw new CheckoutException("Los datos de la reserva son demasiado extensos.");
        if (startUtc < DateTime.UtcNow) throw new CheckoutException("No puedes reservar en el pasado.");
        if (startUtc > DateTime.UtcNow.AddDays(180)) throw new CheckoutException("La reserva supera la ventana permitida.");
        if (duration is < 15 or > 600) throw new CheckoutException("La reserva debe durar entre 15 y 600 minutos.");
        if (guests < 1 || guests > 60) throw new CheckoutException("La reserva debe tener entre 1 y 60 comensales.");
        // Capacity is summed over the group. Two 4-seat tables accept 8 guests and reject 9.
        var hasCapacity = guests <= tables.Sum(t => t.Capacity);
        if (!hasCapacity) throw new CheckoutException("El grupo de mesas no tiene capacidad válida.");
        // Intervals count as overlapping only if each starts before the other ends, so a booking
        // ending at 20:00 does not clash with one starting at 20:00. Only "Finalizada" and
        // "Cancelada" reservations are ignored.
        var conflict = await db.RestaurantReservations.AnyAsync(r => ids.Contains(r.TableId) && r.Status != "Finalizada" && r.Status != "Cancelada" && r.StartsUtc < end && r.EndsUtc > startUtc);
        if (conflict) throw new CheckoutException("Esa mesa o alguno de sus integrantes ya tiene una reserva vigente en el turno.");
        // The reservation is stored on tableId alone. Group-wide checks still find it because they
        // expand through MembersAsync.
        db.RestaurantReservations.Add(new RestaurantReservation { LocalId = requestId, RequestId = requestId, TableId = tableId, GuestName=(guest??"").Trim(),Phone=(phone??"").Trim(), Guests=guests, StartsUtc=startUtc, EndsUtc=end, Status="Confirmada", Note=(note??"").Trim(), Version=Guid.NewGuid() });
        await db.SaveChangesAsync(); await tx.CommitAsync();
    }

    /// <summary>
    /// Moves a "Confirmada" or "Atendida" reservation to "Atendida", "Finalizada" or "Cancelada",
    /// after checking its version.
    /// </summary>
    public static async Task ReservationStatusAsync(PosDbContext db, Guid id, Guid version, string status)
    {
        if (status is not ("Atendida" or "Finalizada" or "Cancelada")) throw new CheckoutException("Estado de reserva inválido.");
        await using var tx = await db.Database.BeginTransactionAsync();
        var r = await db.RestaurantReservations.SingleOrDefaultAsync(x => x.Id == id) ?? throw new CheckoutException("La reserva no está disponible.");
        if (r.Version != version || !BookingStates.Contains(r.Status)) throw new CheckoutException("La reserva cambió o ya fue finalizada.");
        // Check-in is allowed only from "Confirmada" and only within the window from start minus
        // 30 minutes up to, but not including, the end. With a 20:00–21:30 booking, 19:30 is
        // accepted and 21:30 is rejected.
        if (status == "Atendida" && (r.Status != "Confirmada" || DateTime.UtcNow < r.StartsUtc.AddMinutes(-30) || DateTime.UtcNow >= r.EndsUtc)) throw new CheckoutException("La llegada se registra desde 30 minutos antes y hasta el fin de la reserva.");
        // The group's tables get new versions, but their statuses are not recomputed here.
        r.Status=status; r.Version=Guid.NewGuid(); Touch(await TablesAsync(db, await MembersAsync(db, r.TableId)));
        await db.SaveChangesAsync(); await tx.CommitAsync();
    }
    /// <summary>
    /// Reschedules a reservation that is confirmed but not yet checked in. The table and guest
    /// count stay the same, so capacity is not checked again.
    /// </summary>
    public static async Task UpdateReservationAsync(PosDbContext db, Guid id, Guid version, DateTime startUtc, int duration)
    {
        await using var tx = await db.Database.BeginTransactionAsync();
        var r = await db.RestaurantReservations.SingleOrDefaultAsync(x => x.Id == id) ?? throw new CheckoutException("La reserva no está disponible.");
        if (r.Version != version || r.Status != "Confirmada") throw new CheckoutException("Solo puedes ajustar reservas confirmadas no atendidas.");
        var end = startUtc.AddMinutes(duration);
        if (startUtc < DateTime.UtcNow) throw new CheckoutException("No puedes mover una reserva al pasado.");
        if (startUtc > DateTime.UtcNow.AddDays(180)) throw new CheckoutException("La reserva supera la ventana permitida.");
        if (duration is < 15 or > 600) throw new CheckoutException("La reserva debe durar entre 15 y 600 minutos.");
        var ids = await MembersAsync(db, r.TableId); var tables = await TablesAsync(db, ids);
        // The overlap check covers only other "Confirmada" or "Atendida" reservations in the same
        // group, using the same half-open rule as booking.
        if (await db.RestaurantReservations.AnyAsync(x => x.Id != id && ids.Contains(x.TableId) && BookingStates.Contains(x.Status) && x.StartsUtc < end && x.EndsUtc > startUtc)) throw new CheckoutException("El horario propuesto ya tiene una reserva vigente.");
        r.StartsUtc = startUtc; r.EndsUtc = end; r.Version = Guid.NewGuid(); Touch(tables);
        await db.SaveChangesAsync(); await tx.CommitAsync();
    }
}
