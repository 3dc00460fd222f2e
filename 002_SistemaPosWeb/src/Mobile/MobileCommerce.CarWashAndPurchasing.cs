/*
 * Mobile API handlers for delivery jobs, customers, car wash vehicles, history and receptions, and
 * purchasing (suppliers, purchase orders, goods receipts, supplier payments and a summary). Each
 * handler first checks a permission through user.Require, then reads and bounds its input with
 * MobileJson or the query string. Writes go to DeliveryService, CarWashService or
 * PurchasingService, except supplier create and update, which change the context directly. After a
 * write, the affected row is read again without tracking so the response carries its stored
 * Version, which the client sends back on its next change. Service exceptions are turned into
 * MobileError responses, mostly 422; list endpoints page by a fixed 40 rows.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    /// <summary>
    /// Changes a delivery job's status. The transition and its check against the supplied version
    /// happen inside DeliveryService.StatusAsync. Unlike the sibling delivery handlers, no
    /// exception from that call is translated into a MobileError here.
    /// </summary>
    public async Task<object> UpdateDeliveryStatus(MobileUser user, JsonElement input)
    {
        user.Require("ventas", "domicilios");
        var id = MobileJson.Id(input, "id");
        var version = MobileJson.Id(input, "version");
        var next = MobileJson.Text(input, "status", 40).Trim();
        var note = MobileJson.Text(input, "note", 250, true).Trim();
        // A user whose role is exactly "Repartidor" may only touch jobs assigned to their own
        // courier record; any other role skips this query. The check runs before the service call,
        // so an unassigned courier never reaches the state change.
        if (user.Employee.Role == "Repartidor" && !await db.DeliveryJobs.AnyAsync(x => x.Id == id && x.CourierId == user.Courier!.Id))
            throw new MobileError(403, "forbidden", "Este domicilio no está asignado a tu perfil.");
        await DeliveryService.StatusAsync(db, id, version, next, note, user.Operator.Username);
        // Read again after the service call, with AsNoTracking, so the returned Status and Version
        // come from a fresh untracked instance of the saved row.
        var job = await db.DeliveryJobs.AsNoTracking().SingleAsync(x => x.Id == id);
        // delivered stays null until the job has a DeliveredUtc value.
        return new { job.Id, job.Status, job.Version, delivered = job.DeliveredUtc is null ? null : Utc(job.DeliveredUtc.Value) };
    }

    /// <summary>
    /// Records money collected on a delivery job. Amount, method and note are passed to
    /// DeliveryService.CollectAsync, and a CheckoutException from it becomes a 422
    /// "collection_invalid".
    /// </summary>
    public async Task<object> CollectDelivery(MobileUser user, JsonElement input)
    {
        user.Require("ventas", "domicilios");
        var id = MobileJson.Id(input, "id");
        var version = MobileJson.Id(input, "version");
        // The assignment check comes before the amount is parsed, so an unassigned courier gets
        // 403 even when the amount is also invalid.
        if (user.Employee.Role == "Repartidor" && !await db.DeliveryJobs.AnyAsync(x => x.Id == id && x.CourierId == user.Courier!.Id))
            throw new MobileError(403, "forbidden", "Este domicilio no está asignado a tu perfil.");
        // Amount is in integer cents, from 1 up to 100,000,000,000.
        var amount = MobileJson.Number(input, "amount_cents", 1, 100_000_000_000);
        var method = MobileJson.Text(input, "method", 30).Trim();
        var note = MobileJson.Text(input, "note", 250, true).Trim();
        try { await DeliveryService.CollectAsync(db, id, version, amount, method, note, user.Operator.Username); }
        catch (CheckoutException exception) { throw new MobileError(422, "collection_invalid", exception.Message); }
        var job = await db.DeliveryJobs.AsNoTracking().SingleAsync(x => x.Id == id);
        // The response echoes the collection fields as stored, so the client sees exactly what the
        // service saved, not its own input.
        return new { job.Id, job.Version, collected_cents = job.CollectedCents, method = job.CollectionMethod, collected = job.CollectedUtc is null ? null : Utc(job.CollectedUtc.Value) };
    }

    /// <summary>
    /// Marks a delivery as delivered, passing the optional received_by, observation and
    /// evidence_url texts to DeliveryService.ConfirmDeliveryAsync. These values are passed
    /// untrimmed, while the status and collection handlers trim their texts.
    /// </summary>
    public async Task<object> ConfirmDelivery(MobileUser user, JsonElement input)
    {
        user.Require("ventas", "domicilios");
        var id = MobileJson.Id(input, "id");
        var version = MobileJson.Id(input, "version");
        if (user.Employee.Role == "Repartidor" && !await db.DeliveryJobs.AnyAsync(x => x.Id == id && x.CourierId == user.Courier!.Id))
            throw new MobileError(403, "forbidden", "Este domicilio no está asignado a tu perfil.");
        try { await DeliveryService.ConfirmDeliveryAsync(db, id, version, MobileJson.Text(input, "received_by", 120, true), MobileJson.Text(input, "observation", 250, true), MobileJson.Text(input, "evidence_url", 500, true), user.Operator.Username); }
        catch (CheckoutException exception) { throw new MobileError(422, "delivery_invalid", exception.Message); }
        var job = await db.DeliveryJobs.AsNoTracking().SingleAsync(x => x.Id == id);
        return new { job.Id, job.Status, job.Version, delivered = job.DeliveredUtc is null ? null : Utc(job.DeliveredUtc.Value) };
    }

    /// <summary>
    /// Registers a problem on a delivery job, with an optional rescheduled time. Service validation
    /// failures become a 422 "delivery_incident_invalid".
    /// </summary>
    public async Task<object> DeliveryIncident(MobileUser user, JsonElement input)
    {
        user.Require("ventas", "domicilios");
        var id = MobileJson.Id(input, "id");
        var version = MobileJson.Id(input, "version");
        if (user.Employee.Role == "Repartidor" && !await db.DeliveryJobs.AnyAsync(x => x.Id == id && x.CourierId == user.Courier!.Id))
            throw new MobileError(403, "forbidden", "Este domicilio no está asignado a tu perfil.");
        DateTime? scheduled = null;
        // scheduled_at is used only when it is a JSON string that DateTime.TryParse accepts. A
        // missing, non-string or unparseable value is ignored rather than rejected, and the
        // incident is saved with scheduled left null.
        if (input.TryGetProperty("scheduled_at", out var value) && value.ValueKind == JsonValueKind.String && DateTime.TryParse(value.GetString(), out var parsed)) scheduled = parsed;
        try { await DeliveryService.RegisterIncidentAsync(db, id, version, MobileJson.Text(input, "issue_type", 40), MobileJson.Text(input, "note", 250, true), scheduled, user.Operator.Username); }
        catch (CheckoutException exception) { throw new MobileError(422, "delivery_incident_invalid", exception.Message); }
        var job = await db.DeliveryJobs.AsNoTracking().SingleAsync(x => x.Id == id);
        return new { job.Id, job.Status, job.Version, job.IssueType, scheduled = job.ScheduledUtc is null ? null : Utc(job.ScheduledUtc.Value) };
    }

    /// <summary>
    /// Lists customers 40 per page, ordered by full name, optionally filtered by a search text
    /// matched against name or document.
    /// </summary>
    public async Task<object> Customers(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas", "clientes");
        var page = GetPage(query);
        var search = query["search"].ToString().Trim();
        // An empty search matches every customer. The null check on Document keeps customers
        // without a document from being tested with Contains.
        var customers = db.Customers.AsNoTracking().Where(x => search.Length == 0 || x.FullName.Contains(search) || (x.Document != null && x.Document.Contains(search)));
        // The total is counted on the filtered query before paging, so has_next can be computed.
        // For example, with 85 matches, page 2 gives 80 < 85 (more rows), and page 3 gives 120 <
        // 85 (none).
        var total = await customers.CountAsync();
        var items = await customers.OrderBy(x => x.FullName).Skip((page - 1) * 40).Take(40)
            .Select(x => new { x.Id, name = x.FullName, document = x.Document, phone = x.Phone, email = x.Email, delivery_address = x.DeliveryAddress, x.ReferencePoint, x.IsActive, credit_enabled = x.CreditEnabled, credit_limit_cents = (long)Math.Round(x.CreditLimit * 100m), balance_cents = (long)Math.Round(x.CreditBalance * 100m), last_debit = x.LastCreditChargeUtc }).ToListAsync();
        return new { items, page, has_next = page * 40 < total };
    }

    /// <summary>
    /// Searches car wash vehicles by plate, returning at most 30 rows ordered by plate. Only stores
    /// whose BusinessType is "Lavadero" may call it; others get 409.
    /// </summary>
    public async Task<object> CarWashVehicles(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas", "clientes");
        if (user.Store.BusinessType != "Lavadero") throw new MobileError(409, "business_type_invalid", "Esta función solo está disponible para lavaderos.");
        // The search is upper-cased because the SQL compares it with UPPER(Placa); a blank search
        // matches every vehicle of the store.
        var search = query["search"].ToString().Trim().ToUpperInvariant();
        if (search.Length > 30) throw new MobileError(422, "invalid_input", "La placa es demasiado larga.");
        // Runs before the raw query, which reads the VehiculosLavadero table directly instead of
        // going through an EF entity set.
        await LavaderoVehicleSchema.EnsureAsync(db);
        // Two SQL texts are needed because SQLite concatenates with || and uses the TenantId
        // column, while the other provider uses CONCAT and TiendaId. The {0} and {1} placeholders
        // become query parameters bound by SqlQueryRaw.
        var sql = db.Database.IsSqlite()
            ? "SELECT Id, Placa AS Plate, TipoVehiculo AS VehicleType, MarcaModelo AS BrandModel, Color, NombreCliente AS CustomerName, DocumentoCliente AS CustomerDocument FROM VehiculosLavadero WHERE TenantId = {0} AND ({1} = '' OR UPPER(Placa) LIKE '%' || {1} || '%') ORDER BY Placa LIMIT 30"
            : "SELECT Id, Placa AS Plate, TipoVehiculo AS VehicleType, MarcaModelo AS BrandModel, Color, NombreCliente AS CustomerName, DocumentoCliente AS CustomerDocument FROM VehiculosLavadero WHERE TiendaId = {0} AND ({1} = '' OR UPPER(Placa) LIKE CONCAT('%', {1}, '%')) ORDER BY Placa LIMIT 30";
        // Rows are mapped onto LavaderoVehicleRecord by column alias, so the aliases in both SQL
        // texts must match that record's property names.
        var rows = await db.Database.SqlQueryRaw<LavaderoVehicleRecord>(sql, db.CurrentTenantId, search).ToListAsync();
        return new
        {
            items = rows.Select(x => new
            {
                x.Id,
                plate = x.Plate,
                vehicle_type = x.VehicleType,
                brand_model = x.BrandModel,
                color = x.Color,
                customer_name = x.CustomerName,
                customer_document = x.CustomerDocument
            }).ToArray()
        };
    }

    /// <summary>
    /// Builds a paged car wash activity history. It merges three sources newest first: completed
    /// sales orders with a CarWash item, pending transactions with a CarWash item, and closed cash
    /// register sessions.
    /// </summary>
    public async Task<object> CarWashHistory(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");
        if (user.Store.BusinessType != "Lavadero") throw new MobileError(409, "business_type_invalid", "Esta función solo está disponible para lavaderos.");
        // Page size is 40, but the query asks for 41 rows so the extra row can signal has_next
        // without a separate count.
        var page = GetPage(query);
        var search = query["search"].ToString().Trim().ToUpperInvariant();
        if (search.Length > 30) throw new MobileError(422, "invalid_input", "La placa es demasiado larga.");
        await LavaderoVehicleSchema.EnsureAsync(db);
        // UtcDate turns the requested local date into UTC using the store's time zone. The upper
        // bound is later moved one day forward, so "to" is an inclusive calendar day.
        var from = UtcDate(query["from"].ToString(), user.Store.TimeZoneId);
        var to = UtcDate(query["to"].ToString(), user.Store.TimeZoneId);
        if (to < from) throw new MobileError(422, "invalid_range", "La fecha final es anterior a la fecha inicial.");
        var status = query["status"].ToString().Trim();
        // vehicle_id is optional; NullableId yields null when the parameter is absent.
        var vehicle = NullableId(query["vehicle_id"].ToString(), "vehicle_id");
        var cashierRaw = query["cashier_id"].ToString();
        // A blank cashier_id means no cashier filter, and any non-integer value is rejected with
        // 422.
        int? cashier = string.IsNullOrWhiteSpace(cashierRaw) ? null : (int.TryParse(cashierRaw, out var parsedCashier) ? parsedCashier : throw new MobileError(422, "invalid_input", "El cajero indicado no es válido."));
        var method = query["method"].ToString().Trim();
        if (method.Length > 30) throw new MobileError(422, "invalid_input", "El método de pago es demasiado largo.");

        // Placeholders: {0} store, {1} status, {2} start, {3} exclusive end, {4} vehicle, {5}
        // cashier, {6} method, {7} limit, {8} offset, {9} plate search. Sales orders in Cancelled
        // or Operational state also appear when UpdatedUtc falls in the window, whatever {1} says.
        // Pending transactions and cash sessions appear only when no vehicle filter is given. Cash
        // sessions ignore the status and plate filters, report "Diferencia" when expected and
        // counted cash differ, and match the method filter by LIKE against the literal "Arqueo de
        // caja".
        var sql = db.Database.IsSqlite() ? """
            SELECT s.Id, s.CashierName, '' AS TransactionId, s.CompletedUtc, s.UpdatedUtc, s.Status, s.PaymentMethod AS Method, s.Total
            FROM SaleOrders s
            WHERE s.TenantId = {0}
              AND EXISTS (
                  SELECT 1 FROM SaleOrderItems i
                  WHERE i.TenantId = s.TenantId AND i.SaleOrderId = s.Id AND i.ServiceType = 'CarWash'
                    AND ({9} = '' OR EXISTS (SELECT 1 FROM VehiculosLavadero v WHERE v.TenantId = s.TenantId AND v.Id = i.ServiceVehicleId AND UPPER(v.Placa) LIKE '%' || {9} || '%'))
              )
              AND ((({1} = '' OR s.Status = {1}) AND s.CompletedUtc >= {2} AND s.CompletedUtc < {3}) OR (s.Status IN ('Cancelled', 'Operational') AND s.UpdatedUtc >= {2} AND s.UpdatedUtc < {3}))
              AND ({4} IS NULL OR EXISTS (SELECT 1 FROM SaleOrderItems i WHERE i.TenantId = s.TenantId AND i.SaleOrderId = s.Id AND i.ServiceType = 'CarWash' AND i.ServiceVehicleId = {4}))
              AND ({5} IS NULL OR s.CashierId = {5})
              AND ({6} = '' OR s.PaymentMethod = {6})
            UNION ALL
            SELECT p.Id, p.CashierName, p.TransactionId, p.CompletedUtc, p.CreatedUtc AS UpdatedUtc, p.Status, p.PaymentMethodName AS Method, p.TotalAmount AS Total
            FROM PendingTransactions p
            WHERE p.TenantId = {0}
              AND EXISTS (SELECT 1 FROM PendingTransactionItems i WHERE i.TenantId = p.TenantId AND i.PendingTransactionId = p.Id AND i.ServiceType = 'CarWash'
                  AND ({9} = '' OR EXISTS (SELECT 1 FROM VehiculosLavadero v WHERE v.TenantId = p.TenantId AND v.Id = i.ServiceVehicleId AND UPPER(v.Placa) LIKE '%' || {9} || '%')))
              AND p.CompletedUtc >= {2} AND p.CompletedUtc < {3}
              AND ({1} = '' OR p.Status = {1})
              AND {4} IS NULL
              AND ({5} IS NULL OR p.CashierId = {5})
              AND ({6} = '' OR p.PaymentMethodName = {6})
            UNION ALL
            SELECT CAST(c.OperationVersion AS TEXT) AS Id, c.ClosedBy AS CashierName, '' AS TransactionId, c.ClosedUtc AS CompletedUtc, c.ClosedUtc AS UpdatedUtc, CASE WHEN c.ExpectedCash = c.CountedCash THEN 'Completed' ELSE 'Diferencia' END AS Status,
                'Arqueo de caja' AS Method, c.CountedCash AS Total
            FROM CajaSesiones c
            WHERE c.TenantId = {0} AND c.ClosedUtc >= {2} AND c.ClosedUtc < {3} AND {4} IS NULL
              AND ({5} IS NULL OR c.OperatorId = {5}) AND ({6} = '' OR 'Arqueo de caja' LIKE '%' || {6} || '%')
            ORDER BY CompletedUtc DESC, Id DESC
            LIMIT ({7}) OFFSET ({8})
            """ : """
            SELECT s.Id, s.CashierName, '' AS TransactionId, s.CompletedUtc, s.UpdatedUtc, s.Status, s.PaymentMethod AS Method, s.Total
            FROM SaleOrders s
            WHERE s.TiendaId = {0}
              AND EXISTS (
                  SELECT 1 FROM SaleOrderItems i
                  WHERE i.TiendaId = s.TiendaId AND i.SaleOrderId = s.Id AND i.ServiceType = 'CarWash'
                    AND ({9} = '' OR EXISTS (SELECT 1 FROM VehiculosLavadero v WHERE v.TiendaId = s.TiendaId AND v.Id = i.ServiceVehicleId AND UPPER(v.Placa) LIKE CONCAT('%', {9}, '%')))
              )
              AND ((({1} = '' OR s.Status = {1}) AND s.CompletedUtc >= {2} AND s.CompletedUtc < {3}) OR (s.Status IN ('Cancelled', 'Operational') AND s.UpdatedUtc >= {2} AND s.UpdatedUtc < {3}))
              AND ({4} IS NULL OR EXISTS (SELECT 1 FROM SaleOrderItems i WHERE i.TiendaId = s.TiendaId AND i.SaleOrderId = s.Id AND i.ServiceType = 'CarWash' AND i.ServiceVehicleId = {4}))
              AND ({5} IS NULL OR s.CashierId = {5})
              AND ({6} = '' OR s.PaymentMethod = {6})
            UNION ALL
            SELECT p.Id, p.CashierName, p.TransactionId, p.CompletedUtc, p.CreatedUtc AS UpdatedUtc, p.Status, p.PaymentMethodName AS Method, p.TotalAmount AS Total
            FROM PendingTransactions p
            WHERE p.TiendaId = {0}
              AND EXISTS (SELECT 1 FROM PendingTransactionItems i WHERE i.TiendaId = p.TiendaId AND i.PendingTransactionId = p.Id AND i.ServiceType = 'CarWash'
                  AND ({9} = '' OR EXISTS (SELECT 1 FROM VehiculosLavadero v WHERE v.TiendaId = p.TiendaId AND v.Id = i.ServiceVehicleId AND UPPER(v.Placa) LIKE CONCAT('%', {9}, '%'))))
              AND p.CompletedUtc >= {2} AND p.CompletedUtc < {3}
              AND ({1} = '' OR p.Status = {1})
              AND {4} IS NULL
              AND ({5} IS NULL OR p.CashierId = {5})
              AND ({6} = '' OR p.PaymentMethodName = {6})
            UNION ALL
            SELECT CAST(c.OperationVersion AS CHAR(64)) AS Id, c.ClosedBy AS CashierName, '' AS TransactionId, c.ClosedUtc AS CompletedUtc, c.ClosedUtc AS UpdatedUtc, IF(c.ExpectedCash = c.CountedCash, 'Completed', 'Diferencia') AS Status,
                'Arqueo de caja' AS Method, c.CountedCash AS Total
            FROM CajaSesiones c
            WHERE c.TiendaId = {0} AND c.ClosedUtc >= {2} AND c.ClosedUtc < {3} AND {4} IS NULL
              AND ({5} IS NULL OR c.OperatorId = {5}) AND ({6} = '' OR CONVERT('Arqueo de caja' USING utf8mb4) LIKE CONCAT('%', {6}, '%'))
            ORDER BY CompletedUtc DESC, Id DESC
            LIMIT {7} OFFSET {8}
            """;
        // For example, page 3 sends offset (3 - 1) * 40 = 80 and limit 41. The end bound is
        // to.AddDays(1), so from = to = one day yields a 24-hour window.
        var rows = await db.Database.SqlQueryRaw<LavaderoHistoryRecord>(sql, user.Store.Id, status, from, to.AddDays(1), vehicle, cashier, method, 41, (page - 1) * 40, search).ToListAsync();
        // Only the first 40 rows are returned, and has_next is true exactly when the 41st row came
        // back.
        return new { items = rows.Take(40).Select(x => new { id = x.Id, cashier_name = x.CashierName, transaction_id = x.TransactionId, at = Utc(x.CompletedUtc), updated_at = Utc(x.UpdatedUtc), status = x.Status, method = x.Method, total_cents = (long)Math.Round(x.Total * 100m) }), page, has_next = rows.Count > 40 };
    }

    /// <summary>
    /// Creates a car wash pickup, delivery or transfer reception with its vehicle data, checklist,
    /// signature and service lines. It requires the "domicilios" permission and a "Lavadero" store.
    /// </summary>
    public async Task<object> CreateCarWashReception(MobileUser user, JsonElement input)
    {
        user.Require("domicilios");
        if (user.Store.BusinessType != "Lavadero") throw new MobileError(409, "business_type_invalid", "Esta función solo está disponible para lavaderos.");
        // Both schema checks run before CarWashService writes delivery and checklist data.
        await LavaderoDeliverySchema.EnsureAsync(db);
        await LavaderoCheckListSchema.EnsureAsync(db);
        var mode = MobileJson.Text(input, "mode", 20);
        // mode must be exactly one of the three lowercase values; any other text, including a
        // different case, is rejected.
        if (mode is not ("domicilio" or "recogida" or "traslado")) throw new MobileError(422, "invalid_input", "El tipo de recepción no es válido.");
        var requestId = MobileJson.Id(input, "request_id");
        var rawLines = input.GetProperty("lines");
        if (rawLines.ValueKind != JsonValueKind.Array) throw new MobileError(422, "invalid_input", "Agrega al menos un servicio.");
        // Each line carries a service_id of at least 1 and a quantity from 1 to 1000. Every line
        // is parsed before the service is called, so one bad line stops the whole request.
        var lines = rawLines.EnumerateArray().Select(x => new CarWashReceptionLine((int)MobileJson.Number(x, "service_id", 1, int.MaxValue), (int)MobileJson.Number(x, "quantity", 1, 1000))).ToList();
        if (lines.Count == 0) throw new MobileError(422, "invalid_input", "Agrega al menos un servicio.");
        try
        {
            // owner_confirmation and driver_confirmation are read without the optional flag,
            // unlike the other checklist texts. requires_service_order is true only for a JSON
            // literal true. The signature data URL may be up to 300,000 characters.
            var id = await CarWashService.CreateReceptionAsync(db, requestId, mode, MobileJson.Text(input, "plate", 30), MobileJson.Text(input, "vehicle_type", 80), MobileJson.Text(input, "brand_model", 120, true), MobileJson.Text(input, "color", 80, true), MobileJson.Text(input, "customer_name", 120, true), MobileJson.Text(input, "customer_document", 30, true), MobileJson.Text(input, "address", 250, true), MobileJson.Text(input, "reference", 250, true), MobileJson.Text(input, "note", 250, true), MobileJson.Text(input, "check_conditions", 350, true), MobileJson.Text(input, "check_exterior", 350, true), MobileJson.Text(input, "check_interior", 350, true), MobileJson.Text(input, "check_damages", 350, true), MobileJson.Text(input, "check_keys", 100, true), MobileJson.Text(input, "check_belongings", 350, true), MobileJson.Text(input, "check_fuel", 60, true), MobileJson.Text(input, "check_observations", 350, true), MobileJson.Text(input, "owner_confirmation", 20, false), MobileJson.Text(input, "driver_confirmation", 20, false), MobileJson.Text(input, "signature_data_url", 300000, true), MobileJson.Text(input, "signed_by", 120, true), input.TryGetProperty("requires_service_order", out var requiresOrder) && requiresOrder.ValueKind == JsonValueKind.True, lines, user.Operator.Username, user.Store.TimeZoneId);
            return new { id, request_id = requestId };
        }
        catch (CheckoutException exception)
        {
            // A CheckoutException with code "mobile_uuid_conflict" becomes a 409, and every other
            // reception failure becomes a 422.
            throw new MobileError(exception.Code == "mobile_uuid_conflict" ? 409 : 422, "reception_invalid", exception.Message);
        }
    }

    /// <summary>
    /// Lists suppliers 40 per page by name, with a text search over name, document and contact, and
    /// a status filter.
    /// </summary>
    public async Task<object> Suppliers(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        var page = GetPage(query);
        var search = query["search"].ToString().Trim();
        var status = query["status"].ToString().Trim();
        // status "" matches all suppliers, "active" and "inactive" filter on Active, and any other
        // value matches none, because every branch of the status test is then false.
        var suppliers = db.Suppliers.AsNoTracking().Where(x => (search.Length == 0 || x.Name.Contains(search) || x.Document.Contains(search) || (x.Contact != null && x.Contact.Contains(search))) && (status == "" || (status == "active" && x.Active) || (status == "inactive" && !x.Active)));
        var total = await suppliers.CountAsync();
        var items = await suppliers.OrderBy(x => x.Name).Skip((page - 1) * 40).Take(40)
            .Select(x => new { x.Id, name = x.Name, document = x.Document, contact = x.Contact, phone = x.Phone, email = x.Email, address = x.Address, credit_days = x.CreditDays, x.Active, version = x.Version }).ToListAsync();
        return new { items, page, has_next = page * 40 < total };
    }

    /// <summary>
    /// Returns one supplier and its 20 most recent goods receipts, newest first. An unknown id
    /// yields 404.
    /// </summary>
    public async Task<object> SupplierDetail(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        // The query string value is wrapped by IdInput so it can go through the same
        // MobileJson.Number bounds check as JSON input (1 to int.MaxValue).
        var id = (int)MobileJson.Number(IdInput(query["supplier_id"].ToString()), "supplier_id", 1, int.MaxValue);
        var supplier = await db.Suppliers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id) ?? throw new MobileError(404, "supplier_not_found", "Proveedor no encontrado");
        // balance_cents is computed from the decimal difference before rounding. For example,
        // total 100.00 and paid 40.50 give 5950.
        var receipts = await db.GoodsReceipts.AsNoTracking().Where(x => x.SupplierId == id).OrderByDescending(x => x.ReceivedUtc).Take(20).Select(x => new { x.Id, x.Version, number = x.Number, received = Utc(x.ReceivedUtc), x.CreditDays, status = x.PaymentStatus, total_cents = (long)Math.Round(x.TotalCost * 100m), paid_cents = (long)Math.Round(x.PaidCost * 100m), balance_cents = (long)Math.Round((x.TotalCost - x.PaidCost) * 100m), x.Reference }).ToListAsync();
        return new { supplier = new { supplier.Id, supplier.Version, name = supplier.Name, document = supplier.Document, supplier.Contact, supplier.Phone, supplier.Email, supplier.Address, credit_days = supplier.CreditDays, supplier.Active }, receipts };
    }

    /// <summary>
    /// Product picker for purchasing: up to 30 active products by name, matched on name, SKU or
    /// barcode. Each row includes the current cost in cents.
    /// </summary>
    public async Task<object> PurchaseProducts(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        var search = query["search"].ToString().Trim();
        var products = await db.Products.AsNoTracking().Where(x => x.IsActive && (search.Length == 0 || x.Name.Contains(search) || x.Sku.Contains(search) || x.Barcode.Contains(search))).OrderBy(x => x.Name).Take(30).Select(x => new { x.Id, name = x.Name, sku = x.Sku, barcode = x.Barcode, cost_cents = (long)Math.Round(x.Cost * 100m), x.Version }).ToListAsync();
        return new
        {
            products
        };
    }

    /// <summary>
    /// Returns the 50 most recently created purchase orders, with no paging or filters.
    /// </summary>
    public async Task<object> PurchaseOrders(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        var orders = await db.PurchaseOrders.AsNoTracking().Include(x => x.Supplier).OrderByDescending(x => x.CreatedUtc).Take(50).Select(x => new { x.Id, x.Version, number = x.Number, supplier = x.Supplier!.Name, received = Utc(x.ReceivedUtc), status = x.Status, payment_status = x.PaymentStatus, total_cents = (long)Math.Round(x.TotalCost * 100m), paid_cents = (long)Math.Round(x.PaidCost * 100m), balance_cents = (long)Math.Round((x.TotalCost - x.PaidCost) * 100m), lines = x.Lines.Count, received_lines = x.Lines.Count(y => y.ReceivedQuantity >= y.Quantity) }).ToListAsync();
        return new { orders };
    }

    /// <summary>
    /// Creates a purchase order from supplier_id, request_id, credit terms, a note and item lines,
    /// through PurchasingService.CreateOrderAsync.
    /// </summary>
    public async Task<object> CreatePurchaseOrder(MobileUser user, JsonElement input)
    {
        user.Require("compras");
        var supplierId = (int)MobileJson.Number(input, "supplier_id", 1, int.MaxValue);
        var requestId = MobileJson.Id(input, "request_id");
        // credit is true only for a JSON literal true; a missing or other value means no credit.
        var credit = input.TryGetProperty("credit", out var creditNode) && creditNode.ValueKind == JsonValueKind.True;
        // credit_days falls back to 30 when absent or not an Int32; this handler applies no range
        // check to it.
        var creditDays = input.TryGetProperty("credit_days", out var days) && days.TryGetInt32(out var value) ? value : 30;
        var rawItems = input.GetProperty("items");
        if (rawItems.ValueKind != JsonValueKind.Array) throw new MobileError(422, "invalid_input", "Agrega productos al pedido.");
        // Each item needs a quantity of 1 to 1,000,000 and a unit cost in cents of 1 to
        // 1,000,000,000, divided by 100m into a decimal. For example, 12550 becomes 125.50.
        var items = rawItems.EnumerateArray().Select(x => new OrderItem((int)MobileJson.Number(x, "product_id", 1, int.MaxValue), (int)MobileJson.Number(x, "quantity", 1, 1_000_000), MobileJson.Number(x, "unit_cost_cents", 1, 1_000_000_000) / 100m)).ToList();
        try
        {
            var id = await new PurchasingService(db).CreateOrderAsync(requestId, supplierId, credit, creditDays, MobileJson.Text(input, "note", 250, true), items);
            return new { id, request_id = requestId };
        }
        catch (InvalidOperationException exception) { throw new MobileError(422, "invalid_input", exception.Message); }
    }

    /// <summary>
    /// Records goods received against a purchase order, optionally paying at once and optionally
    /// storing a photo of the invoice. The order is then read again for its new totals and version.
    /// </summary>
    public async Task<object> ReceivePurchaseOrder(MobileUser user, JsonElement input)
    {
        user.Require("compras");
        var orderId = (int)MobileJson.Number(input, "order_id", 1, int.MaxValue);
        var requestId = MobileJson.Id(input, "request_id");
        var version = MobileJson.Id(input, "version");
        var pay = input.TryGetProperty("pay_now", out var pending) && pending.ValueKind == JsonValueKind.True;
        var creditDays = input.TryGetProperty("credit_days", out var days) && days.TryGetInt32(out var value) ? value : 30;
        var method = MobileJson.Text(input, "method", 60, true);
        var reference = MobileJson.Text(input, "reference", 100, true);
        var paymentReference = MobileJson.Text(input, "payment_reference", 100, true);
        var photo = MobileJson.Text(input, "photo_base64", 8_000_000, true);
        var rawLines = input.GetProperty("lines");
        if (rawLines.ValueKind != JsonValueKind.Array) throw new MobileError(422, "invalid_input", "Indica los productos recibidos.");
        // Unlike order creation, a received quantity may be 0, so a line can be listed as not yet
        // received.
        var lines = rawLines.EnumerateArray().Select(x => new ReceiptItem((int)MobileJson.Number(x, "line_id", 1, int.MaxValue), (int)MobileJson.Number(x, "quantity", 0, 1_000_000))).ToList();
        if (lines.Count == 0) throw new MobileError(422, "invalid_input", "Indica al menos un producto recibido.");
        try
        {
            string? photoPath = null;
            // An empty photo_base64 skips the upload, and photo_url stays null.
            if (photo.Length > 0)
            {
                // Everything up to the first comma is dropped, so a data URL such as
                // "data:image/jpeg;base64,AAAA" is reduced to "AAAA". A bare base64 string is used
                // as given.
                var comma = photo.IndexOf(','); var content = comma >= 0 ? photo[(comma + 1)..] : photo;
                byte[] bytes;
                try { bytes = Convert.FromBase64String(content); } catch (FormatException) { throw new MobileError(422, "invalid_input", "La foto de la factura no es válida."); }
                // The size limit is checked on the decoded bytes, not on the base64 text, which
                // may itself be up to 8,000,000 characters.
                if (bytes.Length > 900_000) throw new MobileError(422, "invalid_input", "La foto comprimida no puede superar 900 KB.");
                // WebRootPath can be null when the host has no web root, so the code falls back to
                // ContentRootPath/wwwroot. Files are grouped per tenant by the tenant Guid in "N"
                // format.
                var directory = Path.Combine(environment.WebRootPath ?? Path.Combine(environment.ContentRootPath, "wwwroot"), "uploads", "receipts", db.CurrentTenantId.ToString("N"));
                Directory.CreateDirectory(directory);
                // A fresh Guid names each file, so uploads never overwrite one another. The
                // extension is always .jpg.
                var fileName = $"{Guid.NewGuid():N}.jpg";
                await File.WriteAllBytesAsync(Path.Combine(directory, fileName), bytes);
                photoPath = $"/uploads/receipts/{db.CurrentTenantId:N}/{fileName}";
                // The public photo path is added to the receipt reference, after any reference
                // text the user gave, separated by " · ".
                reference = string.IsNullOrWhiteSpace(reference) ? "Foto: " + photoPath : reference.Trim() + " · Foto: " + photoPath;
            }
            await new PurchasingService(db).ReceiveAsync(orderId, version, requestId, lines, pay, creditDays, method, reference, paymentReference, user.Operator.Username, null);
            var order = await db.PurchaseOrders.AsNoTracking().SingleAsync(x => x.Id == orderId);
            return new { id = order.Id, version = order.Version, received_cents = order.ReceivedCents, paid_cents = order.PaidCents, fully_received = order.FullyReceived, photo_url = photoPath };
        }
        catch (InvalidOperationException exception) { throw new MobileError(422, "invalid_input", exception.Message); }
    }

    /// <summary>
    /// Lists goods receipts that still have a balance, ordered by due date (received date plus
    /// credit days), and returns the first 40.
    /// </summary>
    public async Task<object> SupplierPaymentList(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        var receiptsQuery = db.GoodsReceipts.AsNoTracking().Include(x => x.Supplier).Where(x => x.TotalCost - x.PaidCost > 0).OrderBy(x => x.ReceivedUtc.AddDays(x.CreditDays));
        var total = await receiptsQuery.CountAsync();
        var receipts = await receiptsQuery.Take(40).Select(x => new { x.Id, x.Version, number = x.Number, supplier = x.Supplier!.Name, since = Utc(x.ReceivedUtc), due = Utc(x.ReceivedUtc.AddDays(x.CreditDays)), total_cents = (long)Math.Round(x.TotalCost * 100m), paid_cents = (long)Math.Round(x.PaidCost * 100m), balance_cents = (long)Math.Round((x.TotalCost - x.PaidCost) * 100m) }).ToListAsync();
        // has_more compares the full count with the rows returned; for example, 55 open receipts
        // give 40 rows and has_more true.
        return new { receipts, has_more = total > receipts.Count };
    }

    /// <summary>
    /// Registers a payment on a goods receipt through PurchasingService.PayAsync. The receipt is
    /// then read again, and the response gives the new version, the paid amount and the remaining
    /// balance in cents.
    /// </summary>
    public async Task<object> SupplierPayment(MobileUser user, JsonElement input)
    {
        user.Require("compras");
        var id = MobileJson.Id(input, "receipt_id");
        // Amount arrives in cents from 1 to 100,000,000,000 and is divided by 100m; 2500 becomes
        // 25.00.
        var amount = MobileJson.Number(input, "amount_cents", 1, 100_000_000_000) / 100m;
        // method is required here (optional flag false), while reference may be blank.
        var method = MobileJson.Text(input, "method", 60, false);
        var reference = MobileJson.Text(input, "reference", 100, true);
        try
        {
            await new PurchasingService(db).PayAsync(id, MobileJson.Id(input, "version"), MobileJson.Id(input, "request_id"), amount, method, reference, user.Operator.Username, null);
            var receipt = await db.GoodsReceipts.AsNoTracking().SingleAsync(x => x.Id == id);
            return new { id = receipt.Id, version = receipt.Version, paid_cents = receipt.PaidCents, balance_cents = receipt.TotalCents - receipt.PaidCents };
        }
        catch (InvalidOperationException exception) { throw new MobileError(422, "invalid_input", exception.Message); }
    }

    /// <summary>
    /// Summarizes purchases for an inclusive local date range: supplier count, total purchases,
    /// outstanding balance, and the five suppliers with the highest total cost.
    /// </summary>
    public async Task<object> PurchasingSummary(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        var from = UtcDate(query["from"].ToString(), user.Store.TimeZoneId);
        var to = UtcDate(query["to"].ToString(), user.Store.TimeZoneId);
        if (to < from) throw new MobileError(422, "invalid_range", "La fecha final es anterior a la fecha inicial.");
        // The end date is moved one day forward, as in the car wash history, so the last requested
        // day is fully included.
        var report = await new PurchasingService(db).Report(from, to.AddDays(1));
        return new
        {
            suppliers = report.Suppliers.Count,
            purchases_cents = (long)Math.Round(report.TotalPurchases * 100m),
            balance_cents = (long)Math.Round((report.TotalCost - report.TotalPaid) * 100m),
            top = report.Suppliers.OrderByDescending(x => x.TotalCost).Take(5).Select(x => new { name = x.Supplier, total_cents = (long)Math.Round(x.TotalCost * 100m), balance_cents = (long)Math.Round(x.Balance * 100m) })
        };
    }

    /// <summary>
    /// Creates an active supplier directly in the context after checking the name, the document and
    /// that the document is unique.
    /// </summary>
    public async Task<object> CreateSupplier(MobileUser user, JsonElement input)
    {
        user.Require("compras");
        var name = MobileJson.Text(input, "name", 100).Trim();
        // The document is trimmed and upper-cased before the duplicate check, so documents
        // differing only in case or outer spaces count as the same.
        var document = MobileJson.Text(input, "document", 30).Trim().ToUpperInvariant();
        if (name.Length < 2 || document.Length < 1) throw new MobileError(422, "invalid_input", "Completa nombre y documento del proveedor.");
        if (await db.Suppliers.AnyAsync(x => x.Document == document)) throw new MobileError(409, "supplier_exists", "Ya existe un proveedor con ese documento.");
        // credit_days defaults to 30 when absent or not an Int32 and must then lie between 1 and
        // 365.
        var creditDays = input.TryGetProperty("credit_days", out var daysNode) && daysNode.TryGetInt32(out var days) ? days : 30;
        if (creditDays < 1 || creditDays > 365) throw new MobileError(422, "invalid_input", "Los días de crédito deben estar entre 1 y 365.");
        var row = new Supplier { TenantId = db.CurrentTenantId, Name = name, Document = document, Contact = MobileJson.Text(input, "contact", 100, true).Trim(), Phone = MobileJson.Text(input, "phone", 30, true).Trim(), Email = MobileJson.Text(input, "email", 120, true).Trim(), Address = MobileJson.Text(input, "address", 200, true).Trim(), CreditDays = creditDays, Active = true };
        db.Suppliers.Add(row);
        await db.SaveChangesAsync();
        // Id and Version are read after SaveChangesAsync so the client gets the stored values for
        // later updates.
        return new { id = row.Id, version = row.Version };
    }

    /// <summary>
    /// Updates a supplier with an optimistic version check. Every editable field is overwritten
    /// from the input, so the client must send the full record.
    /// </summary>
    public async Task<object> UpdateSupplier(MobileUser user, JsonElement input)
    {
        user.Require("compras");
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var version = MobileJson.Id(input, "version");
        var row = await db.Suppliers.SingleOrDefaultAsync(x => x.Id == id) ?? throw new MobileError(404, "supplier_not_found", "El proveedor no existe.");
        // A stale version returns 409 "data_changed" before any field is changed.
        if (row.Version != version) throw new MobileError(409, "data_changed", "El proveedor cambió. Actualiza antes de guardar.");
        var name = MobileJson.Text(input, "name", 100).Trim();
        var document = MobileJson.Text(input, "document", 30).Trim().ToUpperInvariant();
        // A missing or non-Int32 credit_days keeps the current value, which must still lie between
        // 1 and 365.
        var creditDays = input.TryGetProperty("credit_days", out var daysNode) && daysNode.TryGetInt32(out var days) ? days : row.CreditDays;
        if (name.Length < 2 || document.Length == 0 || creditDays is < 1 or > 365) throw new MobileError(422, "invalid_input", "Revisa nombre, documento y días de crédito.");
        // The uniqueness check skips the supplier being edited, so it can keep its own document.
        if (await db.Suppliers.AnyAsync(x => x.Id != id && x.Document == document)) throw new MobileError(409, "supplier_exists", "Ya existe un proveedor con ese documento.");
        row.Name = name;
        row.Document = document;
        row.Contact = MobileJson.Text(input, "contact", 100, true).Trim();
        row.Phone = MobileJson.Text(input, "phone", 30, true).Trim();
        row.Email = MobileJson.Text(input, "email", 120, true).Trim();
        row.Address = MobileJson.Text(input, "address", 200, true).Trim();
        row.CreditDays = creditDays;
        // Only an explicit JSON false deactivates the supplier. Omitting "active" leaves it
        // active, or makes it active again.
        row.Active = !input.TryGetProperty("active", out var activeNode) || activeNode.ValueKind != JsonValueKind.False;
        // A new Guid version makes every other client holding the old version get 409 on its next
        // update.
        row.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        return new { id = row.Id, version = row.Version };
    }
}
