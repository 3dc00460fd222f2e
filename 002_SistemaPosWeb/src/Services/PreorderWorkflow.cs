/*
 * Runs preventive orders through their workflow: adjusting lines, moving between states, turning a
 * dispatch into a credit sale through the checkout service, and recording payments against that
 * credit. The static helpers count stock held by approved or in-preparation orders that have no
 * sale yet, and derive what is left for a given order. Adjust and Change open a serializable
 * transaction, lock the store row, load the order through Load to check the version the caller
 * saw, and finish with Event, which rotates that version before saving and committing. Pay uses
 * the same transaction and lock, and stores its request id as the event id so a repeated request
 * is recognised.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

/// <summary>
/// Uses db for every read and write, and uses checkout only when an order is dispatched.
/// </summary>
public sealed class PreorderWorkflow(PosDbContext db, CheckoutService checkout)
{
    /// <summary>
    /// Lines zeroed for lack of stock carry this text, and StockExcluded recognises them by its
    /// "Sin stock" prefix.
    /// </summary>
    public const string NoStockReason = "Sin stock: no disponible para despacho.";
    /// <summary>
    /// "Novedad" is not in this list: Change accepts it as an event that leaves the status
    /// unchanged.
    /// </summary>
    public static readonly string[] States = ["Creado", "Recibido", "Aprobado", "En preparación", "Despachado", "Entrega parcial", "Entregado", "Devuelto", "Cancelado"];

    // Only approved or in-preparation orders reserve stock.
    public static bool Reserved(string state) => state is "Aprobado" or "En preparación";

    /// <summary>
    /// Only a zero-quantity line whose reason starts with either prefix, in any letter case, counts
    /// as excluded; a zero line with any other reason does not.
    /// </summary>
    public static bool StockExcluded(PreventiveOrderLine line) => line.Quantity == 0
        && (line.Reason.StartsWith("Sin stock", StringComparison.OrdinalIgnoreCase)
            || line.Reason.StartsWith("Sin existencias", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Note throws when the reason is over 250 characters. A reason that already starts with "Sin
    /// stock" is kept as it is. Otherwise the 39-character constant, a space and the note are
    /// joined and cut to 250, so a 250-character note yields 290 characters before the cut.
    /// </summary>
    public static string StockReason(string reason)
    {
        var note = Note(reason);
        if (note.Length == 0)
        {
            return NoStockReason;
        }

        return note.StartsWith("Sin stock", StringComparison.OrdinalIgnoreCase)
            ? note
            : $"{NoStockReason} {note}"[..Math.Min(250, $"{NoStockReason} {note}".Length)];
    }


    /// <summary>
    /// Joins on tenant and order id. Once an order has a SaleId its lines stop counting.
    /// excludeOrder lets a caller leave out the order it is checking, so that order does not
    /// compete with its own reservation.
    /// </summary>
    public static IQueryable<PreventiveOrderLine> Reservations(
        PosDbContext db, int? excludeOrder = null) =>
        db.PreventiveOrderLines.Join(db.PreventiveOrders,
                line => new { line.TenantId, line.OrderId },
                order => new { order.TenantId, OrderId = order.Id },
                (line, order) => new { line, order })
            .Where(set => (set.order.Status == "Aprobado" || set.order.Status == "En preparación")
                && set.order.SaleId == null
                && (excludeOrder == null || set.order.Id != excludeOrder.Value))
            .Select(set => set.line);

    // Units allocated to active preorders, per product.
    public static async Task<Dictionary<int, long>> ReservedUnits(
        PosDbContext db, int[] products, int? excludeOrder = null) =>
        (await Reservations(db, excludeOrder)
            .Where(line => line.Quantity > 0 && products.Contains(line.ProductId))
            .GroupBy(line => line.ProductId)
            .Select(group => new { Id = group.Key, Units = group.Sum(line => (long)line.Quantity) })
            .ToListAsync())
            .ToDictionary(line => line.Id, line => line.Units);

    /// <summary>
    /// A tracked product with stock 10, while other orders reserve 12, gives max(0, -2) = 0.
    /// Untracked products get int.MaxValue, so they never read as zero. Ids with no product row are
    /// absent, and callers' GetValueOrDefault then reads 0, which means out of stock.
    /// </summary>
    public static async Task<Dictionary<int, long>> AvailableUnits(
        PosDbContext db, int[] ids, int excludeOrder)
    {
        var reserved = await ReservedUnits(db, ids, excludeOrder);
        var products = await db.Products.Where(product => ids.Contains(product.Id))
            .ToListAsync();

        // Stock reserved by other active preorders is not available here.
        return products.ToDictionary(
            product => product.Id,
            product => product.TrackStock
                ? Math.Max(0L, product.Stock - reserved.GetValueOrDefault(product.Id))
                : int.MaxValue);
    }

    // Locks the store row so preorder changes in this store run one at a time;
    // SQLite is skipped.
    private async Task LockStore()
    {
        // The lock query uses backtick quoting and FOR UPDATE, which SQLite does not accept, so no
        // lock is taken there.
        if (db.Database.IsSqlite())
        {
            return;
        }

        // The rows are discarded. Reading with FOR UPDATE inside the open transaction holds the
        // lock until commit or rollback, so this must run after the transaction begins.
        await db.Tenants.FromSqlInterpolated(
            $"SELECT * FROM `Tiendas` WHERE `Id` = {db.CurrentTenantId} FOR UPDATE").ToListAsync();
    }

    private async Task<PreventiveOrder> Load(int id, Guid version)
    {
        var order = await db.PreventiveOrders.Include(x => x.Lines).SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new CheckoutException("Pedido no encontrado.");
        // Optimistic check: the caller must send the version it last saw, and every Event replaces
        // it, so a stale screen is rejected.
        if (order.Version != version)
        {
            throw new CheckoutException("El pedido cambió. Actualiza la vista antes de continuar.");
        }

        // The original total and each line's requested quantity and price are filled only while
        // null. The first load snapshots them before any adjustment writes over the current
        // values.
        _ = order.OriginalTotalCents ?? (order.OriginalTotalCents = order.TotalCents);
        foreach (var line in order.Lines)
        {
            _ = line.RequestedQuantity ?? (line.RequestedQuantity = line.Quantity);
            _ = line.RequestedUnitPriceCents ?? (line.RequestedUnitPriceCents = line.UnitPriceCents);
        }

        return order;
    }

    /// <summary>
    /// Every event gives the order a new version, increments its revision and stamps the time.
    /// Changes are stored as JSON, with an empty array when none are given.
    /// </summary>
    private void Event(PreventiveOrder order, string kind, string actor, string note, object? changes = null)
    {
        order.Version = Guid.NewGuid();
        order.Revision++;
        order.UpdatedUtc = DateTime.UtcNow;
        db.PreorderEvents.Add(new() { TenantId = db.CurrentTenantId, OrderId = order.Id, Kind = kind,
            Actor = actor, Note = note, ChangesJson = JsonSerializer.Serialize(changes ?? Array.Empty<object>()) });
    }

    private static string Note(string? value, bool required = false)
    {
        // Null becomes empty and whitespace is trimmed. The result must be at most 250 characters,
        // and not empty when required.
        var text = (value ?? "").Trim();
        return text.Length > 250 || (required && text.Length == 0)
            ? throw new CheckoutException("Indica un motivo de hasta 250 caracteres.")
            : text;
    }

    /// <summary>
    /// Replaces quantities, prices and reasons of every line, then recomputes the totals.
    /// </summary>
    public async Task Adjust(int id, Guid version, List<PreorderAdjustment> input, string actor)
    {
        await Operations.RequireAdministrator(db, actor);
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable);
        await LockStore();
        PreventiveOrder order = await Load(id, version);
        // Sold, cancelled or delivered orders keep their lines frozen.
        if (order.SaleId != null || order.Status is "Cancelado" or "Entregado")
        {
            throw new CheckoutException("Un pedido despachado o cancelado conserva su detalle. Registra una novedad para cualquier corrección.");
        }
        if (input.Count != order.Lines.Count
            || input.Select(x => x.LineId).Distinct().Count() != input.Count
            || input.Any(x => !order.Lines.Any(line => line.Id == x.LineId)))
        {
            throw new CheckoutException("Envía todas las líneas del pedido; no se pueden eliminar del historial.");
        }

        List<object> changes = [];
        // This order is excluded, so its own reservation counts as available to it.
        Dictionary<int, long> available = await AvailableUnits(db,
            [.. order.Lines.Select(line => line.ProductId).Distinct()], order.Id);
        foreach (PreorderAdjustment item in input)
        {
            PreventiveOrderLine line = order.Lines.Single(l => l.Id == item.LineId);
            if (item.Quantity is < 0 or > 1_000_000 || item.UnitPriceCents is < 0 or > 1_000_000_000)
            {
                throw new CheckoutException("Las cantidades deben estar entre cero y un millón, y el precio debe ser válido.");
            }

            // When nothing is available, the quantity is forced to zero and the stock reason is
            // applied, whatever was sent.
            bool agotado = available.GetValueOrDefault(line.ProductId) == 0;
            int quantity = agotado ? 0 : item.Quantity;
            string reason = agotado ? StockReason(item.Reason) : Note(item.Reason);
            // A line changes only if its quantity or price differs, or a non-empty reason differs.
            // An empty reason alone never counts, but it is written whenever the other fields
            // change.
            if (quantity != line.Quantity || item.UnitPriceCents != line.UnitPriceCents
                || (reason.Length > 0 && reason != line.Reason))
            {
                changes.Add(new { Item = line.ProductName, Before = line.Quantity, After = quantity,
                    BeforePrice = line.UnitPriceCents, AfterPrice = item.UnitPriceCents, Reason = reason,
                    AutoFijado = agotado });
                line.Quantity = quantity;
                line.UnitPriceCents = item.UnitPriceCents;
                // Overflow throws instead of wrapping into a wrong total.
                line.TotalCents = checked(quantity * item.UnitPriceCents);
                line.Reason = reason;
            }
        }

        long before = order.TotalCents;
        long subtotal = order.Lines.Sum(l => l.TotalCents);
        // Totals are always recomputed with the current pricing settings, so a settings change
        // alone can alter the total.
        SaleAmounts amounts = SalePricing.Calculate(
            subtotal, await SalePricing.SettingsAsync(db));
        order.SubtotalCents = amounts.Subtotal;
        order.VatCents = amounts.Vat;
        order.TotalCents = amounts.Total;
        // Rejected only when no line changed and the total stayed the same.
        if (changes.Count == 0 && before == order.TotalCents)
        {
            throw new CheckoutException("No hay cambios para guardar.");
        }

        // Only reserving states hold stock, so only they need the check.
        if (Reserved(order.Status))
        {
            await ValidateStock(order);
        }

        changes.Add(new { BeforeTotal = before, AfterTotal = order.TotalCents });
        Event(order, "Pedido ajustado", actor, "Detalle y total actualizados", changes);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    private async Task ValidateStock(PreventiveOrder order)
    {
        int[] ids = [.. order.Lines.Select(l => l.ProductId).Distinct()];
        Dictionary<int, Product> products = await db.Products
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id);
        // Reservations of other orders are subtracted. Lines are summed per product, so with stock
        // 10, 4 reserved elsewhere and lines of 3 and 4, the check 7 > 6 throws.
        Dictionary<int, long> reserved = await ReservedUnits(db, ids, order.Id);
        foreach (var group in order.Lines.Where(l => l.Quantity > 0).GroupBy(l => l.ProductId))
        {
            Product product = products[group.Key];
            long requested = group.Sum(l => (long)l.Quantity);
            if (product.TrackStock && requested > product.Stock - reserved.GetValueOrDefault(product.Id))
            {
                throw new CheckoutException("No hay stock suficiente para este pedido.");
            }
        }
    }

    // Only administrators may change the state and choose the credit period.
    public async Task Change(
        int id,
        Guid version,
        string next,
        string? reason,
        string actor,
        int creditDays = 30)
    {
        await Operations.RequireAdministrator(db, actor);
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable);
        await LockStore();
        PreventiveOrder order = await Load(id, version);
        // A reason is required for cancellation and for a "Novedad".
        string note = Note(reason, next is "Cancelado" or "Novedad");
        // Transition table. Dispatch needs an approved or in-preparation order with no sale;
        // delivery needs a sale and a dispatched or partly delivered order. "Novedad" is always
        // allowed, and any other value is refused.
        bool allowed = next switch { "Recibido" => order.Status == "Creado",
            "Aprobado" => order.Status is "Creado" or "Recibido", "En preparación" => order.Status == "Aprobado",
            "Despachado" => order.Status is "Aprobado" or "En preparación" && order.SaleId == null,
            "Entregado" => order.SaleId != null && order.Status is "Despachado" or "Entrega parcial",
            "Cancelado" => order.SaleId == null && order.Status != "Cancelado",
            "Novedad" => true, _ => false };
        if (!allowed)
        {
            throw new CheckoutException("Ese cambio de estado no está permitido para este pedido.");
        }

        string before = order.Status;
        long oldTotal = order.TotalCents;
        SaleSettings? settings = null;
        if (next == "Despachado")
        {
            // The credit period must be from 0 to 3650 days.
            if (creditDays is < 0 or > 3650)
            {
                throw new CheckoutException("Indica un plazo de crédito válido.");
            }

            // Dispatch always writes a pending credit debit for the treasury.
            settings = await SalePricing.SettingsAsync(db);
            SaleAmounts amounts = SalePricing.Calculate(
                order.Lines.Sum(l => l.TotalCents), settings);
            // The stored total must match a recomputation with today's settings; otherwise an
            // adjustment must confirm the new total first.
            if (amounts.Total != order.TotalCents)
            {
                throw new CheckoutException(
                    "La configuración de impuestos cambió. Ajusta y confirma el total antes de despachar.");
            }

            // Confirmation reserved the approved quantities; at dispatch each
            // line must be delivered in full or closed with an explanation.
            Dictionary<int, long> available = await AvailableUnits(db,
                [.. order.Lines.Select(line => line.ProductId).Distinct()], order.Id);
            List<object> changes = [];
            // Lines with a positive quantity but nothing available are zeroed and given the stock
            // reason before the sale is built.
            foreach (PreventiveOrderLine line in order.Lines.Where(l => l.Quantity > 0 && available.GetValueOrDefault(l.ProductId) == 0))
            {
                int previous = line.Quantity;
                line.Quantity = 0;
                line.TotalCents = 0;
                line.Reason = StockReason(line.Reason);
                changes.Add(new { Item = line.ProductName, Before = previous, After = 0,
                    Reason = line.Reason, AutoAgotado = true });
            }
            if (changes.Any())
            {
                // The total is recomputed from the remaining lines with the same settings object,
                // which is later passed to checkout.
                SaleAmounts downwardAmounts = SalePricing.Calculate(
                    order.Lines.Sum(l => l.TotalCents), settings);
                order.SubtotalCents = downwardAmounts.Subtotal;
                order.VatCents = downwardAmounts.Vat;
                order.TotalCents = downwardAmounts.Total;
                changes.Add(new { BeforeTotal = oldTotal, AfterTotal = order.TotalCents });
                Event(order, "Ajuste por falta de stock", actor,
                    "Total del despacho actualizado con los productos disponibles.", changes);
                // If every line was zeroed, a second event is recorded and the work is committed
                // without a sale and without a status change.
                if (!order.Lines.Any(l => l.Quantity > 0))
                {
                    Event(order, "Despacho no realizado", actor,
                        "Sin productos disponibles para despacho. Total ajustado a cero; no se generó una venta.");
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                    return;
                }
            }

        }
        // Approving or dispatching needs at least one line with a quantity and enough stock after
        // other orders' reservations.
        if (next is "Aprobado" or "Despachado")
        {
            if (!order.Lines.Any(l => l.Quantity > 0))
            {
                throw new CheckoutException("No se puede aprobar o despachar un pedido sin productos.");
            }

            await ValidateStock(order);
            if (next == "Aprobado")
            {
                // Approval fixes the totals; dispatch relies on the equality check made earlier.
                long subtotal = order.Lines.Sum(l => l.TotalCents);
                SaleSettings approvalSettings = await SalePricing.SettingsAsync(db);
                SaleAmounts amounts = SalePricing.Calculate(subtotal, approvalSettings);
                order.SubtotalCents = amounts.Subtotal;
                order.VatCents = amounts.Vat;
                order.TotalCents = amounts.Total;
            }
        }

        if (next == "Despachado")
        {
            // Products are loaded so each cart item can carry its current promotion token. The
            // unit price comes from the order line, and zero lines are left out.
            Dictionary<int, Product> products = await db.Products
                .Where(p => order.Lines.Select(l => l.ProductId).Contains(p.Id))
                .ToDictionaryAsync(p => p.Id);
            List<Promotion> promotions = await PromotionPricing
                .CurrentAsync(db, products.Keys);
            List<CartItem> items = [.. order.Lines.Where(l => l.Quantity > 0).Select(l => new CartItem(
                l.ProductId,
                l.Quantity,
                PromotionPricing.Quote(products[l.ProductId], promotions).Token,
                l.UnitPriceCents))];

            // Dispatch is the real credit operation; every line is delivered in full.
            order.DispatchRequestId ??= Guid.NewGuid();
            // The request key is assigned only when the order has none, so a key already stored on
            // the order is reused. The settings were always read in the dispatch branch above, so
            // settings is set here. The credit sale records 0 received.
            order.SaleId = await checkout.CompleteAsync(
                order.DispatchRequestId.Value,
                items,
                "credit",
                0,
                actor,
                order.CustomerId,
                expectedSettingsVersion: settings!.Version,
                creditDays: creditDays,
                creditReason: CreditReason.PreorderDispatch,
                preventiveOrderId: order.Id);
            Sale sale = await db.Sales.SingleAsync(s => s.Id == order.SaleId);
            // A differing sale total throws before commit, so the uncommitted transaction is
            // rolled back when disposed.
            if (sale.TotalCents != order.TotalCents)
            {
                throw new CheckoutException(
                    "La configuración de impuestos cambió. Ajusta y confirma el total antes de despachar.");
            }

            order.PaymentStatus = "Pendiente";
            // Each line is marked dispatched in full, and its delivered count starts at zero.
            foreach (var deliveredLine in order.Lines)
            {
                deliveredLine.DispatchedQuantity = deliveredLine.Quantity;
                deliveredLine.DeliveredQuantity = 0;
            }
        }

        if (next == "Entregado")
        {
            foreach (PreventiveOrderLine line in order.Lines)
            {
                // Sets delivered to the sum of what PreorderFulfillment reports as delivered and
                // as pending for the line.
                line.DeliveredQuantity = PreorderFulfillment.Delivered(order, line)
                    + PreorderFulfillment.Pending(order, line);
            }
            order.DeliveryNote = note;
        }

        if (next != "Novedad")
        {
            order.Status = next;
        }

        // A "Novedad" is recorded under its own kind; every other change is recorded under the new
        // state's name.
        Event(order, next == "Novedad" ? "Novedad registrada" : next, actor, note,
            new[] { new { Before = before, After = order.Status, BeforeTotal = oldTotal,
                AfterTotal = order.TotalCents, Sale = order.SaleId } });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    // A single payment command also has an idempotency key and row locks, so
    // concurrent retries cannot discount the same debit twice.
    public async Task Pay(int id, Guid requestId, Guid version, long cents, string method, string? note,
        string actor, bool administrator, Guid? providerId = null)
    {
        // Non-administrators are not checked here but are limited to their own orders below.
        if (administrator)
        {
            await Operations.RequireAdministrator(db, actor);
        }
        // An empty request id or a non-positive amount is rejected before any transaction opens.
        if (requestId == Guid.Empty || cents <= 0)
        {
            throw new CheckoutException("Indica un cobro válido.");
        }

        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable);
        await LockStore();
        PreventiveOrder order = await db.PreventiveOrders.Include(x => x.Lines)
            .SingleOrDefaultAsync(x => x.Id == id) ?? throw new CheckoutException("Pedido no encontrado.");
        if (!administrator && order.UserKey != actor)
        {
            throw new CheckoutException("Solo puedes cobrar tus pedidos.");
        }

        // Replays are checked before the version, so a retry still succeeds after the version has
        // rotated. A matching order, actor and payload returns without writing; any difference is
        // rejected.
        PreorderEvent? previous = await db.PreorderEvents.SingleOrDefaultAsync(e => e.Id == requestId);
        if (previous != null)
        {
            string expected = JsonSerializer.Serialize(new { Cents = cents,
                Method = method, Note = Note(note), ProviderId = providerId });
            if (previous.OrderId != id || previous.Actor != actor || previous.ChangesJson != expected)
            {
                throw new CheckoutException("Esta solicitud ya corresponde a otro cobro.");
            }
            await tx.CommitAsync();
            return;
        }

        // The order must be current and already dispatched.
        if (order.Version != version || order.SaleId is null)
        {
            throw new CheckoutException(
                "Actualiza el pedido. Debe estar despachado para registrar el cobro.");
        }

        // SingleAsync throws if the linked sale is not a credit sale.
        Sale sale = await db.Sales.SingleAsync(x => x.Id == order.SaleId && x.IsCredit);
        // With a balance of 5000, a payment of 6000 is refused. Voided or paid credits take
        // nothing.
        if (sale.CreditStatus is "Anulada" or "Pagada" || cents > sale.CreditBalanceCents)
        {
            throw new CheckoutException("El cobro supera el saldo o el crédito ya está cerrado.");
        }

        ResolvedPayment resolved;
        try
        {
            // Configuration errors reach the caller as checkout errors with the same message.
            resolved = await PaymentConfiguration.ResolveAsync(db, method, providerId);
        }
        catch (InvalidOperationException exception)
        {
            throw new CheckoutException(exception.Message);
        }

        sale.CreditBalanceCents -= cents;
        sale.ReceivedCents += cents;
        // The credit becomes "Pagada" only when the balance reaches exactly zero.
        sale.CreditStatus = sale.CreditBalanceCents == 0 ? "Pagada" : "Pendiente";
        sale.Version = Guid.NewGuid();
        db.CreditPayments.Add(new() { TenantId = db.CurrentTenantId, SaleId = sale.Id,
            AmountCents = cents, Kind = resolved.Kind, Method = resolved.Name,
            Note = Note(note), Actor = actor });
        order.PaymentStatus = sale.CreditStatus;
        Event(order, "Cobro registrado", actor, Note(note));
        // Event added exactly one event for this order in this method. Giving it the request id
        // and the payload compared above lets a retry find it.
        PreorderEvent recorded = db.PreorderEvents.Local.Single(e =>
            e.OrderId == order.Id && db.Entry(e).State == EntityState.Added);
        recorded.Id = requestId;
        recorded.ChangesJson = JsonSerializer.Serialize(new { Cents = cents,
            Method = method, Note = Note(note), ProviderId = providerId });
        // Each open cash shift gets a new version, so any version token held for those shifts
        // changes with this payment.
        List<CashShift> shifts = await db.CashShifts.Where(s => s.Status == "Abierto").ToListAsync();
        foreach (CashShift shift in shifts)
        {
            shift.Version = Guid.NewGuid();
        }

        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
}
