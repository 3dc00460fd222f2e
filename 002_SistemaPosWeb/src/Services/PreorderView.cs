/*
 * Builds the list view for a batch of preventive orders and their store as anonymous objects for
 * serialization. It runs one query per related table for the whole batch, covering sales, returns,
 * refunds, credit payments and events. It then matches those rows to each order in memory. Derived
 * amounts and per-line quantities come from PreorderFulfillment and PreorderWorkflow.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

public static class PreorderView
{
    /// <summary>
    /// Tags the value as UTC without shifting it and prints it in round-trip format. Every
    /// timestamp shares that fixed-width layout, so comparing the strings in OrderBy and Max sorts
    /// them by time.
    /// </summary>
    static string Utc(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Utc).ToString("O");

    /// <summary>Vista compacta para la lista: los datos relacionados se piden una sola vez para todos
    /// los pedidos.</summary>
    public static async Task<object[]> Build(PosDbContext db, List<PreventiveOrder> orders, Tenant store)
    {
        // Distinct keeps the id list short when several orders share one sale.
        var salesIds = orders.Where(o => o.SaleId.HasValue).Select(o => o.SaleId!.Value).Distinct().ToArray();
        // An empty id list skips the query and uses an empty dictionary instead.
        var sales = salesIds.Length == 0 ? new Dictionary<int, Sale>()
            : await db.Sales.AsNoTracking().Where(s => salesIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id);
        var ids = orders.Select(o => o.Id).ToArray();
        var returns = await db.PreorderReturns.AsNoTracking().Where(r => ids.Contains(r.OrderId)).ToListAsync();
        var refunds = await db.PreorderRefunds.AsNoTracking().Where(r => ids.Contains(r.OrderId)).ToListAsync();
        // Credit payments belong to the sale, not the order, so they are looked up by sale id.
        var payments = salesIds.Length == 0 ? new List<CreditPayment>()
            : await db.CreditPayments.AsNoTracking().Where(p => salesIds.Contains(p.SaleId)).ToListAsync();
        var events = await db.PreorderEvents.AsNoTracking().Where(e => ids.Contains(e.OrderId)).ToListAsync();

        // Each order filters the preloaded lists in memory, so no further queries run inside this
        // loop.
        return orders.Select(order =>
        {
            // A sale id with no loaded sale gives null, and the order is then treated like one
            // without a sale.
            var sale = order.SaleId.HasValue ? sales.GetValueOrDefault(order.SaleId.Value) : null;
            var ret = returns.Where(r => r.OrderId == order.Id).ToArray();
            var refund = refunds.Where(r => r.OrderId == order.Id).ToArray();
            var refunded = refund.Sum(r => r.AmountCents);
            // An order without a sale never has a refund in progress.
            var due = sale == null ? 0 : PreorderFulfillment.RefundDue(sale, refunded);
            var pays = payments.Where(p => p.SaleId == order.SaleId).ToArray();
            // Merges events and credit payments into one timeline sorted by timestamp. Payment ids
            // get a "credit-" prefix so they stay distinct from event ids. Positive payments are
            // labelled "Cobro recibido", and other payments keep their kind. Only events carry
            // changes, and only payments carry an amount.
            var eventRows = events.Where(e => e.OrderId == order.Id)
                .Select(e => new { id = e.Id.ToString(), kind = e.Kind, actor = e.Actor,
                    note = e.Note, created_at = Utc(e.CreatedUtc),
                    changes = JsonSerializer.Deserialize<JsonElement>(e.ChangesJson)!,
                    amount_cents = (long?)null })
                .Concat(pays.Select(p => new { id = "credit-" + p.Id, kind = p.AmountCents > 0 ? "Cobro recibido" : p.Kind, actor = p.Actor,
                    note = p.Method + (p.Note.Length == 0 ? "" : " · " + p.Note), created_at = Utc(p.CreatedUtc),
                    changes = JsonSerializer.SerializeToElement(Array.Empty<object>())!,
                    amount_cents = (long?)p.AmountCents })).OrderBy(e => e.created_at)
                .ToArray();
            // The fingerprint is order version, sale version and payment count, e.g. "3:7:2", and
            // becomes "3::0" with no sale. fiscal_state is checked in this order: a pending
            // refund, then returned with zero balance, then the sale's credit status, then "No
            // aplica" for cancelled orders or else the order's payment status. Without a sale, the
            // lifted subtraction yields null, so subtotal and VAT fall back to the order's values.
            // With a sale, line quantity is dispatched minus returned: 5 dispatched, 2 returned at
            // 150 gives 450.
            return new { order.Id, order.RequestId, order.Version, order.Revision,
                fingerprint = $"{order.Version}:{sale?.Version}:{pays.Length}", order.CustomerId, order.CustomerName, status = order.Status,
                fiscal_state = due > 0 ? "Reembolso pendiente" : order.Status == "Devuelto"
                        && sale?.CreditBalanceCents == 0 ? "Sin saldo" : sale?.CreditStatus
                    ?? (order.Status == "Cancelado" ? "No aplica" : order.PaymentStatus), sale_id = order.SaleId,
                payment_due_at = sale?.CreditDueUtc is DateTime dd ? Utc(dd) : null,
                store = new { store.Id, store.Name }, order.UserKey, order.Note, order.PublicToken,
                items_count = order.Lines.Count(),
                net_total_cents = sale == null ? order.TotalCents : PreorderFulfillment.Net(sale),
                original_total_cents = order.OriginalTotalCents??order.TotalCents,
                sale_total_cents = sale?.TotalCents, returned_cents=sale?.ReturnedCents??0,
                original_subtotal_cents = sale?.SubtotalCents-ret.Sum(r=>r.TotalCents-r.VatCents)??order.SubtotalCents,
                original_vat_cents = sale?.VatCents-ret.Sum(r=>r.VatCents)??order.VatCents,
                received_cents=(sale?.ReceivedCents??0)-refunded, original_received_cents=sale?.ReceivedCents??0,
                refunded_cents=refunded,refund_in_progress_cents=due,
                credit_balance_cents = sale?.CreditBalanceCents ?? (order.Status == "Cancelado" ? 0 : order.TotalCents),
                created_at = Utc(order.CreatedUtc), updated_at = eventRows.Length == 0
                    ? Utc(order.UpdatedUtc) : new[] { Utc(order.UpdatedUtc), eventRows[^1].created_at }.Max()!,
                delivery_note = order.DeliveryNote,
                lines = order.Lines.Select(l => new { l.Id, l.ProductId, l.ProductName,
                    quantity = l.Quantity, requested_quantity = l.RequestedQuantity??l.Quantity, dispatched_quantity = l.DispatchedQuantity,
                    delivered_quantity = PreorderFulfillment.DeliveredNet(order, l), returned_quantity = l.ReturnedQuantity,
                    return_available = PreorderFulfillment.Pending(order, l),
                    sale_quantity = sale == null ? l.Quantity : l.DispatchedQuantity - l.ReturnedQuantity,
                    sale_total_cents = (sale == null ? l.Quantity : l.DispatchedQuantity - l.ReturnedQuantity) * l.UnitPriceCents,
                    requested_unit_price_cents = l.RequestedUnitPriceCents??l.UnitPriceCents, unit_price_cents = l.UnitPriceCents,
                    l.TotalCents, l.Reason, stock_free = PreorderWorkflow.StockExcluded(l) }).ToArray(),
                history = eventRows,
                returns = ret.Select(r => new { r.Id, r.TotalCents, r.VatCents, r.Reason, r.Actor,
                    created_at = Utc(r.CreatedUtc) }).ToArray(),
                refunds = refund.Select(r => new { r.Id, amount_cents=r.AmountCents,r.Method,r.Note, r.Actor,
                    created_at = Utc(r.CreatedUtc) }).ToArray() };
        }).ToArray();
    }
}
