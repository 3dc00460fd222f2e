/*
 * Serves the mobile app's restaurant, car-wash and services features: dining spaces, tables,
 * orders (comandas) and reservations. Every public method first calls user.Require with the
 * permission it needs, and most also check the store's BusinessType. Each then reads its fields
 * from the JSON body through MobileJson and either changes the shared db context directly and
 * calls SaveChangesAsync, or hands the work to DiningRoom. Every CheckoutException that DiningRoom
 * throws is turned into a MobileError with status 409 that carries the same message. Results are
 * anonymous objects that the caller serializes, with snake_case property names.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using System.Text.Json;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    /// <summary>
    /// Soft-deletes a dining space (called a patio in the messages) for Restaurante, Servicios and
    /// Lavadero stores, but only while no active table still belongs to it.
    /// </summary>
    public async Task<object> DeleteRestaurantSpace(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        var businessType = user.Store.BusinessType;
        if (businessType is not ("Restaurante" or "Servicios" or "Lavadero"))
        {
            throw new MobileError(409, "business_type_invalid", "Esta función no está disponible para este negocio.");
        }

        // The id comes in as text and must parse as a Guid, so a numeric or malformed id gets a
        // 422 before any query runs.
        var idText = MobileJson.Text(input, "id", 80, false).Trim();
        if (!Guid.TryParse(idText, out var id))
        {
            throw new MobileError(422, "invalid_input", "El patio no es válido.");
        }

        // Only active spaces match, so deleting a space twice gives 404 the second time rather
        // than succeeding again.
        var space = await db.RestaurantSpaces.SingleOrDefaultAsync(x => x.Id == id && x.Active)
            ?? throw new MobileError(404, "space_not_found", "El patio no existe.");

        // Tables belong to a space by its name, not its id, so only active tables whose SpaceName
        // equals this space's current name block the delete.
        var hasTables = await db.RestaurantTables
            .AnyAsync(x => x.Active && x.SpaceName == space.Name);
        if (hasTables)
        {
            throw new MobileError(409, "space_in_use", "No puedes eliminar un patio que todavía tiene puestos. Elimina o mueve los puestos primero.");
        }

        // The row is kept and only flagged inactive, which also hides it from the Active filter
        // above.
        space.Active = false;
        await db.SaveChangesAsync();
        return new { deleted = true, id = space.Id };
    }


    /// <summary>
    /// Flips a table between free and occupied through DiningRoom and returns the resulting state.
    /// It has no business-type check of its own.
    /// </summary>
    public async Task<object> ToggleRestaurantTable(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        var tableId = (int)MobileJson.Number(input, "table_id", 1, int.MaxValue);
        // A request_id sent as a JSON string is passed on unchanged so DiningRoom receives the
        // same id on every retry of one request. Without it, each call gets a fresh Guid.
        var requestId = input.TryGetProperty("request_id", out var rid) && rid.ValueKind == JsonValueKind.String
            ? rid.GetGuid()
            : Guid.NewGuid();

        try
        {
            var occupied = await DiningRoom.ToggleAsync(db, requestId, tableId);

            // Table-charge notifications are queued only when the toggle leaves the table
            // occupied, never when it frees it.
            if (occupied)
            {
                TableChargeNotifier.QueueIfBilling(db, db.CurrentTenantId, tableId);
            }

            return new { table_id = tableId, occupied };
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(409, "table_unavailable", exception.Message);
        }
    }


    public async Task<object> JoinRestaurantTables(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        // table_ids must be a JSON array. Each element is read with GetInt32, so a non-integer
        // entry throws before DiningRoom is reached.
        if (!input.TryGetProperty("table_ids", out var values) || values.ValueKind != JsonValueKind.Array)
        {
            throw new MobileError(422, "tables_invalid", "Selecciona al menos dos mesas.");
        }
        try
        {
            await DiningRoom.JoinAsync(db, values.EnumerateArray().Select(x => x.GetInt32()).ToList());
            return new { joined = true };
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(409, "tables_invalid", exception.Message);
        }
    }


    public async Task<object> SeparateRestaurantTables(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        try
        {
            // The single table_id is read inside the try, but a MobileJson failure is not a
            // CheckoutException and so is not mapped to tables_invalid.
            await DiningRoom.SeparateAsync(db, (int)MobileJson.Number(input, "table_id", 1, int.MaxValue));
            return new { separated = true };
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(409, "tables_invalid", exception.Message);
        }
    }


    public async Task<object> TransferRestaurantOrder(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        var orderId = MobileJson.Id(input, "order_id");
        // An absent or explicit null table_id passes null to TransferAsync, and the response
        // echoes that null. Any other value is read with GetInt32.
        int? tableId = input.TryGetProperty("table_id", out var value) && value.ValueKind != JsonValueKind.Null ? value.GetInt32() : null;
        try
        {
            await DiningRoom.TransferAsync(db, orderId, tableId);
            return new { order_id = orderId, table_id = tableId };
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(409, "transfer_invalid", exception.Message);
        }
    }


    /// <summary>
    /// Builds the live order board for Restaurante, Lavadero and Servicios stores. It is open to
    /// both the ventas and cocina permissions, and it joins customer, fork-parent and station data
    /// onto each order in memory.
    /// </summary>
    public async Task<object> RestaurantOrders(MobileUser user)
    {
        user.Require("ventas", "cocina");
        var businessType = user.Store.BusinessType;
        if (businessType is not ("Restaurante" or "Lavadero" or "Servicios"))
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes, lavaderos o servicios.");
        }
        // The cutoff is midnight UTC of the current day, so delivered (Entregada) orders drop off
        // the board once the UTC date changes, not a fixed number of hours after delivery.
        var since = DateTime.UtcNow.Date;
        // Closed and voided orders are excluded. The rest sort Pendiente 0, En preparación 1,
        // Lista 2 and every other status 3, oldest first within each group, and at most 50 are
        // returned.
        var orders = await db.RestaurantOrders
            .Include(x => x.Lines)
            .Where(x => x.Status != "Cerrada" && x.Status != "Anulada"
                && (x.Status != "Entregada" || x.CreatedAt >= since))
            .OrderBy(x => x.Status == "Pendiente" ? 0 : x.Status == "En preparación" ? 1 : x.Status == "Lista" ? 2 : 3)
            .ThenBy(x => x.CreatedAt)
            .Take(50)
            .ToListAsync();
        var reservationCutoff = DateTime.UtcNow.AddHours(-4);
        var reservations = await db.RestaurantReservations
            .Where(x => x.Status != "Completada" && x.StartsAt >= reservationCutoff)
            .OrderBy(x => x.StartsAt)
            .Take(200)
            .ToListAsync();
        // Customer ids from both the orders and the reservations are merged and de-duplicated, so
        // one customer needs only one row in the lookup.
        var customerIds = orders.Where(x => x.CustomerId.HasValue).Select(x => x.CustomerId!.Value)
            .Concat(reservations.Where(x => x.CustomerId.HasValue).Select(x => x.CustomerId!.Value)).Distinct().ToList();
        // When no order or reservation has a customer, the Contains query is skipped and an empty
        // dictionary is used.
        var customers = customerIds.Count == 0 ? new Dictionary<int, Customer>()
            : await db.Customers.AsNoTracking().Where(x => customerIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
        var forkedOrderIds = orders.Where(x => x.ForkedFromOrderId.HasValue)
            .Select(x => x.ForkedFromOrderId!.Value).Distinct().ToList();
        // Maps each parent order id to that parent's table name. A parent that is not found just
        // yields an empty forked_from_table_name later.
        var forkParents = forkedOrderIds.Count == 0 ? new Dictionary<Guid, string>()
            : await db.RestaurantOrders.AsNoTracking()
                .Where(x => forkedOrderIds.Contains(x.Id))
                .Select(x => new { x.Id, x.TableName })
                .ToDictionaryAsync(x => x.Id, x => x.TableName);
        // Station data for every order is loaded in one call. Calculate then receives that order's
        // entry, or null when there is none.
        var roundStationsByOrder = await RestaurantRoundStations.LoadAsync(db, orders.Select(x => x.Id));

        // Phone and customer_name fall back to an empty string when the order has no customer or
        // that customer id is not in the dictionary.
        return new
        {
            orders = orders.Select(o => new
            {
                id = o.Id.ToString(),
                table_id = o.TableId,
                table_name = o.TableName,
                guest = o.CustomerName,
                phone = (o.CustomerId is not null && customers.TryGetValue(o.CustomerId.Value, out var customer)) ? customer.Phone : "",
                customer_id = o.CustomerId,
                customer_name = (o.CustomerId is not null && customers.TryGetValue(o.CustomerId.Value, out var linkedCustomer)) ? linkedCustomer.Name : "",
                o.Status,
                total = o.Total,
                n_lines = o.Lines.Sum(x => x.Quantity),
                note = o.Note,
                vehicle_plate = CarWashNote.Plate(o.Note),
                vehicle = CarWashNote.Vehicle(o.Note),
                lavador_id = CarWashNote.Int(o.Note, "LavadorId:"),
                order_version = o.OrderVersion,
                updated_at = Utc(o.UpdatedAt),
                forked_from_order_id = o.ForkedFromOrderId?.ToString(),
                forked_from_table_name = o.ForkedFromOrderId.HasValue && forkParents.TryGetValue(o.ForkedFromOrderId.Value, out var parentTable) ? parentTable : "",
                fork_reason = o.ForkReason,
                stations = RestaurantRoundStations.Calculate(o, roundStationsByOrder.GetValueOrDefault(o.Id))
            })
        };
    }


    /// <summary>
    /// Lists upcoming reservations for Restaurante stores only: those not Completada that start at
    /// most four hours ago or later, earliest first, capped at 200.
    /// </summary>
    public async Task<object> RestaurantReservations(MobileUser user)
    {
        user.Require("ventas");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        var cutoff = DateTime.UtcNow.AddHours(-4);
        var reservations = await db.RestaurantReservations
            .Where(x => x.Status != "Completada" && x.StartsAt >= cutoff)
            .OrderBy(x => x.StartsAt)
            .Take(200)
            .ToListAsync();
        var customerIds = reservations.Where(x => x.CustomerId.HasValue).Select(x => x.CustomerId!.Value).Distinct().ToList();
        var customers = customerIds.Count == 0 ? new Dictionary<int, Customer>()
            : await db.Customers.AsNoTracking().Where(x => customerIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
        // The plate, vehicle and LavadorId values are parsed out of the order's Note text, the
        // same pipe-separated note that SetCarWashInt writes.
        return new
        {
            reservations = reservations.Where(x => x.Status != "Anulada" || x.StartsAt >= DateTime.UtcNow.AddHours(-4)).Select(r => new
            {
                id = r.Id.ToString(),
                table_id = r.TableId,
                table_name = r.TableName,
                guest = r.CustomerName,
                phone = (r.CustomerId is not null && customers.TryGetValue(r.CustomerId.Value, out var customer)) ? customer.Phone : "",
                customer_id = r.CustomerId,
                customer_name = (r.CustomerId is not null && customers.TryGetValue(r.CustomerId.Value, out var linkedCustomer)) ? linkedCustomer.Name : "",
                guests = r.Guests,
                status = r.Status,
                starts_at = Utc(r.StartsAt),
                ends_at = Utc(r.EndsAt),
                note = r.Note,
                updated_at = Utc(r.UpdatedAt),
                version_token = r.Version.ToString()
            })
        };
    }


    /// <summary>
    /// Creates a reservation through DiningRoom. guests must be 1 to 1000, duration_minutes 15 to
    /// 480, and starts_at any text that DateTimeOffset.TryParse accepts.
    /// </summary>
    public async Task<object> CreateRestaurantReservation(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        var tableId = (int)MobileJson.Number(input, "table_id", 1, int.MaxValue);
        var guest = MobileJson.Text(input, "guest", 120, false).Trim();
        var phone = MobileJson.Text(input, "phone", 30, true).Trim();
        var guests = (int)MobileJson.Number(input, "guests", 1, 1000);
        var duration = (int)MobileJson.Number(input, "duration_minutes", 15, 480);
        var startsText = MobileJson.Text(input, "starts_at", 80, false).Trim();
        // The parsed offset is converted with UtcDateTime before it is passed on, so "19:30-05:00"
        // is stored as 00:30 UTC on the following day.
        if (!DateTimeOffset.TryParse(startsText, out var startsOffset))
        {
            throw new MobileError(422, "reservation_invalid", "Selecciona una fecha y hora válida.");
        }

        // A client-sent request_id string makes a retry reuse the same id. The response reports
        // this request id as the reservation id.
        Guid requestId = input.TryGetProperty("request_id", out var requestRaw) && requestRaw.ValueKind == JsonValueKind.String
            ? requestRaw.GetGuid()
            : Guid.NewGuid();
        try
        {
            await DiningRoom.ReserveAsync(db, requestId, tableId, guest, phone,
                guests, startsOffset.UtcDateTime, duration,
                MobileJson.Text(input, "note", 250, true));
            // The status "Confirmada" is a fixed value in the response. It is not read back from
            // the stored reservation.
            return new { id = requestId, status = "Confirmada" };
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(409, "reservation_invalid", exception.Message);
        }
    }


    /// <summary>
    /// Changes a reservation's status only if the client's version still matches. A
    /// CheckoutException is reported as reservation_changed, meaning 409, so the app can reload and
    /// retry.
    /// </summary>
    public async Task<object> UpdateRestaurantReservationStatus(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        var id = MobileJson.Id(input, "id");
        var expectedVersion = MobileJson.Id(input, "version");
        var status = MobileJson.Text(input, "status", 30, false).Trim();
        try
        {
            await DiningRoom.ReservationStatusAsync(db, id, expectedVersion, status);
            return new { id, status };
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(409, "reservation_changed", exception.Message);
        }
    }


    /// <summary>
    /// Moves a reservation to a new start time and duration under the same version check. The 15 to
    /// 480 minute range and the UTC conversion match CreateRestaurantReservation.
    /// </summary>
    public async Task<object> UpdateRestaurantReservation(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        var id = MobileJson.Id(input, "id");
        var expectedVersion = MobileJson.Id(input, "version");
        var duration = (int)MobileJson.Number(input, "duration_minutes", 15, 480);
        var startsText = MobileJson.Text(input, "starts_at", 80, false).Trim();
        if (!DateTimeOffset.TryParse(startsText, out var starts))
        {
            throw new MobileError(422, "reservation_invalid", "Selecciona una fecha y hora válida.");
        }
        try
        {
            await DiningRoom.UpdateReservationAsync(db, id, expectedVersion,
                starts.UtcDateTime, duration);
            // The response echoes the client's new values formatted with Utc. It is not a re-read
            // of the stored reservation.
            return new { id, starts_at = Utc(starts.UtcDateTime), duration_minutes = duration };
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(409, "reservation_changed", exception.Message);
        }
    }


    /// <summary>
    /// Advances an order's status. Lavadero stores use the car-wash flow and Restaurante stores the
    /// kitchen flow, and a car-wash update can also assign a washer. When the status changes, one
    /// notification is added for each operator id the Operators query returns.
    /// </summary>
    public async Task<object> UpdateRestaurantOrderStatus(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        var id = MobileJson.Id(input, "id");
        var status = MobileJson.Text(input, "status", 30, false).Trim();
        var isCarWash = user.Store.BusinessType == "Lavadero";
        if (!isCarWash && user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes o lavaderos.");
        }
        // Each business type has its own closed set of statuses, and the comparison is ordinal, so
        // "lista" does not match "Lista".
        string[] valid = isCarWash
            ? ["Recibido", "En inventario", "Asignado", "En lavado", "Terminado"]
            : ["Pendiente", "En preparación", "Lista", "Entregada"];
        if (!valid.Contains(status, StringComparer.Ordinal))
        {
            throw new MobileError(422, "invalid_status", "El estado de la comanda no es válido.");
        }
        var order = await db.RestaurantOrders.SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new MobileError(404, "order_not_found", "La comanda no existe.");
        // The order's current status must also be in the set. A closed, voided or other-flow order
        // is refused as already closed before any change.
        if (!valid.Contains(order.Status, StringComparer.Ordinal))
        {
            throw new MobileError(409, "order_closed", "La comanda ya fue cerrada o cobrada.");
        }
        // In a car wash a status may only move forward. Recibido, En inventario or Asignado go to
        // En lavado, and En lavado goes to Terminado. Terminado has no next status, so any change
        // from it is rejected.
        if (isCarWash && !string.Equals(order.Status, status, StringComparison.Ordinal))
        {
            var expected = order.Status switch
            {
                "Recibido" or "En inventario" or "Asignado" => "En lavado",
                "En lavado" => "Terminado",
                _ => (string?)null
            };
            if (!string.Equals(expected, status, StringComparison.Ordinal))
            {
                throw new MobileError(409, "invalid_transition", $"No puedes pasar de {order.Status} a {status}. Continúa con el siguiente estado.");
            }
        }
        // A washer is accepted only if it is an active profile with the Lavador or Operario role.
        // Its id is written into the note, not into a column.
        if (isCarWash && input.TryGetProperty("professional_id", out var professionalValue) && professionalValue.ValueKind != JsonValueKind.Null)
        {
            var professionalId = professionalValue.GetInt32();
            var professional = await db.EmployeeProfiles.AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id == professionalId && x.Active && (x.Role == "Lavador" || x.Role == "Operario"));
            if (professional is null)
            {
                throw new MobileError(422, "professional_invalid", "Selecciona un lavador activo.");
            }
            order.Note = SetCarWashInt(order.Note, "LavadorId:", professionalId);
        }
        // Sending the current status again saves only the washer change, with no notification and
        // no transition check.
        if (order.Status == status)
        {
            await db.SaveChangesAsync();
            return new { id = order.Id, status = order.Status };
        }
        var previous = order.Status;
        order.Status = status;
        var operatorIds = await db.Operators.AsNoTracking().Select(x => x.Id).ToListAsync();
        // The message shows the old and new status, for example "Mesa 4: Pendiente → Lista". The
        // link leads to the car-wash yard or the kitchen page.
        db.SystemNotifications.AddRange(operatorIds.Select(operatorId => new SystemNotification
        {
            TenantId = db.CurrentTenantId,
            OperatorId = operatorId,
            Type = "comanda_estado",
            Title = isCarWash ? "Cambio de estado en lavadero" : "Cambio de estado en cocina",
            Message = $"{order.TableName}: {previous} → {status}.",
            Link = isCarWash ? $"/Lavadero/Patio?orderId={order.Id}" : $"/Restaurante/Cocina?orderId={order.Id}"
        }));
        await db.SaveChangesAsync();
        return new { id = order.Id, status = order.Status };
    }

    /// <summary>
    /// Writes or replaces a marker-and-integer pair inside a pipe-separated note and keeps the
    /// result at no more than 250 characters. The marker is found case-insensitively.
    /// </summary>
    private static string SetCarWashInt(string note, string marker, int value)
    {
        // A blank note starts from "VEHICULO|", so setting LavadorId 7 on an empty note gives
        // "VEHICULO|LavadorId:7".
        var current = string.IsNullOrWhiteSpace(note) ? "VEHICULO|" : note;
        var index = current.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // When the marker is absent, trailing pipes are trimmed before the pair is appended.
        // "VEHICULO|Placa:ABC|" becomes "VEHICULO|Placa:ABC|LavadorId:7", then it is cut at 250
        // characters.
        if (index < 0) return (current.TrimEnd('|') + $"|{marker}{value}")[..Math.Min(250, (current.TrimEnd('|') + $"|{marker}{value}").Length)];
        var start = index + marker.Length;
        var end = current.IndexOf('|', start);
        // When the marker is present, only the digits up to the next pipe are replaced.
        // "X|LavadorId:3|Y" becomes "X|LavadorId:7|Y", and a marker at the end has its whole tail
        // replaced.
        var updated = end < 0 ? current[..start] + value : current[..start] + value + current[end..];
        return updated.Length <= 250 ? updated : updated[..250];
    }


    /// <summary>
    /// Replaces the product lines of an open Restaurante order with the posted list, and also
    /// overwrites the order's customer name and note. It is allowed for ventas and cocina.
    /// </summary>
    public async Task<object> UpdateRestaurantOrder(MobileUser user, JsonElement input)
    {
        user.Require("ventas", "cocina");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }

        var id = MobileJson.Id(input, "id");
        var order = await db.RestaurantOrders.Include(x => x.Lines).SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new MobileError(404, "order_not_found", "La comanda no existe.");
        if (order.Status is "Entregada" or "Cerrada" or "Anulada")
        {
            throw new MobileError(409, "order_closed", "La comanda ya no se puede editar.");
        }
        if (!input.TryGetProperty("lines", out var values) || values.ValueKind != JsonValueKind.Array || values.GetArrayLength() == 0)
        {
            throw new MobileError(422, "invalid_lines", "La comanda debe conservar al menos un producto.");
        }

        // Every row must carry product_id of at least 1 and quantity from 1 to 1000, and an
        // invalid row fails the whole request.
        var rows = values.EnumerateArray().Select(row => new
        {
            ProductId = (int)MobileJson.Number(row, "product_id", 1, int.MaxValue),
            Quantity = (int)MobileJson.Number(row, "quantity", 1, 1000),
            Note = MobileJson.Text(row, "note", 250, true).Trim()
        }).ToList();
        // Rows for the same product are merged. Quantities are summed and distinct non-blank notes
        // are joined with " · ". For example (5, 2, "sin sal") plus (5, 1, "sin sal") becomes (5,
        // 3, "sin sal").
        var incoming = rows.GroupBy(x => x.ProductId).Select(group => new
        {
            ProductId = group.Key,
            Quantity = group.Sum(x => x.Quantity),
            Note = string.Join(" · ", group.Select(x => x.Note).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
        }).ToList();
        // The 1 to 1000 limit is checked again after merging, so two rows of 600 for one product
        // give 1200 and are rejected.
        if (incoming.Count == 0 || incoming.Any(x => x.Quantity is < 1 or > 1000))
        {
            throw new MobileError(422, "invalid_lines", "Revisa los productos y cantidades de la comanda.");
        }

        var productIds = incoming.Select(x => x.ProductId).ToList();
        // One query loads every requested product that is still active. Since incoming ids are
        // distinct, a smaller count means at least one product is inactive or missing.
        var products = await db.Products.AsNoTracking().Include(x => x.CategoryRecord)
            .Where(x => x.Active && productIds.Contains(x.Id)).ToListAsync();
        if (products.Count != productIds.Count)
        {
            throw new MobileError(422, "product_unavailable", "Uno de los productos ya no está disponible.");
        }

        // A product already on the order keeps the station of its first line, so re-saving does
        // not move it to another station. ResolveStation is used only for new products.
        var stations = order.Lines.Where(x => x.ProductId.HasValue)
            .GroupBy(x => x.ProductId!.Value).ToDictionary(x => x.Key, x => x.First().Station);
        // Only the first line per product is kept and updated. Any later duplicate lines for that
        // product are removed by the RemoveRange call below.
        var existing = order.Lines.Where(line => line.ProductId.HasValue)
            .GroupBy(line => line.ProductId!.Value)
            .ToDictionary(group => group.Key, group => group.First());
        var keptProductIds = incoming.Select(row => row.ProductId).ToHashSet();

        // Lines with no product, lines whose product is not in the request, and extra lines for a
        // product already kept, are deleted.
        // Editing therefore replaces the whole set of lines.
        db.RestaurantOrderLines.RemoveRange(order.Lines.Where(line =>
            !line.ProductId.HasValue || !keptProductIds.Contains(line.ProductId.Value)
            || !ReferenceEquals(existing[line.ProductId.Value], line)));

        foreach (var row in incoming)
        {
            var product = products.Single(x => x.Id == row.ProductId);
            // Existing lines keep their ProductName and Station and only get the new quantity and
            // note. New lines copy the product's current name.
            if (existing.TryGetValue(product.Id, out var line))
            {
                line.Quantity = row.Quantity;
                line.Note = row.Note;
            }
            else
            {
                db.RestaurantOrderLines.Add(new RestaurantOrderLine
                {
                    TenantId = db.CurrentTenantId,
                    RestaurantOrderId = order.Id,
                    ProductId = product.Id,
                    ProductName = product.Name,
                    Station = stations.GetValueOrDefault(product.Id) ?? ResolveStation(product.CategoryName, product.Name),
                    Quantity = row.Quantity,
                    Note = row.Note
                });
            }
        }

        // Both fields are overwritten on every save, so omitting them clears the stored values.
        order.CustomerName = MobileJson.Text(input, "customer_name", 120, true).Trim();
        order.Note = MobileJson.Text(input, "note", 250, true).Trim();
        await db.SaveChangesAsync();
        return new { id = order.Id, saved = true };
    }


    /// <summary>
    /// Moves selected quantities of an order's lines into a new account through DiningRoom. It
    /// checks the order version and uses the client's request id so a retried split can be
    /// recognized.
    /// </summary>
    public async Task<object> SplitRestaurantOrder(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }

        var id = MobileJson.Id(input, "id");
        var expectedVersion = MobileJson.Id(input, "version");
        var requestId = MobileJson.Id(input, "request_id");
        // line_ids and quantities are parallel arrays and must be the same length. Entry i of
        // quantities belongs to entry i of line_ids, so [A, B] with [1, 2] means one of A and two
        // of B.
        if (!input.TryGetProperty("line_ids", out var lineIds)
            || lineIds.ValueKind != JsonValueKind.Array
            || !input.TryGetProperty("quantities", out var quantities)
            || quantities.ValueKind != JsonValueKind.Array
            || lineIds.GetArrayLength() != quantities.GetArrayLength())
        {
            throw new MobileError(422, "split_invalid", "Selecciona los productos y cantidades de la nueva cuenta.");
        }

        var ids = lineIds.EnumerateArray().Select(x => x.GetGuid()).ToList();
        var amounts = quantities.EnumerateArray().Select(x => x.GetInt32()).ToList();
        try
        {
            // The response returns the id that SplitAsync reports for the new account, together
            // with the id of the order it was split from.
            return new
            {
                id = await DiningRoom.SplitAsync(db, id, expectedVersion, requestId,
                    ids, amounts, MobileJson.Text(input, "label", 120, true)),
                original_id = id
            };
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(409, "split_invalid", exception.Message);
        }
    }
}
