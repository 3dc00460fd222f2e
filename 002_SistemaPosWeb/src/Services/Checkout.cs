/*
 * Builds and saves one sale from a cart in a single database transaction, and reuses the caller's
 * transaction when one is already open. CompleteAsync first returns the id of any sale already
 * stored under the request id. Otherwise it validates the cart, prices each product against its
 * promotion quote and takes tracked stock. It then works out discount, delivery, VAT and tip
 * through SalePricing, TipCalculation and DeliveryService, and takes one payment path: credit,
 * cash on delivery, split or single. Linked appointments and restaurant orders are marked as
 * charged, recipe stock and loyalty points are added, and one SaveChangesAsync writes everything
 * before the commit.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Services;

/// <summary>
/// One cart entry. Entries with the same ProductId are merged and their quantities summed, and the
/// group uses its first non-empty PriceToken and its first non-null UnitPriceCents.
/// </summary>
public sealed record CartItem(int ProductId, int Quantity, string? PriceToken = null, long? UnitPriceCents = null);
/// <summary>
/// One portion of a payment. In a split payment every AmountCents must be positive and all of them
/// must add up exactly to the amount due.
/// </summary>
public sealed record PaymentPart(string Method, long AmountCents, System.Guid? TransferProviderId = null);
/// <summary>
/// Carries a message for the cashier; CompleteAsync throws it for the failures it reports,
/// including wrapped payment-configuration and concurrency errors.
/// </summary>
public sealed class CheckoutException : System.Exception { public CheckoutException(string message) : base(message) { } }
/// <summary>Why a credit sale is made outside the point of sale.</summary>
public enum CreditReason { PreorderDispatch }

/// <summary>
/// Turns a cart into a sale in one transaction: prices and promotions, discount, VAT, delivery,
/// tip, payment (single, split or credit), stock movements, and the order or appointment it
/// charges. A request id that already made a sale returns that sale, so a repeated post never
/// charges twice.
/// </summary>
public sealed class CheckoutService(PosDbContext db)
{
    /// <summary>
    /// Payment method code that selects the credit path, and the PaymentMethodCode stored on credit
    /// sales.
    /// </summary>
    public const string CreditMethod = "credit";

    /// <summary>
    /// Returns the saved sale's id. The credit terms are read only when paymentMethod is
    /// CreditMethod, and payments are read only on the split or single path; appointmentId and
    /// restaurantOrderId link the sale to the work it charges.
    /// </summary>
    public async Task<int> CompleteAsync(Guid requestId, List<CartItem> items, string paymentMethod, long receivedCents, string actor,
        int? customerId = null, Guid? transferProviderId = null, List<PaymentPart>? payments = null, DeliveryRequest? delivery = null,
        string tipMode = "Ninguna", decimal tipPercent = 0, decimal tipAmount = 0, string discountMode = "Ninguna", decimal discountValue = 0,
        int? professionalId = null, int? chairId = null, int? appointmentId = null, bool veterinary = false, Guid? restaurantOrderId = null,
        Guid? expectedSettingsVersion = null, int? creditDays = null, int creditInstallments = 1, decimal creditInterestRate = 0, DateTime? creditDueUtc = null,
        CreditReason? creditReason = null, int? preventiveOrderId = null)
    {
        // An empty request id could never match an earlier sale, so it is rejected before the
        // lookup.
        if (requestId == Guid.Empty) throw new CheckoutException("La solicitud de venta no es válida. Recarga el punto de venta.");
        // If a sale with this request id exists, its id is returned and nothing else runs, even
        // when the cart sent now differs.
        var previous = await db.Sales.AsNoTracking().Where(s => s.RequestId == requestId).Select(s => (int?)s.Id).SingleOrDefaultAsync();
        if (previous is { } done) return done;
        // Quantities are checked per entry before merging, so two entries of 60,000 for one
        // product both pass here and sum to 120,000.
        if (items.Count == 0 || items.Any(i => i.Quantity is < 1 or > 100_000)) throw new CheckoutException("Agrega al menos un producto con una cantidad válida.");
        var settings = await SalePricing.SettingsAsync(db);
        // When the client sends the settings version it priced with, any change since then stops
        // the sale so the total shown matches the total charged; with no version sent the check is
        // skipped.
        if (expectedSettingsVersion is { } version && version != settings.Version)
            throw new CheckoutException("La configuración de impuestos cambió. Recarga el punto de venta y confirma el total.");

        // A preorder dispatch runs inside the workflow's own transaction.
        await using var tx = db.Database.CurrentTransaction is null ? await db.Database.BeginTransactionAsync() : null;
        var ids = items.Select(i => i.ProductId).Distinct().ToList();
        // Inactive products are left out here, so a cart entry for one fails below as unavailable.
        var products = await db.Products.Where(p => ids.Contains(p.Id) && p.Active).ToDictionaryAsync(p => p.Id);
        // Promotions for all cart products are loaded once and reused by each Quote call.
        var promotions = await PromotionPricing.CurrentAsync(db, ids);
        var sale = new Sale { TenantId = db.CurrentTenantId, RequestId = requestId, CreatedUtc = DateTime.UtcNow };
        // Grouping gives each product one SaleLine and at most one inventory movement.
        foreach (var group in items.GroupBy(i => i.ProductId))
        {
            var product = products.GetValueOrDefault(group.Key) ?? throw new CheckoutException("Un producto del carrito ya no está disponible. Recarga el punto de venta.");
            var quantity = group.Sum(i => i.Quantity);
            var quote = PromotionPricing.Quote(product, promotions);
            var token = group.Select(i => i.PriceToken).FirstOrDefault(t => !string.IsNullOrEmpty(t));
            // A token that differs from the current quote means the price changed after the cart
            // was built; a group with no token skips this check.
            if (token is not null && token != quote.Token) throw new CheckoutException($"El precio de {product.Name} cambió. Revisa el carrito antes de cobrar.");
            // A price given with the item (an agreed price) replaces the quote, and the history
            // records who changed it.
            var unit = group.Select(i => i.UnitPriceCents).FirstOrDefault(p => p is not null) ?? quote.Price;
            // The 0 to 1,000,000,000 cent range applies to agreed prices and quoted prices alike.
            if (unit is < 0 or > 1_000_000_000) throw new CheckoutException($"El precio de {product.Name} no es válido.");
            if (product.TrackStock)
            {
                // Stock is compared with the merged quantity: with 3 in stock, entries of 2 and 2
                // ask for 4 and fail.
                if (product.Stock < quantity) throw new CheckoutException($"Solo hay {product.Stock} unidades disponibles de {product.Name}.");
                product.Stock -= quantity;
                // A fresh Version marks the product as changed; at save, a
                // DbUpdateConcurrencyException is turned into the inventory-changed message.
                product.Version = Guid.NewGuid();
                // The movement points to the sale object rather than its id, because the id exists
                // only after SaveChangesAsync. For a preorder dispatch the note pads the order
                // number to five digits, so 42 becomes 00042.
                db.InventoryMovements.Add(new InventoryMovement { TenantId = db.CurrentTenantId, ProductId = product.Id, ProductName = product.Name, ProductCode = product.Code, Kind = "Venta", QuantityDelta = -quantity, StockAfter = product.Stock, Sale = sale, Note = creditReason == CreditReason.PreorderDispatch ? $"Despacho de preventa #{preventiveOrderId:D5}" : "Venta", Actor = PosDbContext.Truncate(actor, 80) });
            }
            // When the unit price differs from the quote, the line is flagged as overridden,
            // records the actor and gets no promotion discount. Otherwise the quote's per-unit
            // discount times the quantity is recorded. The promotion fields are copied in both
            // cases.
            sale.Lines.Add(new SaleLine
            {
                TenantId = db.CurrentTenantId, ProductId = product.Id, ProductCode = product.Code, ProductName = product.Name, Quantity = quantity,
                UnitPriceCents = unit, OriginalUnitPriceCents = product.PriceCents, QuotedUnitPriceCents = quote.Price,
                PriceOverridden = unit != quote.Price, PriceOverrideActor = unit != quote.Price ? PosDbContext.Truncate(actor, 120) : null,
                UnitDiscountCents = unit == quote.Price ? quote.UnitDiscountCents : 0, DiscountCents = unit == quote.Price ? quote.UnitDiscountCents * quantity : 0,
                PromotionId = quote.Promotion?.Id, PromotionName = quote.Promotion?.Name, PromotionKind = quote.Promotion?.Kind, PromotionMode = quote.Promotion?.Mode, PromotionValue = quote.Promotion?.Value
            });
        }

        // checked makes an overflowing line total throw instead of wrapping.
        var gross = sale.Lines.Sum(l => checked(l.UnitPriceCents * l.Quantity));
        // A percentage rounds half away from zero, so 12.5% of 1,999 cents is 249.875 and becomes
        // 250. An amount is capped at gross, so the subtotal below is at least zero. A percentage
        // outside 0..100 or an unknown mode falls to the error arm.
        sale.DiscountCents = discountMode switch
        {
            "Ninguna" => 0,
            "Porcentaje" when discountValue is >= 0 and <= 100 => (long)Math.Round(gross * discountValue / 100m, MidpointRounding.AwayFromZero),
            "Monto" => Math.Min(gross, DeliveryService.Money(discountValue)),
            _ => throw new CheckoutException("Selecciona un descuento válido.")
        };
        var subtotal = gross - sale.DiscountCents;
        DeliveryJob? job = null;
        if (delivery is not null)
        {
            // Delivery is refused while it is disabled in settings. PrepareAsync builds the job
            // for this sale, and the job's fee feeds the totals below.
            if (!settings.DeliveryEnabled) throw new CheckoutException("Los domicilios no están activos en tu negocio.");
            job = await DeliveryService.PrepareAsync(db, sale, delivery, actor);
            db.DeliveryJobs.Add(job);
        }
        // Totals start from the discounted subtotal. The VAT flags and rate are stored on the sale
        // as they were at checkout.
        var amounts = SalePricing.Calculate(subtotal, settings, job is not null, job?.FeeCents);
        sale.SubtotalCents = amounts.Subtotal; sale.IsDelivery = job is not null; sale.DeliveryCents = amounts.Delivery;
        sale.VatEnabled = settings.VatEnabled; sale.VatIncluded = settings.VatIncluded; sale.VatBasisPoints = settings.VatBasisPoints; sale.TaxDelivery = settings.TaxDelivery;
        sale.VatCents = amounts.Vat; sale.TotalCents = amounts.Total;
        // The tip is based on the discounted subtotal and stays outside TotalCents. due adds the
        // two, and every payment check below uses due.
        sale.TipCents = TipCalculation.Calculate(subtotal, tipMode, tipPercent, tipAmount);
        var due = sale.TotalCents + sale.TipCents;

        if (customerId is not null)
        {
            // Only active customers can be attached to a sale.
            var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId && c.Active) ?? throw new CheckoutException("Selecciona un cliente activo.");
            sale.CustomerId = customer.Id; sale.CustomerName = customer.Name;
        }
        if (paymentMethod == CreditMethod)
        {
            // Credit needs an attached customer, and a customer whose document equals the fixed
            // value in this query is refused.
            if (sale.CustomerId is null || await db.Customers.AnyAsync(c => c.Id == sale.CustomerId && c.Document == "222222"))
                throw new CheckoutException("Una venta a crédito necesita un cliente registrado.");
            // A null creditDays fails this pattern, which is why creditDays!.Value below always
            // has a value.
            if (creditDays is not (>= 0 and <= 365) || creditInstallments is < 1 or > 60 || creditInterestRate is < 0 or > 100)
                throw new CheckoutException("Revisa el plazo, las cuotas y el interés del crédito.");
            sale.IsCredit = true; sale.PaymentMethod = "Crédito"; sale.PaymentMethodCode = CreditMethod; sale.PaymentKind = "Crédito";
            sale.CreditTermDays = creditDays; sale.CreditInstallments = creditInstallments;
            // The rate is stored in basis points, so 2.5 becomes 250.
            sale.CreditInterestBasisPoints = (int)Math.Round(creditInterestRate * 100m);
            // Interest is charged once on the whole amount due: 3% of 100,000 cents is 3,000,
            // which leaves a balance of 103,000. A due date passed by the caller wins over
            // CreatedUtc plus the term.
            sale.CreditInterestCents = (long)Math.Round(due * creditInterestRate / 100m, MidpointRounding.AwayFromZero);
            sale.CreditBalanceCents = due + sale.CreditInterestCents; sale.CreditStatus = "Pendiente";
            sale.CreditDueUtc = creditDueUtc ?? sale.CreatedUtc.AddDays(creditDays!.Value);
        }
        else if (job?.CollectionMode == "ContraEntrega")
        {
            // The courier collects the money; DeliveryService records the payment then.
            sale.PaymentMethod = "Contra entrega"; sale.PaymentKind = "Contra entrega";
        }
        else if (payments is { Count: > 1 })
        {
            var methods = await PaymentConfiguration.MethodsAsync(db);
            var providers = await PaymentConfiguration.ProvidersAsync(db);
            // A split must cover exactly what is due and gives no change. Each part is resolved on
            // its own, so an unknown method or provider in any part stops the sale.
            if (payments.Any(p => p.AmountCents <= 0) || payments.Sum(p => p.AmountCents) != due)
                throw new CheckoutException($"Los pagos deben sumar exactamente {Display.Money(due)}.");
            foreach (var part in payments)
            {
                var resolved = Resolve(methods, providers, part.Method, part.TransferProviderId);
                db.SalePayments.Add(new SalePayment { TenantId = db.CurrentTenantId, Sale = sale, MethodCode = resolved.Code, MethodName = resolved.Name, Kind = resolved.Kind, AmountCents = part.AmountCents, TransferProviderId = resolved.ProviderId, TransferProviderName = resolved.ProviderName });
            }
            // For splits, ReceivedCents is set to exactly what is due.
            sale.PaymentMethod = "Mixto"; sale.PaymentMethodCode = "split"; sale.PaymentKind = "Mixto"; sale.ReceivedCents = due;
        }
        else
        {
            // A single entry in payments takes precedence over paymentMethod, receivedCents and
            // transferProviderId.
            var part = payments is { Count: 1 } ? payments[0] : new PaymentPart(paymentMethod, receivedCents, transferProviderId);
            var resolved = Resolve(await PaymentConfiguration.MethodsAsync(db), await PaymentConfiguration.ProvidersAsync(db), part.Method, part.TransferProviderId);
            // Cash may be more than is due (the change is returned); any other method is exact.
            if (resolved.Kind == "Efectivo" && part.AmountCents < due) throw new CheckoutException($"El efectivo recibido no cubre el total de {Display.Money(due)}.");
            sale.PaymentMethod = resolved.Name; sale.PaymentMethodCode = resolved.Code; sale.PaymentKind = resolved.Kind;
            sale.TransferProviderId = resolved.ProviderId; sale.TransferProviderName = resolved.ProviderName;
            // For cash, the whole amount handed over is kept so the change can be worked out:
            // 50,000 received on 43,500 due stores 50,000.
            sale.ReceivedCents = resolved.Kind == "Efectivo" ? part.AmountCents : due;
        }

        sale.ProfessionalId = professionalId; sale.ChairId = chairId;
        if (appointmentId is not null)
        {
            // Appointments that are already Facturada or Cancelada are not found, so one
            // appointment can be charged only once.
            var appointment = await db.ServiceAppointments.SingleOrDefaultAsync(a => a.Id == appointmentId && a.Status != "Facturada" && a.Status != "Cancelada") ?? throw new CheckoutException("La cita ya no está disponible.");
            // A charged service appointment or vet visit is "Facturada": the agenda, the settlements
            // and the reports then count its sale instead of the appointment.
            if (veterinary) sale.VeterinaryAppointmentId = appointmentId; else sale.AppointmentId = appointmentId;
            appointment.Status = "Facturada"; appointment.Version = Guid.NewGuid();
        }
        if (restaurantOrderId is not null)
        {
            // Only orders in Entregada or Terminado can be closed. Closing adds the request id to
            // the note, so the order points back to the sale request.
            var order = await db.RestaurantOrders.SingleOrDefaultAsync(o => o.Id == restaurantOrderId && (o.Status == "Entregada" || o.Status == "Terminado"))
                ?? throw new CheckoutException("La comanda ya fue cobrada o todavía no está lista.");
            order.Status = "Cerrada"; order.ClosedUtc = DateTime.UtcNow; order.Version = Guid.NewGuid();
            order.Note = $"{order.Note}|VentaSolicitud:{requestId}";
        }
        // Recipe stock and loyalty points receive the unsaved sale and add their changes to the
        // same context, so they are saved or rejected together with it.
        await RecipeInventory.ConsumeAsync(db, sale, items, actor);
        db.Sales.Add(sale);
        await CustomerLoyalty.EarnAsync(db, sale, actor);
        // A concurrency conflict here becomes a cashier message, and a transaction opened here is
        // then disposed without a commit.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateConcurrencyException) { throw new CheckoutException("El inventario cambió mientras se cobraba. Revisa el carrito y vuelve a intentar."); }
        // Only a transaction opened here is committed; an outer transaction is left for its owner
        // to commit.
        if (tx is not null) await tx.CommitAsync();
        return sale.Id;
    }

    /// <summary>
    /// Wraps the configuration's InvalidOperationException in a CheckoutException with the same
    /// message, so callers handle a single exception type.
    /// </summary>
    private static ResolvedPayment Resolve(List<PaymentChoice> methods, List<TransferChoice> providers, string method, Guid? providerId)
    {
        try { return PaymentConfiguration.Resolve(methods, providers, method, providerId); }
        catch (InvalidOperationException ex) { throw new CheckoutException(ex.Message); }
    }
}
