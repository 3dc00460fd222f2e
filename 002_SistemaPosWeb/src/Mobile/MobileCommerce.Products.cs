/*
 * Handles mobile requests for restaurant orders (comandas), the product catalog, manual inventory
 * adjustments and delivery reassignment. Each public method checks the caller's permission with
 * user.Require, reads fields from the JSON input through MobileJson, and loads the rows it needs
 * from db. It reports any rejection as a MobileError carrying an HTTP-style status and a code, and
 * returns a small anonymous object. Most methods persist with one SaveChangesAsync at the end. The
 * restaurant handlers also require a store of type "Restaurante" and call DiningRoom so that table
 * state follows the orders placed at it.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    /// <summary>
    /// Deletes an order that is still open; orders that are Entregada, Cerrada or Anulada are
    /// refused with 409 and left untouched.
    /// </summary>
    public async Task<object> DeleteRestaurantOrder(MobileUser user, JsonElement input)
    {
        user.Require("ventas", "cocina");
        if (user.Store.BusinessType != "Restaurante")
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        var id = MobileJson.Id(input, "id");
        var order = await db.RestaurantOrders.Include(x => x.Lines).SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new MobileError(404, "order_not_found", "La comanda no existe.");
        if (order.Status is "Entregada" or "Cerrada" or "Anulada")
            throw new MobileError(409, "order_closed", "La comanda ya no se puede eliminar.");
        // A table refresh is only done for seated orders; it runs while the order and its lines
        // are still loaded, before they are marked for removal.
        if (order.TableId is { } tableId) await DiningRoom.RefreshAsync(db, tableId, order.Id, false);
        // The lines are removed explicitly alongside the order, and both removals are committed by
        // the same SaveChangesAsync.
        db.RestaurantOrderLines.RemoveRange(order.Lines);
        db.RestaurantOrders.Remove(order);
        await db.SaveChangesAsync();
        return new { id, deleted = true };
    }

    /// <summary>
    /// Sets the priority, the estimated minutes and each line's production station. Unlike
    /// deletion, an order already marked Entregada can still be edited here.
    /// </summary>
    public async Task<object> UpdateRestaurantProduction(MobileUser user, JsonElement input)
    {
        user.Require("ventas", "cocina");
        if (user.Store.BusinessType != "Restaurante")
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        var id = MobileJson.Id(input, "id");
        var priority = (int)MobileJson.Number(input, "priority", 0, 2);
        var estimated = (int)MobileJson.Number(input, "estimated_minutes", 1, 240);
        var order = await db.RestaurantOrders.Include(x => x.Lines).SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new MobileError(404, "order_not_found", "La comanda no existe.");
        if (!new[] { "Pendiente", "En preparación", "Lista", "Entregada" }.Contains(order.Status, StringComparer.Ordinal))
            throw new MobileError(409, "order_closed", "La comanda ya fue cerrada o cobrada.");
        // The client must send exactly one entry per current line. If the order has 3 lines and 2
        // arrive, the count check fails with 422 and the client is told to reload.
        if (!input.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() != order.Lines.Count)
            throw new MobileError(422, "invalid_lines", "Los productos de la comanda cambiaron. Recarga e inténtalo de nuevo.");
        var stations = new Dictionary<Guid, string>();
        foreach (var line in lines.EnumerateArray())
        {
            var lineId = MobileJson.Id(line, "id");
            var station = MobileJson.Text(line, "station", 30).Trim();
            // Each entry must name a line that belongs to this order and one of the three
            // stations, compared case-sensitively.
            if (!new[] { "Cocina", "Bebidas", "Postres" }.Contains(station, StringComparer.Ordinal) || !order.Lines.Any(x => x.Id == lineId))
                throw new MobileError(422, "invalid_station", "La estación de producción no es válida.");
            // TryAdd rejects a repeated line id. Sending A,A for lines A,B fails here even though
            // the count matched. Together with the count and membership checks, this means every
            // order line gets exactly one station.
            if (!stations.TryAdd(lineId, station)) throw new MobileError(422, "invalid_lines", "Hay productos repetidos en la comanda.");
        }
        order.Priority = priority;
        order.EstimatedMinutes = estimated;
        // The lookup cannot miss, because the loop above has proven that the dictionary holds
        // every line id.
        foreach (var line in order.Lines) line.Station = stations[line.Id];
        await db.SaveChangesAsync();
        return new { id = order.Id, priority = order.Priority, estimated_time = order.EstimatedMinutes };
    }

    /// <summary>
    /// Creates a new order, using request_id as an idempotency key so that a retried request does
    /// not create the order twice.
    /// </summary>
    public async Task<object> CreateRestaurantOrder(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        if (user.Store.BusinessType != "Restaurante")
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        var requestId = input.TryGetProperty("request_id", out var rid) && rid.ValueKind == JsonValueKind.String ? rid.GetGuid() : Guid.NewGuid();
        // A retry whose id already exists returns the same id with created = true and writes
        // nothing.
        if (await db.RestaurantOrders.AnyAsync(x => x.Id == requestId)) return new { id = requestId, created = true };
        // An absent or null table_id gives a takeaway order, which is named "Para llevar" below.
        int? tableId = input.TryGetProperty("table_id", out var tableJson) && tableJson.ValueKind != JsonValueKind.Null ? tableJson.GetInt32() : null;
        RestaurantTable? table = null;
        if (tableId is { } selectedTable)
        {
            table = await db.RestaurantTables.SingleOrDefaultAsync(x => x.Id == selectedTable && x.Active)
                    ?? throw new MobileError(404, "table_not_found", "La mesa no existe o está inactiva.");
            // A CheckoutException from the seating check is turned into a 409 table_unavailable
            // error that keeps its message.
            try { await DiningRoom.EnsureSeatingAsync(db, table.Id); }
            catch (CheckoutException ex) { throw new MobileError(409, "table_unavailable", ex.Message); }
        }
        if (!input.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0)
            throw new MobileError(422, "invalid_input", "Agrega al menos un producto a la comanda.");
        // Each line becomes a tuple. Option ids are deduplicated within the line, and a missing or
        // non-array options value gives an empty list.
        var items = lines.EnumerateArray().Select(x => (productId: (int)MobileJson.Number(x, "product_id", 1, int.MaxValue), quantity: (int)MobileJson.Number(x, "quantity", 1, 10_000), note: MobileJson.Text(x, "note", 250, true).Trim(), station: MobileJson.Text(x, "station", 30, true).Trim(), options: x.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array ? options.EnumerateArray().Select(o => o.GetGuid()).Distinct().ToList() : new List<Guid>())).ToList();
        var ids = items.Select(x => x.productId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Include(x => x.CategoryRecord).Where(x => x.Active && ids.Contains(x.Id)).ToListAsync();
        // ids is distinct, so a missing or inactive product shortens the result. Requesting [4,7]
        // with only 4 active gives 1 against 2, which is a 422.
        if (products.Count != ids.Count) throw new MobileError(422, "product_unavailable", "Uno de los productos ya no está disponible.");
        var reserved = await DiningRoom.ReservedProductUnitsAsync(db, ids, null, true);
        foreach (var product in products)
        {
            // Quantities for the same product are summed across lines as long so the total cannot
            // overflow int.
            var requested = items.Where(x => x.productId == product.Id).Sum(x => (long)x.quantity);
            var committed = reserved.GetValueOrDefault(product.Id);
            // Only products with TrackStock set are checked, and units already committed to other
            // orders count against stock. With Stock 10, 6 reserved and 5 requested, 11 > 10 gives
            // a 409 whose message mentions the committed units.
            if (product.TrackStock && requested + committed > product.Stock) throw new MobileError(409, "stock_insufficient", committed > 0 ? $"Existencias insuficientes para {product.Name}; hay unidades comprometidas en otras comandas." : $"Existencias insuficientes para {product.Name}.");
        }
        var optionIds = items.SelectMany(x => x.options).Distinct().ToList();
        var modifiers = optionIds.Count == 0 ? new List<RestaurantModifierOption>() : await db.RestaurantModifierOptions.AsNoTracking().Where(x => x.Active && optionIds.Contains(x.Id)).ToListAsync();
        // The same distinct-count check applies to modifier options: one inactive or unknown
        // option rejects the whole order.
        if (modifiers.Count != optionIds.Count) throw new MobileError(422, "modifier_unavailable", "Uno de los complementos ya no está disponible.");
        // Priority and estimated minutes are optional and clamped rather than rejected. A priority
        // of 5 becomes 2, and a missing estimate defaults to 15 minutes.
        var priority = input.TryGetProperty("priority", out var priorityJson) && priorityJson.TryGetInt32(out var p) ? Math.Clamp(p, 0, 2) : 0;
        var estimated = input.TryGetProperty("estimated_minutes", out var estimatedJson) && estimatedJson.TryGetInt32(out var m) ? Math.Clamp(m, 1, 240) : 15;
        var order = new RestaurantOrder { Id = requestId, TenantId = db.CurrentTenantId, TableId = table?.Id, TableName = table?.Name ?? "Para llevar", CustomerName = MobileJson.Text(input, "customer_name", 120, true).Trim(), Note = MobileJson.Text(input, "note", 250, true).Trim(), OperatorName = user.Operator.Username, Priority = priority, EstimatedMinutes = estimated };
        foreach (var item in items)
        {
            var product = products.Single(x => x.Id == item.productId);
            var selected = modifiers.Where(x => item.options.Contains(x.Id)).Select(x => x.Name).ToList();
            // Joins the free-text note with the chosen modifier names and drops empty parts, so no
            // stray separator appears. For example, "sin cebolla" with Queso and Tocino becomes
            // "sin cebolla · Complementos: Queso, Tocino".
            var note = string.Join(" · ", new[] { item.note, selected.Count == 0 ? "" : "Complementos: " + string.Join(", ", selected) }.Where(x => x.Length > 0));
            // A valid station sent by the client wins; otherwise the station is inferred from the
            // product's category and name.
            order.Lines.Add(new RestaurantOrderLine { TenantId = db.CurrentTenantId, ProductId = product.Id, ProductName = product.Name, Station = item.station is "Cocina" or "Bebidas" or "Postres" ? item.station : ResolveStation(product.CategoryName, product.Name), Quantity = item.quantity, Note = note });
        }
        db.RestaurantOrders.Add(order);
        if (table is not null) await DiningRoom.RefreshAsync(db, table.Id, null, true);
        // On a save conflict the change tracker is cleared, so the unsaved order and any pending
        // table changes do not linger in this context, and the client gets a 409 asking it to
        // reload.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException) { db.ChangeTracker.Clear(); throw new MobileError(409, "order_changed", "La mesa o el pedido cambió. Recarga antes de enviar la comanda."); }
        return new { id = order.Id, table = order.TableName, status = order.Status };
    }

    /// <summary>
    /// Trims the value and uppercases only its first character, so "  pan dulce" becomes "Pan
    /// dulce"; an empty or blank value returns an empty string.
    /// </summary>
    private static string NameCase(string value)
    {
        var text = value.Trim();
        return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Matches keywords on the lowercased category and name together. Drinks are tested before
    /// desserts, so "Café helado" goes to Bebidas, and anything unmatched goes to Cocina.
    /// </summary>
    private static string ResolveStation(string category, string name)
    {
        var text = (category + " " + name).ToLowerInvariant();
        if (text.Contains("bebida") || text.Contains("jugo") || text.Contains("café") || text.Contains("cafe")) return "Bebidas";
        if (text.Contains("postre") || text.Contains("helado") || text.Contains("dulce")) return "Postres";
        return "Cocina";
    }

    /// <summary>
    /// Adds an active product after a uniqueness check on its code. The price is a long in cents,
    /// between 1 and 100,000,000,000.
    /// </summary>
    public async Task<object> CreateProduct(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        var code = MobileJson.Text(input, "code", 80).Trim();
        var name = MobileJson.Text(input, "name", 160).Trim();
        var category = MobileJson.Text(input, "category", 80).Trim();
        var price = MobileJson.Number(input, "price_cents", 1, 100_000_000_000);
        var stock = (int)MobileJson.Number(input, "stock", 0, 2_000_000_000);
        // Stock tracking stays on unless track_stock is the literal false; absence or any other
        // value keeps it.
        var trackStock = !input.TryGetProperty("track_stock", out var tracking) || tracking.ValueKind != JsonValueKind.False;
        int? categoryId = input.TryGetProperty("category_id", out var categoryJson) && categoryJson.ValueKind != JsonValueKind.Null
            ? categoryJson.GetInt32() : null;
        if (name.Length == 0) throw new MobileError(422, "invalid_input", "Completa el nombre del producto.");
        // With no code given, one is generated: "INT-" followed by the first 12 hex digits of a
        // new GUID, uppercased, for 16 characters in total.
        if (code.Length == 0) code = $"INT-{Guid.NewGuid():N}"[..16].ToUpperInvariant();
        if (await db.Products.AnyAsync(x => x.Code == code)) throw new MobileError(409, "product_exists", "Ya existe un producto con ese código.");
        var row = new Product
        {
            TenantId = db.CurrentTenantId, Code = code, Name = name, Category = category,
            CategoryId = categoryId, PriceCents = price, Stock = stock, TrackStock = trackStock,
            Active = true
        };
        db.Products.Add(row);
        await db.SaveChangesAsync();
        return new { id = row.Id };
    }

    /// <summary>
    /// Overwrites every editable field of an existing product. An absent category_id therefore
    /// clears the stored category id.
    /// </summary>
    public async Task<object> UpdateProduct(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var row = await db.Products.SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new MobileError(404, "product_not_found", "El producto no existe.");
        var code = MobileJson.Text(input, "code", 80).Trim();
        var name = MobileJson.Text(input, "name", 160).Trim();
        var category = MobileJson.Text(input, "category", 80).Trim();
        var price = MobileJson.Number(input, "price_cents", 1, 100_000_000_000);
        var stock = (int)MobileJson.Number(input, "stock", 0, 2_000_000_000);
        var trackStock = !input.TryGetProperty("track_stock", out var tracking) || tracking.ValueKind != JsonValueKind.False;
        int? categoryId = input.TryGetProperty("category_id", out var categoryJson) && categoryJson.ValueKind != JsonValueKind.Null
            ? categoryJson.GetInt32() : null;
        if (name.Length == 0) throw new MobileError(422, "invalid_input", "Completa el nombre del producto.");
        // An empty code keeps the current one, and the duplicate check excludes this product's own
        // row.
        if (code.Length == 0) code = row.Code;
        if (await db.Products.AnyAsync(x => x.Id != id && x.Code == code))
            throw new MobileError(409, "product_exists", "Ya existe un producto con ese código.");
        row.Code = code;
        row.Name = name;
        row.Category = category;
        row.CategoryId = categoryId;
        row.PriceCents = price;
        row.Stock = stock;
        row.TrackStock = trackStock;
        await db.SaveChangesAsync();
        return new { id = row.Id };
    }

    /// <summary>
    /// Applies a signed change to stock and records an inventory movement with the resulting stock
    /// and the acting operator.
    /// </summary>
    public async Task<object> AdjustInventory(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var delta = (int)MobileJson.Number(input, "delta", -2_000_000_000, 2_000_000_000);
        var note = MobileJson.Text(input, "note", 250, true).Trim();
        if (delta == 0) throw new MobileError(422, "invalid_input", "Indica una cantidad diferente de cero.");
        var row = await db.Products.SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new MobileError(404, "product_not_found", "El producto no existe.");
        var after = row.Stock + delta;
        // The resulting stock may not go below zero. Stock 5 with a delta of -7 gives -2, which is
        // refused with 422 before anything is changed.
        if (after < 0) throw new MobileError(422, "stock_invalid", "La existencia no puede quedar negativa.");
        row.Stock = after;
        db.InventoryMovements.Add(new InventoryMovement
        {
            TenantId = db.CurrentTenantId, ProductId = row.Id, ProductName = row.Name,
            ProductCode = row.Code, Kind = delta > 0 ? "Entrada manual" : "Salida manual", QuantityDelta = delta,
            StockAfter = after, Note = note, Actor = user.Operator.Username
        });
        await db.SaveChangesAsync();
        return new { id = row.Id, stock = row.Stock };
    }

    public async Task<object> AssignDelivery(MobileUser user, JsonElement input)
    {
        // The Repartidor role is refused before the general ventas permission check runs.
        if (user.Employee.Role == "Repartidor") throw new MobileError(403, "forbidden", "Un repartidor no puede reasignar domicilios.");
        user.Require("ventas");
        var id = MobileJson.Id(input, "id");
        var version = MobileJson.Id(input, "version");
        var courierId = MobileJson.Id(input, "courier_id");
        // The version read from the input is passed to the delivery service along with the job and
        // courier ids.
        await DeliveryService.AssignAsync(db, id, version, courierId, user.Operator.Username);
        // The job is re-read without tracking so the response shows the status, courier and
        // version stored after the assignment.
        var row = await db.DeliveryJobs.AsNoTracking().SingleAsync(x => x.Id == id);
        return new { id = row.Id, status = row.Status, courier = row.CourierName, version = row.Version };
    }
}
