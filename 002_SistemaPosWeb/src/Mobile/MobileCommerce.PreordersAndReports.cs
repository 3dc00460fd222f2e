/*
 * Handles the mobile endpoints for preventive orders (reservations), payment and business
 * settings, and the daily dashboard and reports, all through the db context this partial class
 * shares. Each public method checks permissions with user.Require or a role test, then reads or
 * writes through db and returns an anonymous object that becomes the JSON response. Creating a
 * reservation validates the items, clamps prices to each product's bounds and lowers stock, then
 * saves the order and its lines in one SaveChangesAsync. Paying is handed to PreorderWorkflow
 * together with checkout, and the order is read again afterwards. The reports compute local-day
 * windows with ColombiaDayUtc and add up sales, expenses, credits and stock.
 */
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    /// <summary>
    /// Returns reservations in pages of 100, newest id first. Administrators see every order; other
    /// users see only orders whose UserKey is their username. For example, page 3 skips 200 rows,
    /// and page 2 with total 250 gives has_more because 200 &lt; 250.
    /// </summary>
    public async Task<object> PreventiveOrders(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");
        // A missing or non-numeric page falls back to 1, and explicit values outside 1..100000 are
        // rejected before any query runs.
        var page = int.TryParse(query["page"], out var requested) ? requested : 1;
        if (page is < 1 or > 100_000) throw new MobileError(422, "invalid_input", "Página no válida.");
        IQueryable<PreventiveOrder> orders = db.PreventiveOrders
            .Where(x => user.Employee.Role == "Administrador" || x.UserKey == user.Operator.Username);
        // The count is taken before paging, so total covers every visible order and not just the
        // current page.
        var total = await orders.CountAsync();
        var rows = await orders.Include(x => x.Lines).OrderByDescending(x => x.Id).Skip((page - 1) * 100).Take(100).ToListAsync();
        // Orders on this page that have no public token get 32 random bytes written as 64
        // lowercase hex characters. The save comes before the previews are built, so the tokens
        // shown are the stored ones.
        foreach (var order in rows.Where(x => x.PublicToken is null))
            order.PublicToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        await db.SaveChangesAsync();
        object[] previews = await PreorderView.Build(db, rows, user.Store);
        return new { data = previews, pagination = new { page, total, has_more = page * 100 < total } };
    }

    /// <summary>
    /// Builds the response for a newly created order. The store block comes from the tenant passed
    /// in, not from the order's Store field.
    /// </summary>
    static object PreventiveOrderResult(PreventiveOrder order, Tenant store) => new
    {
        id = order.Id, request_id = order.RequestId, customer_id = order.CustomerId, customer_name = order.CustomerName,
        status = order.Status, payment_status = order.PaymentStatus, store = new { id = store.Id, name = store.Name },
        user = order.UserKey, note = order.Note, public_token = order.PublicToken, total_cents = order.TotalCents,
        created_at = Utc(order.CreatedUtc),
        lines = order.Lines.Select(l => new { product_id = l.ProductId, product_name = l.ProductName,
            quantity = l.Quantity, unit_price_cents = l.UnitPriceCents, total_cents = l.TotalCents }).ToArray()
    };

    /// <summary>
    /// Validates the request, prices each line within the product's bounds, reserves stock, and
    /// saves the order and its lines together.
    /// </summary>
    public async Task<object> CreatePreventiveOrder(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        // If customer_id is absent or JSON null, there is no customer: the order stores 0 and
        // CustomerName stays null.
        int? customerId = input.TryGetProperty("customer_id", out var customer) && customer.ValueKind != JsonValueKind.Null
            ? (int)MobileJson.Number(input, "customer_id", 1, int.MaxValue) : null;
        var items = input.GetProperty("items");
        // items must be an array of 1 to 120 entries. GetProperty throws when items is missing
        // altogether.
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0 || items.GetArrayLength() > 120)
            throw new MobileError(422, "invalid_input", "La reserva necesita entre 1 y 120 productos.");
        // Each item becomes a tuple of product id, optional allocation id (Item2), quantity from 1
        // to 100000 (Item3), and unit price in cents from 0 to 100000000000.
        var productRequests = items.EnumerateArray().Select(i => 
            (productId: (int)MobileJson.Number(i, "product_id", 1, int.MaxValue), MobileJson.IdOptional(i, "allocation_id"), 
                checked((int)MobileJson.Number(i, "quantity", 1, 100000)), unitPriceCents: MobileJson.Number(i, "unit_price_cents", 0, 100000000000)))
            .ToArray();
        var productIds = productRequests.Select(i => i.productId).Distinct().ToArray();
        // Duplicates are found by comparing the distinct count with the request count. For ids [5,
        // 5, 7], 2 ≠ 3, so the request fails with duplicate_item.
        if (productIds.Length != productRequests.Length) throw new MobileError(422, "duplicate_item", "Hay productos repetidos en la reserva.");
        // Only active, non-deleted products of the user's store are loaded. Because the ids are
        // distinct, a shorter result means at least one product is missing or belongs elsewhere.
        var products = await db.Products.Where(x => productIds.Contains(x.Id) && x.Active && x.Store == user.Store.Name && !x.Deleted).ToListAsync();
        if (products.Count != productIds.Length) throw new MobileError(404, "not_found", "Uno de los productos ya no existe en este negocio.");
        var lines = productRequests.Select(i =>
        {
            var product = products.Single(x => x.Id == i.productId);
            // The floor is applied first and the ceiling second, so a requested 800 with a floor
            // of 1000 and a ceiling of 5000 becomes 1000. If the floor exceeds the ceiling, the
            // ceiling wins.
            if (product.MinPriceCents is { } floor) i.unitPriceCents = Math.Max(i.unitPriceCents, floor);
            if (product.MaxPriceCents is { } ceiling) i.unitPriceCents = Math.Min(i.unitPriceCents, ceiling);
            // When no allocation id is given, the allocation index defaults to "product-{id}". The
            // line total uses checked multiplication, so an overflow throws instead of wrapping.
            return new PreventiveOrderLine { AllocationIndex = i.Item2 ?? $"product-{i.productId}",
                ProductId = product.Id, ProductName = product.Name, Quantity = i.Item3, UnitPriceCents = i.unitPriceCents,
                TotalCents = checked(i.unitPriceCents * i.Item3), Status = "reservado" };
        }).ToList();
        // A reservation whose prices clamp to zero everywhere is rejected here, before anything is
        // tracked for saving.
        var total = lines.Sum(x => x.TotalCents); if (total <= 0) throw new MobileError(422, "invalid_total", "El valor de la reserva debe ser positivo.");
        var order = new PreventiveOrder { UserKey = user.Operator.Username, Store = user.Store.Name,
            CustomerId = customerId ?? 0, CustomerName = null, Note = MobileJson.Text(input, "note", 500, true) ?? "",
            Status = "pendiente", PaymentStatus = "sin pagos", TotalCents = total, CreatedUtc = DateTime.UtcNow, Lines = lines };
        if (customerId is not null)
        {
            // The customer must exist and not be deleted. Throwing here happens before stock is
            // changed or anything is saved.
            order.CustomerName = await db.Customers.Where(x => x.Id == customerId && !x.Deleted).Select(x => x.Name).SingleOrDefaultAsync()
                ?? throw new MobileError(404, "not_found", "El cliente ya no existe.");
        }
        // Stock drops by each product's requested quantity. Duplicates were rejected, so every
        // product matches exactly one line. The change rides on the tracked entities and is saved
        // together with the order.
        foreach (var product in products) product.Stock -= lines.Where(l => l.ProductId == product.Id).Sum(l => l.Quantity);
        order.RequestId = MobileJson.Id(input, "request_id");
        db.PreventiveOrders.Add(order);
        await db.SaveChangesAsync();
        return PreventiveOrderResult(order, user.Store);
    }

    /// <summary>
    /// Takes an optional provider_id as the transfer id. PreorderWorkflow.Pay receives the order
    /// id, request id, version, amount (1 to 100000000000 cents), required method, optional note,
    /// username and administrator flag.
    /// </summary>
    public async Task<object> PreorderPayment(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        var id = (int)MobileJson.Number(input, "order_id", 1, int.MaxValue);
        Guid? transferId = input.TryGetProperty("provider_id", out var p) && p.ValueKind != JsonValueKind.Null ? MobileJson.Id(input, "provider_id") : null;
        await new PreorderWorkflow(db, checkout).Pay(id, MobileJson.Id(input, "request_id"),
            MobileJson.Id(input, "version"), MobileJson.Number(input, "amount_cents", 1, 100000000000),
            MobileJson.Text(input, "method", 60, false), MobileJson.Text(input, "note", 250, true), user.Operator.Username,
            user.Employee.Role == "Administrador", transferId);
        // The order is read again without tracking, so the response reflects whatever the workflow
        // stored.
        var order = await db.PreventiveOrders.AsNoTracking().Include(o => o.Lines).SingleAsync(o => o.Id == id);
        return (await PreorderView.Build(db, [order], user.Store)).Single();
    }

    /// <summary>
    /// Returns only active payment methods and providers, trimmed to the fields a seller needs.
    /// </summary>
    public async Task<object> PaymentOptions(MobileUser user)
    {
        user.Require("ventas");
        var methods = await PaymentConfiguration.MethodsAsync(db, includeInactive: false);
        var providers = await PaymentConfiguration.ProvidersAsync(db, includeInactive: false);
        return new
        {
            methods = methods.Select(m => new { m.Code, m.Name, m.Kind }).ToArray(),
            providers = providers.Select(p => new { id = p.Id, name = p.Name }).ToArray()
        };
    }

    /// <summary>
    /// Returns the store profile, every payment method and provider including inactive ones, and
    /// the printers, under the dashboard:ver permission.
    /// </summary>
    public async Task<object> BusinessConfiguration(MobileUser user)
    {
        user.Require("dashboard:ver");
        // The settings row may be missing. In that case label falls back to the store name and the
        // other profile fields are null.
        var setting = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == user.Store.Id);
        var methods = await PaymentConfiguration.MethodsAsync(db, includeInactive: true);
        var providers = await PaymentConfiguration.ProvidersAsync(db, includeInactive: true);
        // Network printers are shown as host:port and others by their device. A printer is marked
        // selected when its OrderTag equals the store's default printer tag.
        var printers = await db.PrinterConnections.AsNoTracking().Where(x => x.StoreId == user.Store.Id && !x.Deleted)
            .OrderBy(x => x.Name).Select(x => new
            {
                id = x.Id,
                name = x.Name,
                device = x.Mode == "network" ? $"{x.Host}:{x.Port}" : x.Device,
                paper_size = x.PaperSize,
                active = x.Active,
                selected = setting != null && x.OrderTag == setting.DefaultPrinterTag
            }).ToArrayAsync();
        return new
        {
            store = new { id = user.Store.Id, name = user.Store.Name, subdomain = user.Store.Subdomain,
                type = user.Store.BusinessType, kind = user.Store.Kind },
            label = setting?.Label ?? user.Store.Name,
            slogan = setting?.Slogan,
            accent_hex = setting?.AccentHex,
            zone = setting?.Zone,
            address = setting?.Address,
            city = setting?.City,
            payments = new
            {
                methods = methods.Select(m => new { m.Code, m.Name, m.SortOrder, m.Kind, active = m.Active }).ToArray(),
                providers = providers.Select(p => new { id = p.Id, name = p.Name, type = p.Type,
                    reference = p.Reference, active = p.Active }).ToArray()
            },
            printers
        };
    }

    /// <summary>
    /// Administrators skip the reportes check; everyone else needs it.
    /// </summary>
    public async Task<object> Dashboard(MobileUser user)
    {
        if (user.Employee.Role != "Administrador") user.Require("reportes");
        var utcToday = DateTime.UtcNow.Date;
        // The offset is the helper's start of today minus UTC midnight. If that start were five
        // hours after midnight, 03:00 UTC minus 5 h falls on the previous date, so the local day
        // is still yesterday.
        var localDay = (DateTime.UtcNow - (ColombiaDayUtc(utcToday) - utcToday)).Date;
        var start = ColombiaDayUtc(localDay);
        // Every day query is open-ended from the local start, with no upper bound.
        var sales = await db.Sales.AsNoTracking().Where(x => x.CreatedUtc >= start).ToListAsync();
        var expenses = await db.Expenses.AsNoTracking().Where(x => x.CreatedUtc >= start).ToListAsync();
        var supplierPayments = await db.SupplierPayments.AsNoTracking().Where(x => x.CreatedUtc >= start).ToListAsync();
        var refunds = await db.CreditPayments.AsNoTracking().Where(x => x.CreatedUtc >= start && x.Kind == "Reembolso").ToListAsync();
        var deliveries = await db.DeliveryJobs.AsNoTracking().Where(x => x.CreatedUtc >= start).ToListAsync();
        var orders = await db.PurchaseOrders.AsNoTracking().Where(x => x.CreatedUtc >= start).ToListAsync();
        // At most the 20 newest loan movements are loaded, and the loan totals and loans_count
        // below are computed from this capped list.
        var loans = await db.PayrollSettlements.AsNoTracking()
            .Where(x => x.PaidUtc >= start && (x.Status == "Préstamo" || x.Status == "Cobro préstamo"))
            .OrderByDescending(x => x.PaidUtc).Take(20).ToListAsync();
        // Low stock means an active product that tracks stock and has 5 or fewer units.
        var lowStock = await db.Products.AsNoTracking().CountAsync(x => x.Active && x.TrackStock && x.Stock <= 5);
        // The receivable balance covers open credit sales from any date. A null sum becomes 0.
        var receivable = await db.Sales.AsNoTracking().Where(x => x.IsCredit && x.CreditStatus != "Pagada" && x.CreditStatus != "Anulada")
            .SumAsync(x => x.CreditBalanceCents) ?? 0;
        var recent = new List<object>();
        recent.AddRange(sales.OrderByDescending(x => x.CreatedUtc).Take(20).Select(x => new
        { at = Utc(x.CreatedUtc), type = x.IsCredit ? "Venta a crédito" : "Venta", detail = x.CustomerName ?? "Consumidor final", amount = x.TotalCents }));
        recent.AddRange(expenses.OrderByDescending(x => x.CreatedUtc).Take(20).Select(x => new
        { at = Utc(x.CreatedUtc), type = "Gasto", detail = x.Description, amount = -x.AmountCents }));
        recent.AddRange(loans.Select(x => new { at = Utc(x.PaidUtc), type = x.Status, detail = x.OperatorName, amount = x.GrossCents }));
        // The list holds objects, so each item's at value is read through reflection to merge
        // sales, expenses and loans. Only the 12 newest entries are kept.
        recent = recent.OrderByDescending(x => x.GetType().GetProperty("at")?.GetValue(x)).Take(12).Cast<object>().ToList();
        var day = localDay.ToString("yyyy-MM-dd");
        // Collected sums credit payments of every kind since the local start, or 0 when there are
        // none.
        var collected = await db.CreditPayments.AsNoTracking().Where(x => x.CreatedUtc >= start).SumAsync(x => (long?)x.AmountCents) ?? 0;
        // purchase_committed_cents counts only unpaid remainders and floors each at zero. A total
        // of 50000 with 60000 paid adds 0.
        return new
        {
            day,
            sales = new { total_cents = sales.Sum(x => x.TotalCents), count = sales.Count, cash_cents = sales.Where(x => !x.IsCredit && x.PaymentKind == "Efectivo").Sum(x => x.TotalCents),
                credit_cents = sales.Where(x => x.IsCredit).Sum(x => x.TotalCents), tips_cents = sales.Sum(x => x.TipCents) },
            receivables = new { balance_cents = receivable, collected_cents = collected },
            expenses = new { total_cents = expenses.Sum(x => x.AmountCents), count = expenses.Count },
            supplier_payments = new { total_cents = supplierPayments.Sum(x => x.AmountCents), count = supplierPayments.Count },
            refunds = new { total_cents = refunds.Sum(x => x.AmountCents), count = refunds.Count },
            loans = new { loans_cents = loans.Where(x => x.Status == "Préstamo").Sum(x => x.GrossCents),
                loan_collections_cents = loans.Where(x => x.Status == "Cobro préstamo").Sum(x => Math.Abs(x.GrossCents)), loans_count = loans.Count },
            deliveries = new { total = deliveries.Count, open = deliveries.Count(x => x.Status is "Pendiente" or "Preparando" or "En camino"),
                completed = deliveries.Count(x => x.Status == "Entregado"), not_delivered = deliveries.Count(x => x.Status == "No entregado") },
            purchase_orders = new { active_count = orders.Count, purchase_committed_cents = orders.Sum(x => Math.Max(0, x.TotalCents - x.PaidCents)) },
            inventory = new { low_stock_count = lowStock }, recent
        };
    }

    /// <summary>
    /// Non-administrators need turnos in addition to ventas.
    /// </summary>
    public async Task<object> Reports(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");
        if (user.Employee.Role != "Administrador") user.Require("turnos");
        // An unparseable or missing date falls back to DeliveryService.LocalToday. The window runs
        // from that day's start up to, but not including, the next day's start.
        var businessDay = DateTime.TryParse(query["date"], out var parsedBusinessDay) ? parsedBusinessDay.Date : DeliveryService.LocalToday;
        var fromUtc = ColombiaDayUtc(businessDay);
        var toUtc = ColombiaDayUtc(businessDay.AddDays(1));
        // Service, car-wash and veterinary stores get the barber-style report instead, built from
        // the start time only.
        if (user.Store.BusinessType is "Servicios" or "Lavadero" or "Veterinaria")
            return await BuildBarberReport(fromUtc, user.Store.BusinessType == "Lavadero", user.Store.BusinessType == "Veterinaria");
        // Sale items without a product are excluded. Value is computed as quantity times unit
        // price per group, and the top 20 by value are chosen in memory after every group is
        // loaded.
        var byProduct = await (from item in db.SaleItems.AsNoTracking()
                               join sale in db.Sales.AsNoTracking() on item.SaleId equals sale.Id
                               where sale.CreatedUtc >= fromUtc && sale.CreatedUtc < toUtc && item.ProductId != null
                               group item by new { item.ProductId, item.ProductName } into productGroup
                               select new { product_id = productGroup.Key.ProductId!.Value, product = productGroup.Key.ProductName,
                                   quantity = productGroup.Sum(x => x.Quantity), total_cents = productGroup.Sum(x => x.Quantity * x.UnitPriceCents) }).ToListAsync();
        byProduct = byProduct.OrderByDescending(x => x.total_cents).Take(20).ToList();
        // Credit sales fall into a single "Crédito" bucket whatever their PaymentKind.
        var paymentMix = await db.Sales.AsNoTracking().Where(x => x.CreatedUtc >= fromUtc && x.CreatedUtc < toUtc)
            .GroupBy(x => x.IsCredit ? "Crédito" : x.PaymentKind).Select(group => new { kind = group.Key, count = group.Count(),
                total_cents = group.Sum(x => x.TotalCents) }).ToListAsync();
        var lowStock = await db.Products.AsNoTracking().Where(x => x.Active && x.TrackStock && x.Stock <= 5)
            .OrderBy(x => x.Stock).Take(20).Select(x => new { id = x.Id, name = x.Name, stock = x.Stock }).ToListAsync();
        // Open credits are grouped by status, counting a null balance as 0.
        var credits = await db.Sales.AsNoTracking().Where(x => x.IsCredit && x.CreditStatus != "Pagada" && x.CreditStatus != "Anulada")
            .GroupBy(x => x.CreditStatus).Select(group => new { status = group.Key, count = group.Count(), balance_cents = group.Sum(x => x.CreditBalanceCents ?? 0) }).ToListAsync();
        // Lists the 20 largest open credit balances above zero.
        var receivables = await db.Sales.AsNoTracking().Where(x => x.IsCredit && x.CreditBalanceCents > 0 && x.CreditStatus != "Pagada" && x.CreditStatus != "Anulada")
            .OrderByDescending(x => x.CreditBalanceCents).Take(20).Select(x => new { id = x.Id, customer = x.CustomerName,
                due_utc = Utc(x.CreditDueUtc), status = x.CreditStatus, balance_cents = x.CreditBalanceCents ?? 0 }).ToListAsync();
        return new { day = businessDay.ToString("yyyy-MM-dd"), products = byProduct, payment_mix = paymentMix,
            low_stock = lowStock, receivables = new { statuses = credits, records = receivables } };
    }

    /// <summary>
    /// Stores of any other business type are refused with 409 before permissions are checked.
    /// </summary>
    public async Task<object> BarberReports(MobileUser user, IQueryCollection query)
    {
        if (user.Store.BusinessType is not ("Servicios" or "Lavadero" or "Veterinaria")) throw new MobileError(409, "business_type_invalid", "Este reporte solo está disponible para negocios de servicios o lavaderos.");
        // Administrators need ventas; other users have ventas and turnos passed to Require.
        if (user.Employee.Role == "Administrador") user.Require("ventas");
        else user.Require("ventas", "turnos");
        // As in Reports, the date falls back to the local today, but only the start of the day is
        // passed on.
        var from = DateTime.TryParse(query["date"], out var date) ? date.Date : DeliveryService.LocalToday;
        var utcFrom = ColombiaDayUtc(from);
        return await BuildBarberReport(utcFrom, user.Store.BusinessType == "Lavadero", user.Store.BusinessType == "Veterinaria");
    }
}
