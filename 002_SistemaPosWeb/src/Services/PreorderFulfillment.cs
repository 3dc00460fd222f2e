/*
 * Records deliveries, returns and refunds against a preventive order that already has a sale and
 * is not cancelled. Each public operation validates its input and hashes a canonical form of the
 * request. It then opens a serializable transaction, locks the store row and looks up the request
 * id. A repeat with identical content commits with no change, while one that differs fails.
 * Otherwise it loads the order under an optimistic version check, adjusts line quantities or sale
 * amounts, recomputes the status and writes an event that renews the version before saving. Static
 * helpers derive the quantities and amounts these checks use.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SistemaPos.Web.Services;

public sealed class PreorderFulfillment(PosDbContext db)
{
    /// <summary>
    /// An explicit DeliveredQuantity wins; when it is null, an order marked "Entregado" counts all
    /// dispatched units as delivered, otherwise none.
    /// </summary>
    public static int Delivered(PreventiveOrder order, PreventiveOrderLine line)
        => line.DeliveredQuantity ?? (order.Status == "Entregado" ? line.DispatchedQuantity : 0);
    /// <summary>
    /// Returns taken from delivered units are already inside Delivered, so only the other returns
    /// are subtracted. Example: dispatched 10, delivered 4, returned 3 of which 1 was delivered
    /// gives 10 - 4 - 2 = 4 pending.
    /// </summary>
    public static int Pending(PreventiveOrder order, PreventiveOrderLine line)
        => line.DispatchedQuantity - Delivered(order, line) - (line.ReturnedQuantity - line.ReturnedDeliveredQuantity);
    public static int DeliveredNet(PreventiveOrder order, PreventiveOrderLine line)
        => Delivered(order, line) - line.ReturnedDeliveredQuantity;
    public static long Net(Sale sale) => Math.Max(0, sale.TotalCents - sale.ReturnedCents);
    /// <summary>
    /// Example: received 10000, total 10000, returned 3000, already refunded 1000 gives 10000 -
    /// 7000 - 1000 = 2000 due; a negative result becomes 0.
    /// </summary>
    public static long RefundDue(Sale sale, long refunded) =>
        Math.Max(0, sale.ReceivedCents - Net(sale) - refunded);
    /// <summary>
    /// Null becomes empty before trimming; the length limit applies to the trimmed text, and an
    /// empty value fails only when required.
    /// </summary>
    private static string Text(string? value, int max, bool required = true)
    {
        string text = (value ?? "").Trim();
        if (text.Length > max || (required && text.Length == 0))
            throw new CheckoutException($"Indica el responsable o motivo (máximo {max} caracteres).");
        return text;
    }
    /// <summary>
    /// Identical content always yields the same hex digest, which is how a repeated request is
    /// recognised; callers sort lines by LineId so input order does not change it.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// Takes a row lock on the current tenant's row so concurrent movements for one store run one
    /// after another; SQLite skips it and relies on the transaction alone.
    /// </summary>
    private async Task LockStore()
    {
        if (db.Database.IsSqlite()) return;
        await db.Tenants.FromSqlInterpolated($"SELECT * FROM `Tiendas` WHERE `Id` = {db.CurrentTenantId} FOR UPDATE").ToListAsync();
    }
    private async Task<PreventiveOrder> Load(int id, Guid version)
    {
        PreventiveOrder order = await db.PreventiveOrders.Include(o => o.Lines).SingleOrDefaultAsync(o => o.Id == id)
            ?? throw new CheckoutException("Pedido no encontrado.");
        // A stale version means the caller worked from data another movement has since changed.
        if (order.Version != version) throw new CheckoutException("El pedido cambió. Actualiza antes de registrar este movimiento.");
        if (!order.SaleId.HasValue || order.Status == "Cancelado") throw new CheckoutException("El pedido debe estar despachado.");
        // Writes the derived delivered count into each line so later arithmetic and the saved row
        // use an explicit number even if the status changes.
        foreach (PreventiveOrderLine line in order.Lines) line.DeliveredQuantity = Delivered(order, line);
        return order;
    }
    /// <summary>
    /// The checks run in this order because a fully returned order also has zero pending and must
    /// read "Devuelto", not "Entregado".
    /// </summary>
    private static void State(PreventiveOrder order)
    {
        int dispatched = order.Lines.Sum(l => l.DispatchedQuantity - l.ReturnedQuantity);
        int pending = order.Lines.Sum(l => Pending(order, l));
        int delivered = order.Lines.Sum(l => DeliveredNet(order, l));
        order.Status = dispatched == 0 ? "Devuelto" : pending == 0 ? "Entregado" : delivered > 0 ? "Entrega parcial" : "Despachado";
    }
    private void Event(PreventiveOrder order, Guid id, string kind, string actor, string? note, string hash, object changes)
    {
        // A fresh Version makes any client still holding the old one fail the check in Load.
        order.Version = Guid.NewGuid(); order.Revision++; order.UpdatedUtc = DateTime.UtcNow;
        // The event takes the request id as its key, so a later retry finds it by that id.
        db.PreorderEvents.Add(new PreorderEvent { TenantId = db.CurrentTenantId, Id = id, OrderId = order.Id, Kind = kind, Actor = actor, Note = note, RequestHash = hash, ChangesJson = JsonSerializer.Serialize(changes) });
    }
    /// <summary>
    /// A reused request id is accepted only as an exact repeat: same order, same actor and same
    /// request hash.
    /// </summary>
    private static void Retry(int orderId, int requestedOrder, string actor, string requestedActor, string hash, string requestedHash)
    {
        if (orderId != requestedOrder || actor != requestedActor || hash != requestedHash)
            throw new CheckoutException("Este identificador ya corresponde a otro movimiento.");
    }
    public async Task Deliver(int id, Guid requestId, Guid version, List<PreorderDeliveryLine> input, string receiver, string? note, string actor, bool administrator)
    {
        if (administrator) await Operations.RequireAdministrator(db, actor);
        // Requires a non-empty request id, 1 to 500 lines, no repeated line id and positive
        // quantities; distinct ids mean each line is checked once.
        if (requestId == Guid.Empty || input.Count is 0 or > 500 || input.Select(l => l.LineId).Distinct().Count() != input.Count || input.Any(l => l.Quantity <= 0)) throw new CheckoutException("Indica cantidades de entrega válidas.");
        receiver = Text(receiver, 120); string reason = Text(note, 250, false);
        string hash = Hash(new { Op = "delivery", id, receiver, reason, lines = input.OrderBy(l => l.LineId).ToArray() });
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        await LockStore();
        // An untracked read serves only the ownership check; the tracked copy with lines comes
        // from Load afterwards.
        PreventiveOrder order = await db.PreventiveOrders.AsNoTracking().SingleOrDefaultAsync(o => o.Id == id) ?? throw new CheckoutException("Pedido no encontrado.");
        if (!administrator && order.UserKey != actor) throw new CheckoutException("Solo puedes confirmar entregas de tus pedidos.");
        PreorderEvent? retry = await db.PreorderEvents.SingleOrDefaultAsync(e => e.Id == requestId);
        // The repeat check runs before Load, so a retry succeeds even though the earlier delivery
        // already changed the version.
        if (retry is not null) { Retry(retry.OrderId, id, retry.Actor, actor, hash, retry.RequestHash); await tx.CommitAsync(); return; }
        order = await Load(id, version); List<object> movements = [];
        foreach (PreorderDeliveryLine item in input)
        {
            PreventiveOrderLine line = order.Lines.SingleOrDefault(l => l.Id == item.LineId) ?? throw new CheckoutException("El producto no pertenece al pedido.");
            // Pending is recomputed per line from the loaded state, so a delivery can never exceed
            // what remains after earlier deliveries and returns.
            if (item.Quantity > Pending(order, line)) throw new CheckoutException("La entrega de " + line.ProductName + " supera lo pendiente.");
            int before = Delivered(order, line); line.DeliveredQuantity = before + item.Quantity;
            movements.Add(new { Product = line.ProductName, Delivered = item.Quantity, Before = before, After = line.DeliveredQuantity, Receiver = receiver });
        }
        // The stored note is cut to 250 characters because the receiver (up to 120) plus reason
        // (up to 250) can exceed it.
        State(order); string recipient = "Recibió: " + receiver + (reason.Length == 0 ? "" : " · " + reason); order.DeliveryNote = recipient[..Math.Min(250, recipient.Length)];
        Event(order, requestId, order.Status == "Entregado" ? "Entrega completada" : "Entrega parcial", actor, reason, hash, movements);
        await db.SaveChangesAsync(); await tx.CommitAsync();
    }
    public async Task ReceiveReturn(int id, Guid requestId, Guid version, List<PreorderReturnLine> input, string? reason, string actor)
    {
        // Returns are administrator only and always need a reason.
        await Operations.RequireAdministrator(db, actor); reason = Text(reason, 250);
        if (requestId == Guid.Empty || input.Count is 0 or > 500 || input.Select(l => l.LineId).Distinct().Count() != input.Count || input.Any(l => l.Quantity <= 0)) throw new CheckoutException("Indica cantidades de devolución válidas.");
        string hash = Hash(new { Op = "return", id, reason, lines = input.OrderBy(l => l.LineId).ToArray() });
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable); await LockStore();
        PreorderReturn? retry = await db.PreorderReturns.SingleOrDefaultAsync(r => r.Id == requestId); if (retry is not null) { Retry(retry.OrderId, id, retry.Actor, actor, hash, retry.RequestHash); await tx.CommitAsync(); return; }
        // A request id already used by a delivery or refund event cannot be reused for a return.
        if (await db.PreorderEvents.AnyAsync(e => e.Id == requestId)) throw new CheckoutException("Este identificador ya corresponde a otro movimiento.");
        PreventiveOrder order = await Load(id, version); Sale sale = await db.Sales.SingleAsync(s => s.Id == order.SaleId);
        // Only products on this order are loaded, keyed by id, for restocking.
        Dictionary<int, Product> products = await db.Products.Where(p => order.Lines.Select(l => l.ProductId).Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        long value = 0; List<object> movements = [];
        foreach (PreorderReturnLine item in input)
        {
            PreventiveOrderLine line = order.Lines.SingleOrDefault(l => l.Id == item.LineId) ?? throw new CheckoutException("El producto no pertenece al pedido.");
            // A return of delivered units is bounded by what the customer kept; any other by what is still pending.
            if (item.Quantity > (item.FromDelivered ? DeliveredNet(order, line) : Pending(order, line))) throw new CheckoutException("La devolución de " + line.ProductName + " supera lo disponible.");
            // ReturnedQuantity counts every returned unit; ReturnedDeliveredQuantity is the subset
            // taken from delivered ones, which Pending and DeliveredNet treat differently.
            line.ReturnedQuantity += item.Quantity; if (item.FromDelivered) line.ReturnedDeliveredQuantity += item.Quantity;
            // checked makes an overflowing line value throw instead of wrapping.
            value += checked(item.Quantity * line.UnitPriceCents);
            // Stock goes back only when restock is requested and the product still exists and
            // tracks stock; each restock adds an inventory entry with the new stock level.
            if (item.Restock && products.GetValueOrDefault(line.ProductId) is { TrackStock: true } product)
            {
                product.Stock += item.Quantity; product.Version = Guid.NewGuid();
                db.InventoryMovements.Add(new InventoryMovement { TenantId = db.CurrentTenantId, ProductId = product.Id, ProductName = product.Name, ProductCode = product.Code, Kind = "Entrada", QuantityDelta = item.Quantity, StockAfter = product.Stock, SaleId = sale.Id, Note = $"Devolución de preventa #{id:D5}", Actor = PosDbContext.Truncate(actor, 80) });
            }
            movements.Add(new { Product = line.ProductName, Returned = item.Quantity, item.FromDelivered, item.Restock });
        }
        // The returned value carries the sale's own VAT and first lowers the credit balance; what the
        // customer paid beyond the net sale becomes a refund due (RefundDue).
        SaleAmounts amounts = SalePricing.Calculate(value, new SaleSettings { VatEnabled = sale.VatEnabled, VatIncluded = sale.VatIncluded, VatBasisPoints = sale.VatBasisPoints });
        // The balance drops by at most its current value. Example: balance 2000 and return total
        // 3000 give balance 0 while ReturnedCents grows by 3000, raising what RefundDue can
        // return.
        sale.ReturnedCents += amounts.Total; sale.CreditBalanceCents -= Math.Min(sale.CreditBalanceCents, amounts.Total);
        sale.CreditStatus = sale.CreditBalanceCents == 0 ? "Pagada" : "Pendiente"; sale.Version = Guid.NewGuid();
        db.PreorderReturns.Add(new PreorderReturn { TenantId = db.CurrentTenantId, Id = requestId, OrderId = id, TotalCents = amounts.Total, VatCents = amounts.Vat, Reason = reason, Actor = actor, RequestHash = hash });
        // The order's payment status mirrors the sale's credit status after the return.
        State(order); order.PaymentStatus = sale.CreditStatus;
        Event(order, requestId, "Devolución registrada", actor, reason, hash, movements);
        await db.SaveChangesAsync(); await tx.CommitAsync();
    }
    public async Task Refund(int id, Guid requestId, Guid version, long cents, string? method, Guid? providerId, string? note, string actor)
    {
        // Refunds are administrator only, need a note and an amount from 1 to 100000000000 cents.
        await Operations.RequireAdministrator(db, actor); note = Text(note, 250); if (requestId == Guid.Empty || cents <= 0 || cents > 100000000000) throw new CheckoutException("Indica un reembolso válido.");
        string hash = Hash(new { Op = "refund", id, cents, method, providerId, note });
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable); await LockStore();
        PreorderRefund? retry = await db.PreorderRefunds.SingleOrDefaultAsync(r => r.Id == requestId); if (retry is not null) { Retry(retry.OrderId, id, retry.Actor, actor, hash, retry.RequestHash); await tx.CommitAsync(); return; }
        if (await db.PreorderEvents.AnyAsync(e => e.Id == requestId)) throw new CheckoutException("Este identificador ya corresponde a otro movimiento.");
        PreventiveOrder order = await Load(id, version); Sale sale = await db.Sales.SingleAsync(s => s.Id == order.SaleId);
        // The nullable cast lets the sum over no earlier refunds come back as null, which becomes
        // 0.
        long refunded = await db.PreorderRefunds.Where(r => r.OrderId == id).SumAsync(r => (long?)r.AmountCents) ?? 0;
        if (cents > RefundDue(sale, refunded)) throw new CheckoutException("El reembolso supera el saldo a favor del cliente.");
        ResolvedPayment payment;
        // Payment configuration errors are turned into CheckoutException so callers see one error
        // type.
        try { payment = await PaymentConfiguration.ResolveAsync(db, method, providerId); } catch (InvalidOperationException error) { throw new CheckoutException(error.Message); }
        Operator op = await db.Operators.SingleAsync(o => o.Username == actor);
        // The expense shares the request id and is linked from the refund record through
        // ExpenseId; cash refunds are labelled "Efectivo", others by the payment name.
        db.Expenses.Add(new Expense { TenantId = db.CurrentTenantId, Id = requestId, OperatorId = op.Id, OperatorName = actor, Category = "Reembolsos de preventa", AmountCents = cents, Description = $"Reembolso de pedido #{id}", PaymentMethod = payment.Kind == "Efectivo" ? "Efectivo" : payment.Name, Reference = requestId.ToString() });
        db.PreorderRefunds.Add(new PreorderRefund { TenantId = db.CurrentTenantId, Id = requestId, OrderId = id, SaleId = sale.Id, ExpenseId = requestId, AmountCents = cents, Method = payment.Name + (payment.ProviderName is null ? "" : " · " + payment.ProviderName), Actor = actor, Note = note, RequestHash = hash });
        // Remaining is the refund still due once this amount is counted.
        Event(order, requestId, "Reembolso registrado", actor, note, hash, new[] { new { Amount = cents, Method = payment.Name, Remaining = RefundDue(sale, refunded + cents) } });
        // Every open cash shift gets a new version so clients holding one see that an expense was
        // added.
        foreach (CashShift shift in await db.CashShifts.Where(s => s.Status == "Abierto").ToListAsync()) shift.Version = Guid.NewGuid();
        await db.SaveChangesAsync(); await tx.CommitAsync();
    }
}
