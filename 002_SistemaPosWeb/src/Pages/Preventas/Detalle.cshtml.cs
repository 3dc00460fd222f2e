using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using System.ComponentModel.DataAnnotations;
using SistemaPos.Web.Data;

namespace SistemaPos.Web.Pages.Preventas;

/// <summary>
/// Razor page model for one preventive order. The GET handler loads the order, its sale, payments,
/// stock and history, and prefills the editable forms. Every POST handler rejects users outside the
/// "Administrador" role, checks its input, then hands the work to Run, which redirects back to the
/// GET page with a toast message.
/// </summary>
public sealed class DetalleModel(
    PosDbContext db, PreorderWorkflow workflow, ILogger<DetalleModel>? logger = null) : PageModel
{
    /// <summary>
    /// Assigned in OnGetAsync before any other use; POST handlers never populate it.
    /// </summary>
    public PreventiveOrder Order { get; private set; } = null!;
    public Sale? Sale { get; private set; }
    public List<CreditPayment> Payments { get; private set; } = [];
    /// <summary>
    /// Maps product id to the units returned by PreorderWorkflow.AvailableUnits for this order's
    /// products; a product missing from the map reads as zero.
    /// </summary>
    public Dictionary<int, long> Available { get; private set; } = [];
    public List<PaymentChoice> Methods { get; private set; } = [];
    public List<TransferChoice> Providers { get; private set; } = [];
    public List<PreorderReturn> ReturnHistory { get; private set; } = [];
    public List<PreorderRefund> RefundHistory { get; private set; } = [];
    /// <summary>
    /// Zero until a sale exists; otherwise the result of PreorderFulfillment.RefundDue given the
    /// sale and the sum of every refund already recorded.
    /// </summary>
    public long RefundDue => Sale == null ? 0 : PreorderFulfillment.RefundDue(Sale, RefundHistory.Sum(r => r.AmountCents));
    public long TotalForDispatch { get; private set; }
    /// <summary>
    /// True when the order is still editable and at least one line with a positive quantity has no
    /// available stock, which is exactly when OnGetAsync prefills such lines with quantity zero.
    /// </summary>
    public bool PendingStockAdjustment => CanManage && !Order.SaleId.HasValue && Order.Status != "Cancelado"
        && Order.Lines.Any(l => l.Quantity > 0 && Available.GetValueOrDefault(l.ProductId) == 0);
    /// <summary>
    /// Deliveries and Returns are prefilled with one entry per order line, sorted by line id, with
    /// quantity zero until the user enters a value.
    /// </summary>
    [BindProperty] public List<DeliveryInput> Deliveries { get; set; } = [];
    [BindProperty] public List<ReturnInput> Returns { get; set; } = [];
    public sealed class DeliveryInput
    {
        public int LineId { get; set; }
        public int Quantity { get; set; }
    }

    public sealed class ReturnInput
    {
        public int LineId { get; set; }
        public int Quantity { get; set; }
        public bool FromDelivered { get; set; }
        /// <summary>
        /// Defaults to true, so a posted entry that omits this field still restocks.
        /// </summary>
        public bool Restock { get; set; } = true;
    }

    public bool CanManage => User.IsInRole("Administrador");

    [BindProperty] public List<LineInput> Lines { get; set; } = [];

    public sealed class LineInput
    {
        /// <summary>
        /// BindRequired makes a missing field invalidate ModelState, which OnPostAdjustAsync
        /// reports as missing order data.
        /// </summary>
        [BindRequired] public int LineId { get; set; }
        [BindRequired] public int Quantity { get; set; }
        [BindRequired] [FormDecimal] public decimal UnitPrice { get; set; }
        [StringLength(250)] public string Reason { get; set; } = "";
    }

    public async Task<IActionResult> OnGetAsync(int id)
    {
        Order = await db.PreventiveOrders.AsNoTracking().Include(o => o.Lines)
            .SingleOrDefaultAsync(o => o.Id == id) ?? null!;
        if (Order == null) return NotFound();
        // Payment events of kind "Cobro registrado" are left out; the remaining events are shown
        // newest first.
        Order.Events = await db.PreorderEvents.AsNoTracking()
            .Where(e => e.OrderId == id && e.Kind != "Cobro registrado").OrderByDescending(e => e.CreatedUtc).ToListAsync();
        if (Order.SaleId.HasValue)
        {
            // SingleAsync throws if the linked sale row does not exist.
            Sale = await db.Sales.AsNoTracking().SingleAsync(s => s.Id == Order.SaleId);
            Payments = await db.CreditPayments.AsNoTracking().Where(p => p.SaleId == Order.SaleId)
                .OrderByDescending(p => p.CreatedUtc).ToListAsync();
        }
        Available = await PreorderWorkflow.AvailableUnits(db, Order.Lines.Select(l => l.ProductId).ToArray(), Order.Id);
        // Same condition as PendingStockAdjustment without the stock check; it decides whether
        // out-of-stock lines are prefilled as zero.
        var editable = CanManage && !Order.SaleId.HasValue && Order.Status != "Cancelado";
        Lines = Order.Lines.OrderBy(l => l.Id).Select(l =>
        {
            // Lines whose product has no stock are proposed at quantity zero with the reason from
            // StockReason. Prices are shown in currency units, for example 1250 cents as 12.50.
            var zero = editable && Available.GetValueOrDefault(l.ProductId) == 0;
            return new LineInput
            {
                LineId = l.Id,
                Quantity = zero ? 0 : l.Quantity,
                UnitPrice = l.UnitPriceCents / 100m,
                Reason = zero ? PreorderWorkflow.StockReason(l.Reason) : l.Reason
            };
        }).ToList();
        // Before a sale exists the order total is used; afterwards it is the sale's net amount.
        TotalForDispatch = Sale == null ? Order.TotalCents : PreorderFulfillment.Net(Sale);
        if (PendingStockAdjustment)
        {
            var settings = await SalePricing.SettingsAsync(db);
            // Recomputes the total from the prefilled lines so that zeroed lines are excluded. For
            // example, 3 units at 12.50 give 3 × 1250 = 3750 cents before pricing settings apply.
            // checked throws on overflow instead of wrapping.
            TotalForDispatch = SalePricing.Calculate(Lines.Sum(l => checked(l.Quantity * (long)(l.UnitPrice * 100))),
                settings, false).Total;
        }
        Deliveries = Order.Lines.OrderBy(l => l.Id).Select(l => new DeliveryInput { LineId = l.Id }).ToList();
        Returns = Order.Lines.OrderBy(l => l.Id).Select(l => new ReturnInput { LineId = l.Id }).ToList();
        ReturnHistory = await db.PreorderReturns.AsNoTracking().Where(r => r.OrderId == id)
            .OrderByDescending(r => r.CreatedUtc).ToListAsync();
        RefundHistory = await db.PreorderRefunds.AsNoTracking().Where(r => r.OrderId == id)
            .OrderByDescending(r => r.CreatedUtc).ToListAsync();
        Methods = await PaymentConfiguration.MethodsAsync(db, all: false);
        Providers = await PaymentConfiguration.ProvidersAsync(db, all: false);
        return Page();
    }

    public async Task<IActionResult> OnPostAdjustAsync(int id, Guid version)
    {
        if (!CanManage) return Forbid();
        if (!ModelState.IsValid)
        {
            logger?.LogWarning("Preorder adjustment {OrderId}: invalid fields {Fields}", id,
                string.Join(", ", ModelState.Where(e => e.Value?.Errors.Count > 0).Select(e => e.Key)));
            // The first invalid key, such as "Lines[2].UnitPrice", chooses the message by its
            // suffix; any other key falls back to the stale-view message.
            var field = ModelState.FirstOrDefault(e => e.Value?.Errors.Count > 0).Key ?? "";
            var message = field.EndsWith(".UnitPrice", StringComparison.Ordinal)
                ? "Revisa el precio unitario: ingresa un número válido, con hasta dos decimales y sin separadores de miles."
                : field.EndsWith(".Quantity", StringComparison.Ordinal)
                    ? "Revisa la cantidad aprobada: ingresa un número entero válido para cada producto."
                    : field.EndsWith(".Reason", StringComparison.Ordinal)
                        ? "El motivo del ajuste debe tener hasta 250 caracteres."
                        : "Faltan datos del pedido. Actualiza la vista antes de guardar el ajuste.";
            return Error(id, message);
        }
        // Rejects prices with more than two decimals or outside 0 to 10,000,000. For example,
        // 12.345 fails because rounding it gives 12.35.
        if (Lines.Any(l => decimal.Round(l.UnitPrice, 2) != l.UnitPrice || l.UnitPrice < 0 || l.UnitPrice > 10000000))
            return Error(id, "El precio unitario debe estar entre 0 y 10.000.000 y tener hasta dos decimales.");
        // After the check above, multiplying by 100 yields a whole number of cents, so the long
        // cast does not drop any fraction: 12.50 becomes 1250.
        return await Run(id, () => workflow.Adjust(id, version,
            Lines.Select(l => new PreorderAdjustment(l.LineId, l.Quantity, (long)(l.UnitPrice * 100), l.Reason ?? "")).ToList(),
            User.Identity!.Name!));
    }

    public async Task<IActionResult> OnPostStateAsync(int id, Guid version, string next, string note, int creditDays = 30)
    {
        if (!CanManage) return Forbid();
        return await Run(id, () => workflow.Change(id, version, next, note, User.Identity!.Name!, creditDays), () =>
        {
            // The success callback runs only after Change completes. It reads the order from the
            // context's locally tracked entities, so it depends on Change having loaded that order
            // into this same context; Single throws otherwise.
            var order = db.PreventiveOrders.Local.Single(o => o.Id == id);
            if (next != "Despachado") return "Pedido actualizado. El preventista verá el movimiento al sincronizar.";
            // A dispatch that created a sale reports the order total. Without a sale, the order
            // was adjusted to zero and stays pending.
            return order.SaleId.HasValue
                ? $"Despacho confirmado por {Display.Money(order.TotalCents)}. El preventista verá el total actualizado al sincronizar."
                : "Pedido ajustado a cero por falta de stock. El despacho sigue pendiente y no se generó una venta.";
        });
    }

    public async Task<IActionResult> OnPostPayAsync(int id, Guid requestId, Guid version, decimal amount, string method, string? note, Guid? providerId)
    {
        if (!CanManage) return Forbid();
        // Amounts must be positive, no more than 1,000,000,000 and have at most two decimals, so
        // the cents conversion is exact.
        if (!ModelState.IsValid || amount <= 0 || amount > 1000000000 || decimal.Round(amount, 2) != amount)
            return Error(id, "Indica un importe válido.");
        return await Run(id, () => workflow.Pay(id, requestId, version, (long)(amount * 100), method, note,
            User.Identity!.Name!, true, providerId: providerId));
    }

    /// <summary>
    /// Runs a workflow action. On success it stores a toast and redirects to the GET page for the
    /// same id. Only CheckoutException and DbUpdateException are turned into error toasts; other
    /// exceptions propagate.
    /// </summary>
    private async Task<IActionResult> Run(int id, Func<Task> action, Func<string>? successMessage = null)
    {
        try
        {
            await action();
            TempData["ToastSuccess"] = successMessage?.Invoke() ?? "Pedido actualizado. El preventista verá el movimiento al sincronizar.";
        }
        catch (CheckoutException exception)
        {
            // Clearing the tracker discards any entities the failed action left pending on this
            // context.
            db.ChangeTracker.Clear();
            return Error(id, exception.Message);
        }
        catch (DbUpdateException)
        {
            db.ChangeTracker.Clear();
            return Error(id, "Los datos cambiaron. Actualiza y revisa el resultado antes de reintentar.");
        }
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostDeliverAsync(int id, Guid requestId, Guid version, string? receiver, string? note)
    {
        if (!CanManage) return Forbid();
        // Negative quantities are rejected. Zero-quantity entries are then filtered out, so only
        // lines actually delivered reach Deliver.
        if (!ModelState.IsValid || Deliveries.Any(l => l.Quantity < 0))
            return Error(id, "Revisa las cantidades entregadas.");
        return await Run(id, () => new PreorderFulfillment(db).Deliver(id, requestId,
            version, Deliveries.Where(l => l.Quantity > 0).Select(l => new PreorderDeliveryLine(l.LineId, l.Quantity)).ToList(),
            receiver, note, User.Identity!.Name!, true));
    }

    public async Task<IActionResult> OnPostReturnAsync(int id, Guid requestId, Guid version, string? reason)
    {
        if (!CanManage) return Forbid();
        // Same rule as deliveries: negatives fail validation and zero entries are dropped before
        // ReceiveReturn.
        if (!ModelState.IsValid || Returns.Any(l => l.Quantity < 0)) return Error(id, "Revisa las cantidades devueltas.");
        return await Run(id, () => new PreorderFulfillment(db).ReceiveReturn(id, requestId, version,
            Returns.Where(l => l.Quantity > 0).Select(l => new PreorderReturnLine(l.LineId, l.Quantity, l.FromDelivered, l.Restock)).ToList(),
            reason, User.Identity!.Name!));
    }

    public async Task<IActionResult> OnPostRefundAsync(int id, Guid requestId, Guid version, decimal amount,
        string method, Guid? providerId, string? note)
    {
        if (!CanManage) return Forbid();
        // Same amount rules as payments: positive, capped at 1,000,000,000 and at most two
        // decimals.
        if (!ModelState.IsValid || amount <= 0 || amount > 1000000000
            || decimal.Round(amount, 2) != amount) return Error(id, "Revisa el importe del reembolso.");
        return await Run(id, () => new PreorderFulfillment(db).Refund(id, requestId, version,
            (long)(amount * 100), method, providerId, note, User.Identity!.Name!));
    }

    /// <summary>
    /// Errors also redirect to the GET page rather than re-rendering it, so posted form values are
    /// discarded and the message travels through TempData.
    /// </summary>
    private RedirectToPageResult Error(int id, string message)
    {
        TempData["ToastError"] = message;
        return RedirectToPage(new { id });
    }
}
