/*
 * Serves a point-of-sale mobile client: it deactivates suppliers, builds notification feeds,
 * manages expenses, employee loans and customers, opens and closes cash shifts, prices carts and
 * completes sales. Most public methods first check the caller's permissions with user.Require,
 * read a query string or JSON body, work through the shared db context and return an anonymous
 * object. Every rejection is a MobileError carrying an HTTP-style status, a code and a Spanish
 * message. Expense, loan and sale operations need the caller's single open cash shift, found by
 * CurrentShift and RequireShift. Quote and Complete share Calculate and Fingerprint, so a sale is
 * confirmed only against an unchanged priced cart, and Complete claims a request id before selling
 * so that a retry returns the stored receipt.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using System.Text;
using System.Text.Json;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    /// <summary>
    /// Soft-deletes a supplier using optimistic concurrency: the client sends the id and the
    /// Version Guid it last loaded.
    /// </summary>
    public async Task<object> DeleteSupplier(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        // A non-positive id or a version that is not a Guid fails with 422 before any database
        // read.
        if (!int.TryParse(query["id"], out var id) || id <= 0 || !Guid.TryParse(query["version"], out var version))
            throw new MobileError(422, "invalid_input", "Selecciona un proveedor válido.");
        var row = await db.Suppliers.SingleOrDefaultAsync(x => x.Id == id) ?? throw new MobileError(404, "supplier_not_found", "El proveedor no existe.");
        // A different Version means the row changed after the client loaded it, so the client must
        // refresh and retry.
        if (row.Version != version)
            throw new MobileError(409, "data_changed", "El proveedor cambió. Actualiza antes de eliminarlo.");
        // The row is kept but marked inactive, and a fresh Version makes any other client's copy
        // stale, so its later edit or delete gets 409.
        row.Active = false;
        row.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        // The new Version is returned so the caller can keep acting on the row without reloading
        // it.
        return new { row.Id, Active = false, row.Version };
    }

    /// <summary>
    /// Builds one feed of at most 40 alerts, newest first. It merges delivery notifications
    /// addressed to the administrator recipient, system notifications (administrators only) and
    /// this operator's sale requests that are no longer pending.
    /// </summary>
    public async Task<object> Notifications(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas", "domicilios", "cocina");
        var max = 40;
        var values = new List<DeliveryNotification>();
        var requestRows = new List<MobileSaleRequest>();
        // A SqliteException wrapped in InvalidOperationException is swallowed, so the endpoint
        // still answers with whichever of the two lists was filled before the failure.
        try
        {
            values = await db.DeliveryNotifications.AsNoTracking()
                .Where(x => x.RecipientKind == "Administrador" && x.RecipientKey == "admin")
                .OrderByDescending(x => x.CreatedUtc).Take(max).ToListAsync();
            // Only requests that have left the pending status count, and Math.Min(max, 30) limits
            // them to the 30 most recently updated.
            requestRows = await db.MobileSaleRequests.AsNoTracking()
                .Where(x => x.OperatorId == user.Operator.Id && x.Status != "pending")
                .OrderByDescending(x => x.UpdatedUtc).Take(Math.Min(max, 30)).ToListAsync();
        }
        catch (InvalidOperationException ex) when (ex.InnerException is SqliteException)
        {
        }
        // Classify produces the same element type that Alert builds, so both sequences can be
        // concatenated and later sorted by created_utc and id.
        var notifications = values.Select(MobileErrors.Classify);
        // Only the Administrador role adds system notifications; a failing query is ignored in the
        // same way as above.
        if (user.Employee.Role == "Administrador")
        {
            try
            {
                var system = await db.SystemNotifications.AsNoTracking()
                    .OrderByDescending(x => x.CreatedUtc).Take(max).ToListAsync();
                notifications = notifications.Concat(system.Select(MobileErrors.Classify));
            }
            catch (InvalidOperationException ex) when (ex.InnerException is SqliteException) { }
        }
        // Each request becomes an alert whose id comes from its ResponseVersion. A rejected
        // request is critical and carries a target to the sales-delivery screen with its request
        // id. Any other status is a notice with no target. Visible is given the stored
        // ErrorMessage, a status-specific fallback text and 200.
        var deliveryAlerts = requestRows.Select(x => Alert(
            "delivery_request_" + x.ResponseVersion,
            x.Status == "rejected" ? "Domicilio rechazado" : "Domicilio en seguimiento",
            Visible(x.ErrorMessage, x.Status == "rejected"
                ? "Un domiciliario no aceptó el pedido; ábrelo y seleccione otro domiciliario."
                : "La solicitud aún no tiene respuesta.", 200),
            x.Status == "rejected" ? "critical" : "notice", x.Status == "rejected"
                ? new { screen = "sales-delivery", requestId = x.RequestId.ToString() } : null, Utc(x.UpdatedUtc)));
        // The merged feed is sorted and cut to 40 again, because each source alone can supply up
        // to 40 rows. Ties on created_utc are broken by id, descending.
        return new { values = notifications.Concat(deliveryAlerts).OrderByDescending(x => x.created_utc).ThenByDescending(x => x.id)
            .Take(max).ToArray(), generated_utc = DateTime.UtcNow };
    }

    /// <summary>
    /// Marks one notification as read. It first looks for an administrator delivery notification
    /// with that id, and only if none exists for a system notification owned by this operator.
    /// Finding neither returns 404.
    /// </summary>
    public async Task<object> ReadNotification(MobileUser user, JsonElement input)
    {
        user.Require("ventas", "domicilios", "cocina");
        var id = MobileJson.Id(input, "id");
        var row = await db.DeliveryNotifications.SingleOrDefaultAsync(x => x.Id == id && x.RecipientKind == "Administrador" && x.RecipientKey == "admin");
        if (row is not null) { row.Read = true; row.ReadUtc = DateTime.UtcNow; }
        else
        {
            var system = await db.SystemNotifications.SingleOrDefaultAsync(x => x.Id == id && x.OperatorId == user.Operator.Id) ?? throw new MobileError(404, "notification_not_found", "La notificación ya no está disponible.");
            system.Read = true; system.ReadUtc = DateTime.UtcNow;
        }
        // A single SaveChanges persists whichever of the two tracked rows was changed.
        await db.SaveChangesAsync();
        return new { Id = id, Read = true };
    }

    /// <summary>
    /// Lists expenses from the last 30 local days, taken from the 200 newest rows, along with
    /// per-category totals and an overall total.
    /// </summary>
    public async Task<object> Expenses(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");
        var days = 30;
        var allRows = await db.Expenses.AsNoTracking()
            .OrderByDescending(x => x.CreatedUtc).Take(200).ToListAsync();
        // With days = 30 the cutoff is LocalToday minus 29 days, so today counts as day one. The
        // filter runs in memory over the rows already fetched.
        var rows = allRows
            .Where(x => x.CreatedUtc >= DeliveryService.LocalToday.AddDays(-(days - 1)))
            .ToArray();
        // mine is true for every row when the caller is an administrator and otherwise only for
        // the caller's own rows. This matches the ownership check in UpdateExpense and
        // DeleteExpense. Category sums are sorted largest first, and all totals use the filtered
        // rows.
        return new
        {
            values = rows.Select(x => new { x.Id, x.OperatorName, category = x.Category,
                x.Description, amount = Money(x.AmountCents), amount_cents = x.AmountCents,
                pm = x.PaymentMethod, x.Reference, created_utc = Utc(x.CreatedUtc),
                mine = user.Employee.Role == "Administrador" || x.OperatorId == user.Operator.Id }),
            categories = rows.GroupBy(x => x.Category)
                .Select(x => new { category = x.Key, amount_cents = x.Sum(y => y.AmountCents) })
                .OrderByDescending(x => x.amount_cents),
            total = Money(rows.Sum(x => x.AmountCents)), total_cents = rows.Sum(x => x.AmountCents)
        };
    }

    /// <summary>
    /// Records an expense for the caller. An open shift is required, and later edits compare the
    /// expense's CreatedUtc with the opening time of the caller's current shift.
    /// </summary>
    public async Task<object> CreateExpense(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        await RequireShift(user);
        var category = MobileJson.Text(input, "category", 60).Trim();
        var description = MobileJson.Text(input, "description", 250).Trim();
        // The amount must be between 1 and 100,000,000,000 cents.
        var amount = MobileJson.Number(input, "amount_cents", 1, 100_000_000_000L);
        var method = MobileJson.Text(input, "payment_method", 40).Trim();
        // reference is optional: a missing property or a null string becomes empty. Its length is
        // checked below rather than passed to MobileJson.Text.
        var reference = input.TryGetProperty("reference", out var r) ? r.GetString()?.Trim() ?? "" : "";
        // Text that is empty after trimming is rejected. A reference longer than 100 characters
        // gets the same 422 message.
        if (category.Length == 0 || description.Length == 0 || method.Length == 0 || reference.Length > 100)
            throw new MobileError(422, "invalid_input", "Completa categoría, descripción y medio de pago.");
        // TenantId comes from the context's current tenant, and the operator's username is copied
        // into OperatorName, which the listing returns as is.
        var row = new Expense
        {
            TenantId = db.CurrentTenantId, OperatorId = user.Operator.Id,
            OperatorName = user.Operator.Username, Category = category, Description = description,
            AmountCents = amount, PaymentMethod = method, Reference = reference
        };
        db.Expenses.Add(row);
        await db.SaveChangesAsync();
        return new { row.Id, amount_cents = row.AmountCents };
    }

    /// <summary>
    /// Edits an expense. The caller needs an open shift and must own the row unless they are an
    /// administrator, and the expense must have been created after that shift opened.
    /// </summary>
    public async Task<object> UpdateExpense(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        await RequireShift(user);
        var id = MobileJson.Id(input, "id");
        // This shift's OpenedUtc is the boundary for the closed-period check below.
        var shift = await RequireShift(user);
        var row = await db.Expenses.SingleOrDefaultAsync(x => x.Id == id) ?? throw new MobileError(404, "expense_not_found", "El gasto ya no existe.");
        // A non-owner gets the same 404 as a missing row, so the response does not reveal that the
        // expense exists.
        if (user.Employee.Role != "Administrador" && row.OperatorId != user.Operator.Id)
            throw new MobileError(404, "expense_not_found", "El gasto ya no existe.");
        // Example: the current shift opened at 08:00 and the expense was created at 07:30, during
        // an earlier shift, so the request gets 409.
        if (row.CreatedUtc < shift.OpenedUtc)
            throw new MobileError(409, "expense_closed", "Este gasto pertenece a un turno cerrado y no se puede modificar.");
        // Validation repeats CreateExpense's rules, so an edit cannot produce a row that a create
        // would reject.
        var category = MobileJson.Text(input, "category", 60).Trim();
        var description = MobileJson.Text(input, "description", 250).Trim();
        var amount = MobileJson.Number(input, "amount_cents", 1, 100_000_000_000L);
        var method = MobileJson.Text(input, "payment_method", 40).Trim();
        var reference = input.TryGetProperty("reference", out var r) ? r.GetString()?.Trim() ?? "" : "";
        if (category.Length == 0 || description.Length == 0 || method.Length == 0 || reference.Length > 100)
            throw new MobileError(422, "invalid_input", "Completa categoría, descripción y medio de pago.");
        row.Category = category; row.Description = description; row.AmountCents = amount;
        row.PaymentMethod = method; row.Reference = reference;
        await db.SaveChangesAsync();
        return new { row.Id, amount_cents = row.AmountCents };
    }

    /// <summary>
    /// Deletes an expense identified by a Guid in the query string, under the same shift, ownership
    /// and closed-period rules as UpdateExpense.
    /// </summary>
    public async Task<object> DeleteExpense(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");
        var shift = await RequireShift(user);
        if (!Guid.TryParse(query["id"], out var id))
            throw new MobileError(422, "invalid_input", "El gasto no es válido.");
        var row = await db.Expenses.SingleOrDefaultAsync(x => x.Id == id) ?? throw new MobileError(404, "expense_not_found", "El gasto ya no existe.");
        if (user.Employee.Role != "Administrador" && row.OperatorId != user.Operator.Id)
            throw new MobileError(404, "expense_not_found", "El gasto ya no existe.");
        if (row.CreatedUtc < shift.OpenedUtc)
            throw new MobileError(409, "expense_closed", "Este gasto pertenece a un turno cerrado y no se puede eliminar.");
        // This is a hard delete: the row is removed rather than deactivated.
        db.Expenses.Remove(row);
        await db.SaveChangesAsync();
        return new { Id = id, Deleted = true };
    }

    /// <summary>
    /// Loans and repayments are PayrollSettlements rows. A loan stores a positive GrossCents and a
    /// repayment a negative one, so each operator's signed sum is the outstanding balance. Example:
    /// a loan of 50,000 and a repayment of -20,000 leave 30,000.
    /// </summary>
    public async Task<object> EmployeeLoans(MobileUser user)
    {
        user.Require("ventas");
        var history = await db.PayrollSettlements.AsNoTracking()
            .Where(x => x.Status == "Préstamo" || x.Status == "Cobro préstamo")
            .OrderByDescending(x => x.CreatedUtc).ToListAsync();
        // Only the 100 newest movements are listed, but balances are computed from the full
        // history.
        var rows = history.Take(100).ToList();
        var balances = history.GroupBy(x => x.OperatorId)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.GrossCents));
        // amount shows the absolute value while amount_cents keeps the sign. Only employees with a
        // positive balance are listed, and each name comes from the entry that Last returns, which
        // is the oldest one in this descending list.
        return new
        {
            values = rows.Select(x => new { x.Id, x.OperatorId, employee = x.OperatorName,
                type = x.Status, amount = Money(x.GrossCents > 0 ? x.GrossCents : -x.GrossCents),
                amount_cents = x.GrossCents, x.PaymentMethod, created_utc = Utc(x.CreatedUtc), Note = x.Note }),
            employees = balances.Where(x => x.Value > 0)
                .Select(x => new { operator_id = x.Key, employee = history.Last(r => r.OperatorId == x.Key).OperatorName,
                    balance = Money(x.Value), balance_cents = x.Value })
                .OrderByDescending(x => x.balance_cents)
        };
    }

    /// <summary>
    /// Lends money to an active employee profile. The loan is stored against the profile's
    /// OperatorId with Status Préstamo and a positive GrossCents.
    /// </summary>
    public async Task<object> CreateEmployeeLoan(MobileUser user, JsonElement input)
    {
        user.Require("turnos", "ventas");
        await RequireShift(user);
        // The cast to int is within range because the number is limited to int.MaxValue.
        var employeeId = (int)MobileJson.Number(input, "employee_id", 1, int.MaxValue);
        var employee = await db.EmployeeProfiles.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == employeeId && x.Active) ?? throw new MobileError(422, "invalid_input", "Selecciona un empleado activo.");
        var amount = MobileJson.Number(input, "amount_cents", 1, 100_000_000_000L);
        // due_date is optional. It defaults to today's UTC date, and a string that does not parse
        // is ignored, leaving that default.
        var dueDate = DateTime.UtcNow.Date;
        if (input.TryGetProperty("due_date", out var dueRaw) && dueRaw.ValueKind == JsonValueKind.String
            && DateTime.TryParse(dueRaw.GetString(), out var parsedDue))
            dueDate = parsedDue.Date;
        var now = DateTime.UtcNow;
        // PeriodEndUtc is the last tick of the due day, marked as UTC: a due date D gives D
        // 23:59:59.9999999. Payment method and note default to Efectivo and Préstamo a empleado
        // when blank.
        var row = new PayrollSettlement
        {
            TenantId = db.CurrentTenantId, OperatorId = employee.OperatorId, OperatorName = employee.FullName,
            PeriodStartUtc = now, PeriodEndUtc = DateTime.SpecifyKind(dueDate.AddDays(1).AddTicks(-1), DateTimeKind.Utc),
            GrossCents = amount, PaymentMethod = string.IsNullOrWhiteSpace(MobileJson.Text(input, "payment_method", 40, true))
                ? "Efectivo" : MobileJson.Text(input, "payment_method", 40, true).Trim(),
            Status = "Préstamo", PaidUtc = now,
            Note = string.IsNullOrWhiteSpace(MobileJson.Text(input, "note", 250, true)) ? "Préstamo a empleado" : MobileJson.Text(input, "note", 250, true).Trim()
        };
        db.PayrollSettlements.Add(row);
        await db.SaveChangesAsync();
        return new { row.Id, amount, employee = employee.FullName, status = row.Status, created_utc = Utc(now) };
    }

    /// <summary>
    /// Records a repayment of an employee's loan as a negative settlement, limited to the balance
    /// that is outstanding.
    /// </summary>
    public async Task<object> CollectEmployeeLoan(MobileUser user, JsonElement input)
    {
        user.Require("turnos", "ventas");
        await RequireShift(user);
        var employeeId = (int)MobileJson.Number(input, "employee_id", 1, int.MaxValue);
        var employee = await db.EmployeeProfiles.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == employeeId && x.Active) ?? throw new MobileError(422, "invalid_input", "Selecciona un empleado activo.");
        // The balance is the signed sum of loans and repayments. Casting to long? lets an employee
        // with no rows yield 0 instead of failing.
        var balance = await db.PayrollSettlements.AsNoTracking()
            .Where(x => x.OperatorId == employee.OperatorId && (x.Status == "Préstamo" || x.Status == "Cobro préstamo"))
            .SumAsync(x => (long?)x.GrossCents) ?? 0;
        var amount = MobileJson.Number(input, "amount_cents", 1, 100_000_000_000L);
        // Example: with a balance of 30,000, a collection of 40,000 is rejected and one of 30,000
        // is accepted, leaving 0.
        if (balance <= 0)
            throw new MobileError(422, "no_balance", "Este empleado no tiene saldo pendiente.");
        if (amount > balance)
            throw new MobileError(422, "amount_exceeds_balance", $"El cobro no puede superar el saldo pendiente de {balance} centavos.");
        var now = DateTime.UtcNow;
        // GrossCents is -amount, so the next balance sum drops by exactly the collected amount.
        var row = new PayrollSettlement
        {
            TenantId = db.CurrentTenantId, OperatorId = employee.OperatorId, OperatorName = employee.FullName,
            PeriodStartUtc = now, PeriodEndUtc = now, GrossCents = -amount,
            PaymentMethod = string.IsNullOrWhiteSpace(MobileJson.Text(input, "payment_method", 40, true))
                ? "Efectivo" : MobileJson.Text(input, "payment_method", 40, true).Trim(),
            Status = "Cobro préstamo", PaidUtc = now,
            Note = string.IsNullOrWhiteSpace(MobileJson.Text(input, "note", 250, true)) ? "Cobro de préstamo" : MobileJson.Text(input, "note", 250, true).Trim()
        };
        db.PayrollSettlements.Add(row);
        await db.SaveChangesAsync();
        // The returned balance is the value computed before saving, minus this collection.
        return new { row.Id, amount, employee = employee.FullName, status = row.Status, balance = balance - amount, created_utc = Utc(now) };
    }

    /// <summary>
    /// Registers a new active customer after validating the name, the document and an optional
    /// birth date.
    /// </summary>
    public async Task<object> CreateCustomer(MobileUser user, JsonElement input)
    {
        user.Require("ventas", "clientes");
        var name = MobileJson.Text(input, "name", 100).Trim();
        // The document is upper-cased so that the duplicate check below is case-insensitive for
        // letters.
        var document = MobileJson.Text(input, "document", 30).Trim().ToUpperInvariant();
        if (name.Length < 2 || document.Length < 2)
            throw new MobileError(422, "invalid_input", "Escribe el nombre y documento del cliente.");
        // Outside Lavadero stores the document must be digits only; Lavadero stores may use other
        // characters.
        if (user.Store.BusinessType != "Lavadero" && !document.All(char.IsDigit))
            throw new MobileError(422, "invalid_input", "El documento solo puede contener números.");
        // The document 222222 is rejected because Complete looks up that document as the system
        // customer.
        if (document == "222222")
            throw new MobileError(422, "invalid_input", "El documento 222222 está reservado para el cliente del sistema.");
        // Only active customers block a document, so a document whose customer was deactivated can
        // be registered again.
        if (await db.Customers.AnyAsync(x => x.Document == document && x.Active))
            throw new MobileError(409, "customer_exists", "Ya existe un cliente activo con ese documento.");

        DateTime? birthDate = null;
        // birth_date may be missing or null. When present it must parse, have a year of 1900 or
        // later and not fall after LocalToday; only the date part is stored.
        if (input.TryGetProperty("birth_date", out var rawBirthDate) && rawBirthDate.ValueKind != JsonValueKind.Null)
        {
            if (!DateTime.TryParse(rawBirthDate.GetString(), out var parsed) || parsed.Year < 1900 || parsed.Date
                > DeliveryService.LocalToday)
                throw new MobileError(422, "invalid_input", "La fecha de nacimiento no es válida.");
            birthDate = parsed.Date;
        }

        // Phone and address are optional and default to empty. A new Version Guid starts the
        // customer's concurrency token.
        var customer = new Customer
        {
            TenantId = db.CurrentTenantId,
            Name = name,
            Document = document,
            Phone = input.TryGetProperty("phone", out var rawPhone) ? rawPhone.GetString()?.Trim() ?? "" : "",
            Address = input.TryGetProperty("address", out var rawAddress) ? rawAddress.GetString()?.Trim() ?? "" : "",
            BirthDate = birthDate,
            Active = true,
            Version = Guid.NewGuid()
        };
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        return new
        {
            customer.Id, customer.Name, customer.Document, customer.Phone, customer.Address,
            birth_date = customer.BirthDate?.ToString("yyyy-MM-dd")
        };
    }

    /// <summary>
    /// Finds the caller's open shift. Take(2) is enough to detect a duplicate, and more than one
    /// open shift fails with 409 instead of picking one arbitrarily.
    /// </summary>
    private async Task<CashShift?> CurrentShift(MobileUser user)
    {
        var rows = await db.CashShifts.Where(x => x.OperatorId == user.Operator.Id && x.Status == "Abierto").Take(2).ToListAsync();
        if (rows.Count > 1)
            throw new MobileError(409, "multiple_shifts", "Hay varios turnos abiertos para tu usuario. Pide al administrador revisarlos antes de vender.");
        // Returns null when the caller has no open shift.
        return rows.SingleOrDefault();
    }

    /// <summary>
    /// When an id is given, the open shift must be that one, so a client holding a stale shift id
    /// gets the same cash_required error as a client with no shift.
    /// </summary>
    private async Task<CashShift> RequireShift(MobileUser user, Guid? id = null)
    {
        var shift = await CurrentShift(user);
        if (shift is null || (id.HasValue && id.Value != shift.Id))
            throw new MobileError(409, "cash_required", "Abre tu caja y turno antes de vender.");
        return shift;
    }

    /// <summary>
    /// Shapes a shift and its cash movements, newest first, for the client. Kind In is shown as
    /// entrada and any other kind as salida.
    /// </summary>
    private async Task<object> ShiftData(CashShift shift)
    {
        var movements = await db.CashMovements.AsNoTracking().Where(x => x.ShiftId == shift.Id).OrderByDescending(x => x.CreatedUtc).ToListAsync();
        return new
        {
            shift.Id, shift.OperatorId, shift.OperatorName, opening = Money(shift.OpeningCents), opening_cents = shift.OpeningCents,
            shift.Status, opened_utc = Utc(shift.OpenedUtc), movements = movements.Select(x => new
            {
                x.Id, Kind = x.Kind == MovementKind.In ? "entrada" : "salida",
                Amount = Money(x.AmountCents), x.AmountCents, x.Reason, reference = x.Reference, x.OperatorName, created_utc = Utc(x.CreatedUtc)
            })
        };
    }

    /// <summary>
    /// Dispatches on the body's action. open and close change the shift; any other value, or a
    /// missing body, returns the current open shift or 409 if none is open.
    /// </summary>
    public async Task<object> Cash(MobileUser user, JsonElement? body)
    {
        var action = body?.TryGetProperty("action", out var raw) == true ? raw.GetString() : "status";
        if (action == "open")
        {
            if (await CurrentShift(user) is not null)
                throw new MobileError(409, "cash_open", "Ya tienes un turno abierto. Actualiza la caja.");
            // opening_cents must be a JSON number that fits an Int64, so fractions and strings are
            // rejected.
            if (!body!.Value.TryGetProperty("opening_cents", out var raw2) || raw2.ValueKind != JsonValueKind.Number || !raw2.TryGetInt64(out var opening))
                throw new MobileError(422, "invalid_input", "El monto inicial no es válido.");
            // The expected base is taken from the caller's most recent shift, ordered by ClosedUtc
            // or, if the shift never closed, by OpenedUtc. It uses ClosingCents if present,
            // otherwise OpeningCents.
            var lastOpening = await db.CashShifts.AsNoTracking()
                .Where(x => x.OperatorId == user.Operator.Id)
                .OrderByDescending(x => x.ClosedUtc ?? x.OpenedUtc)
                .Select(x => x.ClosingCents ?? x.OpeningCents)
                .FirstOrDefaultAsync();
            // When that base is 0, either because no shift exists or because the last amount was
            // zero, the last sale's cash received minus change is used instead, or 0 if there is
            // no sale.
            if (lastOpening == 0)
                lastOpening = await db.Sales.AsNoTracking()
                    .Where(x => x.OperatorId == user.Operator.Id)
                    .OrderByDescending(x => x.CreatedUtc)
                    .Select(x => (long?)x.CashReceivedCents - x.ChangeCents)
                    .FirstOrDefaultAsync() ?? 0;
            // Example: the previous shift closed with 150,000, so only opening_cents = 150,000 is
            // accepted.
            if (opening != lastOpening)
                throw new MobileError(422, "opening_mismatch", $"La base debe ser {Money(lastOpening)}. Si cambió, se justificó al cerrar el turno anterior.");
            var shift = new CashShift { TenantId = db.CurrentTenantId, OperatorId = user.Operator.Id, OperatorName = user.Operator.Username, OpeningCents = opening };
            db.CashShifts.Add(shift);
            await db.SaveChangesAsync();
            return await ShiftData(shift);
        }
        if (action == "close")
        {
            // Closing needs the id of the caller's currently open shift.
            var shift = await RequireShift(user, MobileJson.Id(body!.Value, "id"));
            // The client's expected_version must equal the shift's current Version; otherwise
            // another screen changed it and the close is refused.
            if (!body.Value.TryGetProperty("expected_version", out var raw2) || Guid.Parse(raw2.GetString()!) != shift.Version)
                throw new MobileError(409, "shift_changed", "El turno cambió desde otra pantalla. Actualiza antes de cerrarlo.");
            // The optional movements array adjusts existing cash movements of this shift before
            // the totals are computed and the shift is closed.
            if (body.Value.TryGetProperty("movements", out var movements))
            {
                foreach (var movement in movements.EnumerateArray())
                {
                    var movementId = MobileJson.Id(movement, "id");
                    // The tracked movements are checked first, then the database, limited to this
                    // shift. The ShiftId check below rejects a tracked movement that belongs to
                    // another shift.
                    var adjustment = db.CashMovements.Local.SingleOrDefault(x => x.Id == movementId)
                        ?? await db.CashMovements.SingleOrDefaultAsync(x => x.Id == movementId && x.ShiftId == shift.Id)
                        ?? throw new MobileError(404, "movement_not_found", "Uno de los ajustes ya no existe.");
                    if (adjustment.ShiftId != shift.Id)
                        throw new MobileError(422, "invalid_movement", "El ajuste no pertenece a este turno.");
                    db.Entry(adjustment).Property(x => x.CreatedUtc).OriginalValue = adjustment.CreatedUtc;
                    // cash_received_cents may be absent or null to keep the amount, or any value
                    // from 0 to 100,000,000,000 to replace it. A blank reason keeps the existing
                    // one.
                    var cash = movement.TryGetProperty("cash_received_cents", out var cashRaw) && cashRaw.ValueKind != JsonValueKind.Null
                        ? (long?)MobileJson.Number(movement, "cash_received_cents", 0, 100_000_000_000)
                        : null;
                    var reason = MobileJson.Text(movement, "reason", 300, true);
                    if (cash.HasValue) adjustment.AmountCents = cash.Value;
                    if (!string.IsNullOrWhiteSpace(reason)) adjustment.Reason = reason;
                    db.CashMovements.Update(adjustment);
                }
            }
            // closing_cents must be a JSON number that fits an Int64.
            if (!body.Value.TryGetProperty("closing_cents", out var raw3) || raw3.ValueKind != JsonValueKind.Number || !raw3.TryGetInt64(out var closing))
                throw new MobileError(422, "invalid_input", "El monto de cierre no es válido.");
            // Sums completed sales, manual entries and manual exits for the shift. The nullable
            // casts turn an empty set into 0.
            var ventas = await db.Sales.AsNoTracking().Where(x => x.ShiftId == shift.Id && x.Status == SaleStatus.Completed)
                .SumAsync(x => (long?)x.TotalCents) ?? 0;
            var ingresos = await db.CashMovements.AsNoTracking().Where(x => x.ShiftId == shift.Id && x.Kind == MovementKind.In)
                .SumAsync(x => (long?)x.AmountCents) ?? 0;
            var salidas = await db.CashMovements.AsNoTracking().Where(x => x.ShiftId == shift.Id && x.Kind == MovementKind.Out)
                .SumAsync(x => (long?)x.AmountCents) ?? 0;
            shift.SalesCents = ventas; shift.ManualInCents = ingresos; shift.ManualOutCents = salidas;
            // Difference = closing - (opening + sales + entries - exits). Example: 100,000 +
            // 250,000 + 20,000 - 30,000 = 340,000 expected, and 335,000 counted gives -5,000.
            shift.ClosingCents = closing; shift.Difference = closing - (shift.OpeningCents + ventas + ingresos - salidas);
            // The justification is optional and stored as empty when missing.
            shift.ClosingJustification = MobileJson.Text(body.Value, "closing_justification", 500, true) ?? "";
            // Once closed, this ClosingCents becomes the required base for the operator's next
            // open.
            shift.Status = "Cerrado"; shift.ClosedUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return new { shift.Id, shift.Status, closing = Money(closing), closing_cents = closing, difference = Money(shift.Difference ?? 0), difference_cents = shift.Difference ?? 0 };
        }
        return await ShiftData(await CurrentShift(user) is { } current ? current : throw new MobileError(409, "cash_required", "Caja cerrada."));
    }

    /// <summary>
    /// Hashes every input that decides the sale's price, together with the store and the operator,
    /// serialized with the shared options. Complete can therefore detect that anything changed
    /// after the client was quoted.
    /// </summary>
    private static string Fingerprint(MobileUser user, QuoteData quote) =>
        MobileJson.Hash(JsonSerializer.Serialize(new
        {
            storeId = user.Store.Id,
            operatorId = user.Operator.Id,
            lines = quote.Lines,
            customer = quote.CustomerJson,
            amounts = quote.AmountsJson,
            settingsVersion = quote.Settings.Version,
            tipMode = quote.TipMode,
            tipValue = quote.TipValue,
            manualDiscountCents = quote.ManualDiscountCents,
            expiry = quote.Expiry,
            delivery = quote.Delivery,
            professionalId = quote.ProfessionalId,
            chairId = quote.ChairId
        }, MobileJson.Options));

    /// <summary>
    /// Prices the cart without saving anything. The returned fingerprint is what Complete compares
    /// against quote_fingerprint.
    /// </summary>
    public async Task<object> Quote(MobileUser user, JsonElement input)
    {
        var quote = await Calculate(input);
        return new
        {
            lines = quote.Lines,
            subtotal = Money(quote.SubtotalCents), subtotal_cents = quote.SubtotalCents,
            tip = Money(quote.TipCents), tip_cents = quote.TipCents,
            discount = Money(quote.DiscountCents), discount_cents = quote.DiscountCents,
            commission = quote.Commission is null ? null : Money(quote.Commission.TotalCents),
            commission_cents = quote.Commission?.TotalCents,
            total = Money(quote.TotalCents), total_cents = quote.TotalCents,
            settings_version = quote.Settings.Version, fingerprint = Fingerprint(user, quote)
        };
    }

    /// <summary>
    /// Splits the total across payment parts, checks that they add up exactly, and validates the
    /// change against the cash received.
    /// </summary>
    private async Task<(List<(ResolvedPayment Payment, long Amount)> Parts, long Change, long CashReceived)> Payments(
        JsonElement input, long total)
    {
        // A zero total needs no payment parts, change or cash.
        if (total == 0) return ([], 0, 0);
        // Without a non-empty payments array, a single Efectivo part with a 100% share is assumed.
        var rawParts = input.TryGetProperty("payments", out var pays) && pays.GetArrayLength() > 0
            ? pays
            : JsonDocument.Parse("[{\"method\":\"Efectivo\",\"share_percent\":100}]").RootElement;
        var result = new List<(ResolvedPayment Payment, long Amount)>();
        foreach (var part in rawParts.EnumerateArray())
        {
            var payment = await Payment(part);
            // With share_percent, a part gets that percentage of the total, rounded half away from
            // zero. Without it, a cash-dependent method gets CustomerPercent of the total, divided
            // first by (1 + CustomerVatPercent/100) when VAT is positive; any other method gets
            // the whole total.
            var share = part.TryGetProperty("share_percent", out var rawShare)
                && rawShare.ValueKind != JsonValueKind.Null
                ? Math.Round((decimal)MobileJson.DoubleNumber(part, "share_percent", 0, 100)
                    * total / 100m, MidpointRounding.AwayFromZero)
                : payment.DependsOnCash ? Math.Round(payment.CustomerVatPercent > 0
                    ? total / (1 + payment.CustomerVatPercent / 100M) * (payment.CustomerPercent / 100M)
                    : total * (payment.CustomerPercent / 100M), MidpointRounding.AwayFromZero) : total;
            result.Add((payment, (long)share));
        }
        // When the first part is cash-dependent it absorbs the rounding remainder. Example: a
        // total of 10,001 split 50/50 gives 5,001 + 5,001 = 10,002, so the first part becomes
        // 5,000.
        if (result[0].Payment.DependsOnCash) result[0] = (result[0].Payment, result[0].Amount + total - result.Sum(x => x.Amount));
        // The parts must sum exactly to the total and each part must be positive.
        if (result.Sum(x => x.Amount) != total || result.Any(x => x.Amount <= 0)) throw new MobileError(422, "invalid_payments", "Los pagos deben sumar exactamente el total sin montos negativos.");
        var cashReceived = result.Where(x => x.Payment.DependsOnCash).Sum(x => x.Amount);
        // change_cents is read through its value property, from 0 to 100,000,000,000. When it is
        // missing, change is 0.
        var change = input.TryGetProperty("change_cents", out var rawChange)
            ? MobileJson.Number(rawChange, "value", 0, 100_000_000_000L)
            : 0;
        // If every part is cash-dependent, change may not exceed the cash received. If any part is
        // not, change must be 0.
        if (result.All(x => x.Payment.DependsOnCash) ? change > cashReceived : change != 0)
            throw new MobileError(422, "invalid_change",
                $"El cliente entregó {Money(cashReceived)} y el cambio es {Money(change)}.");
        return (result, change, cashReceived);
    }

    /// <summary>
    /// Completes a sale idempotently. It validates the shift and the quote, claims request_id as
    /// processing, then in a serializable transaction writes the sale, stock, bookings, payments,
    /// contracts and loans, and stores the receipt on the claim.
    /// </summary>
    public async Task<object> Complete(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        // request_id is the idempotency key that the client reuses when it retries the same sale.
        if (!Guid.TryParse(input.GetProperty("request_id").GetString(), out var requestId)) throw new MobileError(422, "invalid_request_id", "Solicitud no válida.");
        var shift = await RequireShift(user, MobileJson.Id(input, "shift_id"));
        // The shift's Version must match the one the client saw, so a shift changed elsewhere
        // blocks the sale.
        if (!Guid.TryParse(input.GetProperty("expected_shift_version").GetString(), out var shiftVersion) || shiftVersion != shift.Version)
            throw new MobileError(409, "shift_changed", "El turno cambió. Actualiza y revisa la venta.");
        // An already known request returns its stored receipt if it completed, and 409 otherwise,
        // so a retry never creates a second sale.
        var existing = await db.MobileSaleRequests.SingleOrDefaultAsync(x => x.RequestId == requestId);
        if (existing is not null)
            return existing.Status == "completed" && existing.ReceiptJson is not null
                ? JsonSerializer.Deserialize<JsonElement>(existing.ReceiptJson)
                : throw new MobileError(409, "request_in_progress", "La venta ya estaba en proceso.");
        var quote = await Calculate(input, true);
        var fingerprint = Fingerprint(user, quote);
        // quote_fingerprint is optional, but when sent it must equal the fingerprint recomputed
        // from the current data.
        if (input.TryGetProperty("quote_fingerprint", out var signed)
            && signed.GetString() != fingerprint) throw new MobileError(409, "quote_mismatch", "La compra cambió. Recalcula antes de confirmar.");
        // Payments are validated before anything is written.
        var (payments, change, cashReceived) = await Payments(input, quote.TotalCents);
        // A chair with any ticket that is neither finished nor cancelled cannot take another sale.
        if (quote.ChairId is not null)
        {
            var busy = await db.ServiceTickets.AsNoTracking().AnyAsync(x => x.ChairId == quote.ChairId && x.Status != ServiceTicketStatus.Finished
                && x.Status != ServiceTicketStatus.Cancelled);
            if (busy) throw new MobileError(409, "chair_busy", "La silla seleccionada ya tiene un servicio activo. Selecciona otra o espera.");
        }
        Customer? customer = null;
        // The quoted customer must still be active. A numeric customer id in the input that did
        // not produce quote.CustomerId is also rejected.
        if (quote.CustomerId is not null)
        {
            customer = await db.Customers.SingleOrDefaultAsync(x => x.Id == quote.CustomerId.Value && x.Active)
                ?? throw new MobileError(422, "customer_not_found", "El cliente ya no existe.");
        }
        else if (input.TryGetProperty("customer", out var rawCustomer)
            && rawCustomer.TryGetProperty("id", out var rawId) && rawId.ValueKind == JsonValueKind.Number)
            throw new MobileError(422, "customer_not_found", "El cliente ya no existe.");
        Payment? eligiblePayment = quote.Frequency is null ? null : await db.Payments.SingleOrDefaultAsync(x => x.Id == quote.Frequency.PaymentId && x.Active);
        // The claim is saved on its own before the transaction, so a concurrent request with the
        // same id fails here instead of selling twice.
        var claim = new MobileSaleRequest { TenantId = db.CurrentTenantId, RequestId = requestId, OperatorId = user.Operator.Id, OperatorName = user.Operator.Username,
            ShiftId = shift.Id, Status = "processing", RequestJson = input.GetRawText(), QuoteFingerprint = fingerprint, WorkstationId = MobileJson.Guid(input, "workstation_id"),
            Terminal = MobileJson.Text(input, "terminal", 30, true) };
        db.MobileSaleRequests.Add(claim);
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException)
        {
            // The failed claim is dropped from the tracker, and the competing row is then read to
            // return its receipt or 409.
            db.ChangeTracker.Clear();
            var competing = await db.MobileSaleRequests.AsNoTracking().SingleAsync(x => x.RequestId == requestId);
            return competing.Status == "completed" && competing.ReceiptJson is not null
                ? JsonSerializer.Deserialize<JsonElement>(competing.ReceiptJson)
                : throw new MobileError(409, "request_in_progress", "La venta ya estaba en proceso.");
        }

        // The execution strategy may rerun the whole delegate on transient failures, so everything
        // inside happens within its serializable transaction.
        var executionStrategy = db.Database.CreateExecutionStrategy();
        var receipt = await executionStrategy.ExecuteAsync(async () =>
        {
            var scoped = db;
            await using var transaction = await scoped.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            // The shift is re-read inside the transaction to confirm it is still open and owned by
            // the caller.
            var terminalShift = await scoped.CashShifts.SingleAsync(x => x.Id == shift.Id);
            if (terminalShift.OperatorId != user.Operator.Id || terminalShift.Status != "Abierto")
                throw new MobileError(409, "cash_required", "Abre tu caja y turno antes de vender.");
            // The sale copies the quoted amounts. PaymentMethod starts empty and is set only on
            // the internal-loan path.
            var sale = new Sale
            {
                TenantId = scoped.CurrentTenantId,
                ShiftId = shift.Id, OperatorId = user.Operator.Id, OperatorName = user.Operator.Username,
                Succursal = Config.Succursal, SubtotalCents = quote.SubtotalCents, TipCents = quote.TipCents,
                DiscountCents = quote.DiscountCents, PromotionsCents = quote.PromotionCents,
                TotalCents = quote.TotalCents, PaymentMethod = "", CheckoutMode = CashPaymentModes.Normalize(await scoped.CashSettings.SingleAsync()),
                TipPaymentMethod = quote.TipMode == "bancarizada"
                    ? (payments.All(p => p.Payment.DependsOnCash) ? "Efectivo" : "Tarjeta") : "",
                TipDigitalPaymentMethod = quote.TipMode == "dual" ? payments.All(p => p.Payment.DependsOnCash)
                    ? await scoped.CashSettings.Select(x => x.DigitalTipPaymentMethod).SingleAsync() : "" : "",
                CashReceivedCents = cashReceived, ChangeCents = change,
                CustomerId = customer?.Id, CustomerName = customer?.Name ?? "Cliente", CustomerDocument = customer?.Document ?? ""
            };
            foreach (var line in quote.Lines)
            {
                var item = new SaleItem
                {
                    ProductId = line.ProductId, ProductName = line.Name, DiscountPercent = line.DiscountPercent,
                    DiscountCents = line.DiscountCents, DiscountKind = (DiscountKind)line.DiscountKind,
                    SalesPromotionId = line.PromotionId, SalesPromotionName = line.PromotionName, UnitPriceCents = line.UnitPriceCents,
                    ServiceProfessionalId = line.ServiceProfessionalId, ServiceProfessionalName = line.ServiceProfessionalName,
                    ServiceChairId = line.ServiceChairId, ServiceChairNumber = line.ServiceChairNumber, ServiceCategoryName = line.ServiceCategoryName,
                    ServiceContractId = line.ServiceContractId ?? 0, ServiceContractStartUtc = line.ServiceContractStartUtc,
                    ServiceContractEndUtc = line.ServiceContractEndUtc, ContractPriceCents = line.ContractPriceCents,
                    LotOperationId = line.LotOperationId, LotId = line.LotId, LotNumber = line.LotNumber,
                    ServiceKind = line.ServiceKind, ServiceVariantName = line.ServiceVariantName,
                    Quantity = line.Quantity, SubtotalCents = line.SubtotalCents,
                    CommissionId = line.CommissionId ?? 0, CommissionName = line.CommissionName,
                    CommissionRatePercent = line.CommissionRatePercent, CommissionCents = line.CommissionCents, StockDelta = line.StockDelta, SoldByWeight = line.SoldByWeight,
                    OrganizationId = line.OrganizationId, OrganizationName = line.OrganizationName,
                    ProfessionalId = line.ProfessionalId, ProfessionalName = line.ProfessionalName,
                    ProfessionalCommissionPercent = line.ProfessionalCommissionPercent, ProfessionalCommissionCents = line.ProfessionalCommissionCents
                };
                sale.Items.Add(item);
                // Stock is changed by a compare-and-set update that matches only if StockQuantity
                // still equals StockBefore from the quote. Example: StockBefore 10 and delta 3
                // give 7. Zero affected rows aborts the transaction with quote_mismatch.
                if (await scoped.BeginEntityVersionUpdate(nameof(Product), line.ProductId)
                    .Where(x => x.Id == line.ProductId && x.StockQuantity == line.StockBefore)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.StockQuantity, line.StockBefore - line.StockDelta)
                        .SetProperty(x => x.Version, _ => Guid.NewGuid())) == 0)
                    throw new MobileError(409, "quote_mismatch", "La compra cambió. Recalcula antes de confirmar.");
                // A booked line must still be Scheduled. It moves to Checkout, and a zero-priced
                // marker item referencing the booking is added to the sale.
                if (line.BookingId is { } bookingId)
                {
                    var booking = await scoped.ServiceBookings.SingleOrDefaultAsync(x => x.Id == bookingId && x.Status == ServiceBookingStatus.Scheduled)
                        ?? throw new MobileError(409, "booking_changed", "La reserva ya no está disponible.");
                    booking.Status = ServiceBookingStatus.Checkout; booking.CheckoutUtc = DateTime.UtcNow; sale.Items.Add(new() { ProductId = 0, ProductName = "Reserva: " + booking.Customer, DiscountPercent = 0, DiscountCents = 0, DiscountKind = DiscountKind.None, UnitPriceCents = 0, Quantity = 1, SubtotalCents = 0, ServiceBookingId = bookingId });
                }
            }
            // Each payment part is stored with its VAT split: base = amount / (1 + VAT/100),
            // rounded, and the VAT amount is the rest. Example: 11,900 at 19% gives 10,000 plus
            // 1,900.
            foreach (var part in payments) sale.Payments.Add(new PosSalePayment
            {
                Method = part.Payment.Method == "Contrato" ? "Contrato" : part.Payment.Method,
                AmountCents = part.Amount,
                CustomerPercent = part.Payment.CustomerPercent, VatBaseCents = part.Payment.CustomerVatPercent > 0
                    ? (long)Math.Round(part.Amount / (1 + part.Payment.CustomerVatPercent / 100M), MidpointRounding.AwayFromZero) : 0,
                CustomerVatAmountCents = part.Payment.CustomerVatPercent > 0
                    ? part.Amount - (long)Math.Round(part.Amount / (1 + part.Payment.CustomerVatPercent / 100M), MidpointRounding.AwayFromZero) : 0
            });
            scoped.Sales.Add(sale);
            // TotalSpentCents is the sum of this customer's saved sales plus the current sale,
            // which is not yet saved and so is added explicitly.
            if (customer is not null)
                customer.TotalSpentCents = (await scoped.Sales.AsNoTracking().Where(x => x.CustomerId == customer.Id).SumAsync(x => (long?)x.TotalCents) ?? 0) + sale.TotalCents;
            // Contract lines need a saved sale Id first. The contract is applied to the sale's
            // customer, or to the active 222222 customer when the sale uses that document.
            if (quote.Lines.Any(x => x.ContractMinutes is not null || x.ContractEntries is not null))
            {
                await scoped.SaveChangesAsync();
                var applicationCustomer = customer ?? (sale.CustomerDocument == "222222" ? await scoped.Customers.SingleOrDefaultAsync(x => x.Document == "222222" && x.Active) : null)
                    ?? throw new MobileError(422, "customer_not_found", "El cliente del contrato ya no existe.");
                sale.PublicId = "MV-" + sale.CreatedUtc.ToString("yyyyMMdd") + "-" + sale.Id;
                await ServiceContractService.ApplyAsync(scoped, sale, applicationCustomer, user.Operator.Username, sale.PublicId);
            }
            // A redeemed frequency payment counts one more use and becomes inactive once the uses
            // reach FrequencyUnits.
            if (eligiblePayment is not null && quote.Frequency!.Redemption)
            { eligiblePayment.FrequencyUses++; if (eligiblePayment.FrequencyUses >= eligiblePayment.FrequencyUnits) eligiblePayment.Active = false; }
            // With loan_payment, the chosen method must be Préstamo interno and the employee's
            // loan balance must cover the total. A negative Cobro préstamo settlement for the
            // total is then recorded.
            if (input.TryGetProperty("loan_payment", out var loan) && loan.ValueKind == JsonValueKind.Object)
            {
                var loanPayment = scoped.Payments.SingleOrDefault(x => x.Id == MobileJson.Id(loan, "payment_method_id"))
                    ?? throw new MobileError(422, "invalid_loan", "El medio de pago del préstamo no existe.");
                if (loanPayment.Method != "Préstamo interno") throw new MobileError(422, "invalid_loan", "Selecciona un préstamo interno válido.");
                var employeeId = (int)MobileJson.Number(loan, "employee_id", 1, int.MaxValue);
                var debt = scoped.EmployeeProfiles.SingleOrDefault(x => x.Id == employeeId && x.Active)
                    ?? throw new MobileError(422, "invalid_loan", "Selecciona un empleado activo.");
                var balance = await scoped.PayrollSettlements.AsNoTracking().Where(x => x.OperatorId == debt.OperatorId && (x.Status == "Préstamo" || x.Status == "Cobro préstamo"))
                    .SumAsync(x => (long?)x.GrossCents) ?? 0;
                if (quote.TotalCents > balance) throw new MobileError(422, "insufficient_loan", $"El préstamo disponible es {Money(balance)}.");
                // The loan part's method is replaced by the first active method other than
                // Préstamo interno, ordered by Position. Single requires exactly one part named
                // Préstamo interno.
                var saleMethod = await scoped.PaymentMethods.AsNoTracking().Where(x => x.Active && x.Method != "Préstamo interno").OrderBy(x => x.Position).Select(x => x.Method).FirstAsync();
                sale.PaymentMethod = saleMethod;
                var loanPart = sale.Payments.Single(x => x.Method == "Préstamo interno");
                loanPart.Method = saleMethod;
                scoped.PayrollSettlements.Add(new PayrollSettlement
                {
                    TenantId = scoped.CurrentTenantId, OperatorId = debt.OperatorId, OperatorName = debt.FullName, PeriodStartUtc = sale.CreatedUtc, PeriodEndUtc = sale.CreatedUtc,
                    GrossCents = -quote.TotalCents, PaymentMethod = "Préstamo", PaidUtc = sale.CreatedUtc, Status = "Cobro préstamo",
                    Note = "Venta " + sale.PublicId + " " + customer?.Name + " (" + Money(quote.TotalCents) + ")"
                });
            }
            // After saving, the sale Id exists, so the public id MV-yyyyMMdd-Id can be built.
            await scoped.SaveChangesAsync();
            sale.PublicId = "MV-" + sale.CreatedUtc.ToString("yyyyMMdd") + "-" + sale.Id;
            // Only the first quote line is linked to the first saved item's Id.
            quote.Lines[0].SaleItemId = sale.Items[0].Id;
            if (quote.Delivery is not null)
            {
                var service = new DeliveryService(scoped);
                await service.CreateAsync(new DeliveryCreateRequest(sale.Id, quote.Delivery.Residential, quote.Delivery.Charge), cashier: null);
            }
            // The claim row is completed with the receipt in the same transaction, so a commit
            // both records the sale and answers any retry.
            var request = await scoped.MobileSaleRequests.SingleAsync(x => x.RequestId == requestId);
            var lastCash = await scoped.CashSettings.Select(x => x.DenominationsJson).SingleAsync();
            // The receipt includes a next_url to the cash-movement screen carrying the cash
            // received, change and public id, plus the configured denominations as keyboard.
            var receiptDoc = JsonDocument.Parse(JsonSerializer.Serialize(new
            {
                id = sale.Id, public_id = sale.PublicId,
                next_url = "cash-movement?method=Efectivo&amount=" + sale.CashReceivedCents + "&change=" + sale.ChangeCents + "&sale=" + Uri.EscapeDataString(sale.PublicId) + "&tolerance=0&source=venta",
                keyboard = JsonSerializer.Deserialize<int[]>(lastCash) ?? [],
                created_utc = Utc(sale.CreatedUtc), total_cents = sale.TotalCents, total = Money(sale.TotalCents),
                lines = quote.Lines.Select(x => new
                {
                    product_id = x.ProductId, name = x.Name, quantity = x.Quantity,
                    variant = x.ServiceVariantName, iva_percent = x.IvaPercent,
                    unit_cents = x.UnitPriceCents, discount_cents = x.DiscountCents, subtotal_cents = x.SubtotalCents
                })
            }));
            request.ReceiptJson = receiptDoc.RootElement.GetRawText(); request.Status = "completed"; request.SaleId = sale.Id; request.UpdatedUtc = DateTime.UtcNow;
            await scoped.SaveChangesAsync(); await transaction.CommitAsync();
            // Clone returns an element that does not depend on the parsed JsonDocument.
            return receiptDoc.RootElement.Clone();
        });
        // The tracker is cleared so that entities from this sale are not saved again by a later
        // operation on the context.
        db.ChangeTracker.Clear();
        return receipt;
    }

    /// <summary>
    /// Non-administrators see only their own requests. With request_id the client polls one
    /// request's status, receipt and error; without it, the 30 newest completed receipts are
    /// returned.
    /// </summary>
    public async Task<object> Sales(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");
        var values = db.MobileSaleRequests.AsNoTracking().Where(x => user.Employee.Role == "Administrador" || x.OperatorId == user.Operator.Id);
        if (query.TryGetValue("request_id", out var raw))
        {
            // request_id must be in Guid format D, 32 hex digits with hyphens; anything else gets
            // 422.
            if (!Guid.TryParseExact(raw, "D", out var requestId)) throw new MobileError(422, "invalid_input", "Solicitud no válida.");
            var row = await values.SingleOrDefaultAsync(x => x.RequestId == requestId);
            // An unknown id returns status not_found with no receipt and no error, rather than
            // 404.
            return new { status = row?.Status ?? "not_found", receipt = row?.ReceiptJson is null ? default(JsonElement?) : JsonSerializer.Deserialize<JsonElement>(row.ReceiptJson), error = row?.ErrorCode is null ? null : new { code = row.ErrorCode, message = row.ErrorMessage } };
        }
        var sales = await values.Where(x => x.Status == "completed").OrderByDescending(x => x.CreatedUtc).Take(30).Select(x => x.ReceiptJson).ToListAsync();
        return new { values = sales.Select(x => JsonSerializer.Deserialize<JsonElement>(x!)).ToArray() };
    }
}
