/*
 * Records supplier purchase orders, the goods receipts that add their stock, and supplier payments
 * against those receipts, all through the injected PosDbContext, with every amount held as integer
 * cents. CreateOrderAsync saves an order whose lines copy product names and costs. ReceiveAsync
 * and SettleOrderAsync both build receipts through BuildReceiptAsync, which moves stock and order
 * totals. PayAsync, ReceiveAsync and SettleOrderAsync record money through AddPayment, which keeps
 * receipt and order paid totals in step. Each public write takes a caller request id so a
 * resubmission returns early, and the receive and pay paths run in a transaction and compare a
 * Version Guid to reject stale forms.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
namespace SistemaPos.Web.Services;

public sealed class PurchasingService(PosDbContext db)
{
    /// <summary>
    /// Current calendar date in the America/Bogota time zone; receipt due dates count from it.
    /// </summary>
    public static DateTime Today => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("America/Bogota")).Date;
    /// <summary>
    /// Keeps orders marked Credit or holding a receipt due after its own local creation date; e.g.
    /// a receipt created 03:00 UTC on day 10 maps to day 9, so a pay-now receipt due day 9 does not
    /// match, while one due day 10 or later does.
    /// </summary>
    public static IQueryable<PurchaseOrder> CreditOrders(IQueryable<PurchaseOrder> query) =>
        query.Where(x => x.Credit || x.Receipts.Any(r => r.DueDate > r.CreatedUtc.AddHours(-5).Date));
    /// <summary>
    /// Null becomes empty, and the length limit is checked after trimming.
    /// </summary>
    private static string Clean(string? text, int max) { var value = text?.Trim() ?? ""; return value.Length > max ? throw new InvalidOperationException("El texto no puede superar " + max + " caracteres.") : value; }
    /// <summary>
    /// Rejects zero, negatives, values over 10,000,000 and more than two decimals; 12.34 gives
    /// 1234, 12.345 throws.
    /// </summary>
    public static long Cents(decimal amount) => amount <= 0 || amount > 10_000_000 || decimal.Round(amount, 2) != amount
        ? throw new InvalidOperationException("Ingresa un valor mayor que cero, máximo 10.000.000 y hasta dos decimales.") : (long)(amount * 100);

    public async Task<int> CreateOrderAsync(Guid requestId, int supplierId, bool credit, int days, string? note, List<OrderItem> items)
    {
        if (requestId == Guid.Empty) throw new InvalidOperationException("Recarga el formulario de compra.");
        // A repeated request id returns the first order's id before any argument is checked, so a
        // resubmission with changed data still yields the original order.
        var existing = await db.PurchaseOrders.AsNoTracking().SingleOrDefaultAsync(x => x.RequestId == requestId);
        if (existing != null) return existing.Id;
        // Days are only checked for credit orders; non-credit orders store CreditDays as 0.
        if (credit && (days is < 1 or > 365)) throw new InvalidOperationException("Ingresa un plazo de 1 a 365 días para el crédito.");
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count is < 1 or > 100) throw new InvalidOperationException("Agrega entre 1 y 100 productos al pedido.");
        if (items.Any(x => x.Quantity is < 1 or > 1_000_000)) throw new InvalidOperationException("La cantidad pedida debe estar entre 1 y 1.000.000.");
        // A unit cost of zero is allowed.
        if (items.Any(x => x.UnitCost < 0 || x.UnitCost > 10_000_000)) throw new InvalidOperationException("El costo unitario debe estar entre 0 y 10.000.000.");
        items = items.OrderBy(x => x.ProductId).ToList();
        // With duplicates excluded, the count comparison below can detect missing or inactive
        // products.
        if (items.Select(x => x.ProductId).Distinct().Count() != items.Count) throw new InvalidOperationException("Cada producto debe aparecer una sola vez.");
        var ids = items.Select(x => x.ProductId).ToArray();
        var supplier = await db.Suppliers.SingleOrDefaultAsync(x => x.Id == supplierId && x.Active)
            ?? throw new InvalidOperationException("Selecciona un proveedor activo.");
        var products = await db.Products.Where(x => ids.Contains(x.Id) && x.Active).ToDictionaryAsync(x => x.Id);
        // Products that do not track stock are refused, since receiving them would not move
        // inventory.
        if (products.Count != ids.Length || products.Values.Any(x => !x.TrackStock))
            throw new InvalidOperationException("Todos los productos deben existir, estar activos y gestionar stock.");
        // The supplier name is copied so the order keeps it if the supplier is later renamed.
        var order = new PurchaseOrder { RequestId = requestId, TenantId = db.CurrentTenantId, Supplier = supplier, SupplierName = supplier.Name, Credit = credit, CreditDays = credit ? days : 0, Note = Clean(note, 200) };
        foreach (var item in items)
        {
            var product = products[item.ProductId];
            // Cost is rounded to two decimals before scaling, e.g. 3.456 becomes 3.46 and 346
            // cents; the validated limits keep both casts within int.
            order.Lines.Add(new() { TenantId = db.CurrentTenantId, ProductId = product.Id, ProductName = product.Name, ProductCode = product.Code, Quantity = (int)item.Quantity, UnitCostCents = (int)(decimal.Round(item.UnitCost, 2) * 100) });
        }
        // Each product is widened to long before summing, as a 1,000,000,000-cent cost times
        // 1,000,000 units would overflow int.
        order.TotalCents = order.Lines.Sum(x => (long)x.UnitCostCents * x.Quantity);
        db.PurchaseOrders.Add(order);
        await db.SaveChangesAsync();
        return order.Id;
    }
    public async Task ReceiveAsync(int orderId, Guid version, Guid requestId, List<ReceiptItem> items, bool payNow, int creditDays, string method, string? invoice, string? paymentReference, string actor, Guid? transferProviderId = default)
    {
        if (requestId == Guid.Empty) throw new InvalidOperationException("Recarga el formulario de entrada.");
        // The transaction spans the duplicate check through commit, so stock, receipt and payment
        // are saved together or not at all.
        using var tx = await db.Database.BeginTransactionAsync();
        // The receipt's Id is the request id itself; reusing it for another order is an error
        // rather than a silent return.
        var existing = await db.GoodsReceipts.AsNoTracking().SingleOrDefaultAsync(x => x.Id == requestId);
        if (existing != null)
        {
            if (existing.PurchaseOrderId != orderId) throw new InvalidOperationException("La entrada ya pertenece a otro pedido.");
            return;
        }
        var order = await db.PurchaseOrders.Include(x => x.Lines).SingleOrDefaultAsync(x => x.Id == orderId)
            ?? throw new InvalidOperationException("No se encontró el pedido.");
        // A changed Version means another write touched the order since the form loaded.
        if (order.Version != version || order.FullyReceived) throw new InvalidOperationException("El pedido cambió. Recarga la página antes de recibir.");
        var receipt = await BuildReceiptAsync(order, requestId, items, payNow, creditDays, invoice, actor);
        if (payNow)
        {
            var payment = await PaymentConfiguration.ResolveAsync(db, method, transferProviderId);
            // Paying now settles the whole receipt total at once; a null reference is turned into
            // an empty string by Clean.
            AddPayment(receipt, order, Guid.NewGuid(), receipt.TotalCents, payment, paymentReference!, actor);
        }
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
    /// <summary>
    /// Validates the received quantities, moves stock, and adds the receipt to the context without
    /// saving; the caller saves and commits.
    /// </summary>
    private async Task<GoodsReceipt> BuildReceiptAsync(PurchaseOrder order, Guid requestId, List<ReceiptItem> items, bool payNow, int creditDays, string? invoice, string actor)
    {
        // Duplicate line ids are rejected even for zero-quantity rows, which are then dropped
        // below.
        if (items.Count > 100 || items.Any(x => x.Quantity < 0) || items.Select(x => x.LineId).Distinct().Count() != items.Count)
            throw new InvalidOperationException("Revisa las cantidades de la entrada.");
        var lines = items.Where(x => x.Quantity > 0).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Ingresa al menos una unidad recibida.");
        // Credit days are only required when not paying now; a pay-now receipt is due today.
        if (!payNow && (creditDays is < 1 or > 365)) throw new InvalidOperationException("Ingresa un plazo de 1 a 365 días desde esta recepción.");
        var receipt = new GoodsReceipt { Id = requestId, TenantId = db.CurrentTenantId, Order = order, Reference = Clean(invoice, 100), Actor = Clean(actor, 80), DueDate = Today.AddDays(payNow ? 0 : creditDays) };
        foreach (var item in lines)
        {
            var line = order.Lines.SingleOrDefault(x => x.Id == item.LineId) ?? throw new InvalidOperationException("El producto no pertenece al pedido.");
            // E.g. ordered 10 and already received 7, so at most 3 are accepted.
            if (item.Quantity > line.Quantity - line.ReceivedQuantity) throw new InvalidOperationException("La cantidad recibida de " + line.ProductName + " supera lo pendiente.");
            var product = await db.Products.SingleAsync(x => x.Id == line.ProductId);
            // A product that stopped tracking stock after ordering still counts toward the
            // receipt, but gets no stock change or movement.
            if (product.TrackStock)
            {
                // Summed as long so the 1,000,000 stock cap is tested without int overflow.
                if ((long)product.Stock + item.Quantity > 1_000_000) throw new InvalidOperationException("La entrada de " + product.Name + " supera el límite de existencias.");
                product.Stock += (int)item.Quantity;
                product.Version = Guid.NewGuid();
                db.InventoryMovements.Add(new()
                {
                    TenantId = db.CurrentTenantId, ProductId = product.Id, ProductName = product.Name, ProductCode = product.Code,
                    Kind = "Entrada", QuantityDelta = (int)item.Quantity, StockAfter = product.Stock, GoodsReceiptId = receipt.Id,
                    Note = "Pedido #" + order.Id + " · " + order.SupplierName, Actor = receipt.Actor
                });
            }
            line.ReceivedQuantity += (int)item.Quantity;
            receipt.Lines.Add(new() { TenantId = db.CurrentTenantId, PurchaseOrderLineId = line.Id, Quantity = (int)item.Quantity, UnitCostCents = line.UnitCostCents });
            // checked makes an overflowing total throw instead of wrapping.
            receipt.TotalCents = checked(receipt.TotalCents + (long)line.UnitCostCents * item.Quantity);
        }
        order.ReceivedCents = checked(order.ReceivedCents + receipt.TotalCents);
        // Recomputed after every receipt, so the order closes once each line reaches its ordered
        // quantity.
        order.FullyReceived = order.Lines.All(x => x.ReceivedQuantity == x.Quantity);
        order.Version = Guid.NewGuid();
        db.GoodsReceipts.Add(receipt);
        return receipt;
    }
    /// <summary>
    /// Pays the whole outstanding balance of a credit order, first auto-receiving any pending
    /// quantities.
    /// </summary>
    public async Task SettleOrderAsync(int orderId, Guid version, Guid requestId, string method, string reference, string actor, Guid? transferProviderId = default)
    {
        if (requestId == Guid.Empty) throw new InvalidOperationException("Recarga el formulario de pago completo.");
        using var tx = await db.Database.BeginTransactionAsync();
        // The request id is the first payment's Id, so a retry finds it and checks which order its
        // receipt belongs to.
        var existing = await db.SupplierPayments.AsNoTracking().Include(x => x.Receipt).SingleOrDefaultAsync(x => x.Id == requestId);
        if (existing != null)
        {
            if (existing.Receipt.PurchaseOrderId != orderId) throw new InvalidOperationException("La operación corresponde a otro pedido.");
            return;
        }
        var selected = await PaymentConfiguration.ResolveAsync(db, method, transferProviderId);
        // Only orders matching CreditOrders can be settled here.
        var order = await CreditOrders(db.PurchaseOrders).Include(x => x.Lines).Include(x => x.Receipts)
            .SingleOrDefaultAsync(x => x.Id == orderId) ?? throw new InvalidOperationException("No se encontró el crédito.");
        if (order.Version != version) throw new InvalidOperationException("El pedido o sus pagos cambiaron. Recarga antes de continuar.");
        if (order.TotalCents <= order.PaidCents) throw new InvalidOperationException("Este pedido ya está pagado por completo.");
        var receipts = order.Receipts.ToList();
        if (!order.FullyReceived)
        {
            var pending = order.Lines.Where(x => x.ReceivedQuantity < x.Quantity)
                .Select(x => new ReceiptItem(x.Id, x.Quantity - x.ReceivedQuantity)).ToList();
            // The automatic receipt passes payNow as true so no credit days are needed; the loop
            // below pays it.
            receipts.Add(await BuildReceiptAsync(order, Guid.NewGuid(), pending, true, 0, "Recepción automática por pago completo", actor));
        }
        var first = true;
        // Oldest due receipts are paid first; only the first payment takes the request id, the
        // rest get fresh ids.
        foreach (var receipt in receipts.OrderBy(x => x.DueDate).ThenBy(x => x.Id))
        {
            var remaining = receipt.TotalCents - receipt.PaidCents;
            if (remaining <= 0) continue;
            AddPayment(receipt, order, first ? requestId : Guid.NewGuid(), remaining, selected, reference, actor);
            first = false;
        }
        // Nothing paid, or paid total differing from the order total, throws before saving, and
        // the uncommitted transaction is discarded.
        if (first || !order.FullyReceived || order.PaidCents != order.TotalCents) throw new InvalidOperationException("Los saldos del pedido no coinciden. Revisa sus entradas antes de pagar.");
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
    /// <summary>
    /// Records a partial or full payment against one receipt.
    /// </summary>
    public async Task PayAsync(Guid receiptId, Guid version, Guid requestId, decimal amount, string method, string reference, string actor, Guid? transferProviderId = default)
    {
        if (requestId == Guid.Empty) throw new InvalidOperationException("Recarga el formulario de pago.");
        using var tx = await db.Database.BeginTransactionAsync();
        var existing = await db.SupplierPayments.AsNoTracking().SingleOrDefaultAsync(x => x.Id == requestId);
        if (existing != null)
        {
            if (existing.GoodsReceiptId != receiptId) throw new InvalidOperationException("Este pago pertenece a otra recepción.");
            return;
        }
        var selected = await PaymentConfiguration.ResolveAsync(db, method, transferProviderId);
        // The upper limit keeps the cents conversion within long; 12.50 becomes 1250.
        if (amount <= 0 || decimal.Round(amount, 2) != amount || amount > long.MaxValue / 100m) throw new InvalidOperationException("Ingresa un importe positivo con máximo dos decimales.");
        var cents = (long)(amount * 100);
        var receipt = await db.GoodsReceipts.Include(x => x.Order).SingleOrDefaultAsync(x => x.Id == receiptId) ?? throw new InvalidOperationException("No se encontró la recepción.");
        if (receipt.Version != version) throw new InvalidOperationException("El saldo cambió. Recarga antes de registrar el pago.");
        // Overpaying a receipt is refused; e.g. total 5000 with 3000 paid allows up to 2000.
        if (cents > receipt.TotalCents - receipt.PaidCents) throw new InvalidOperationException("El pago supera el saldo pendiente.");
        AddPayment(receipt, receipt.Order, requestId, cents, selected, reference!, actor);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
    /// <summary>
    /// Adds the payment row and raises both the receipt's and order's paid totals by the same
    /// cents.
    /// </summary>
    private void AddPayment(GoodsReceipt receipt, PurchaseOrder order, Guid id, long cents, ResolvedPayment method, string? reference, string actor)
    {
        db.SupplierPayments.Add(new()
        {
            Id = id, TenantId = db.CurrentTenantId, Receipt = receipt, AmountCents = cents, Method = method.Name,
            PaymentMethodCode = method.Code, TransferProviderId = method.ProviderId, TransferProviderName = method.ProviderName,
            Reference = Clean(reference, 100), Actor = Clean(actor, 80)
        });
        receipt.PaidCents = checked(receipt.PaidCents + cents);
        // New versions make open forms for this receipt and order fail their version checks.
        receipt.Version = Guid.NewGuid();
        order.PaidCents = checked(order.PaidCents + cents);
        order.Version = Guid.NewGuid();
    }
}
