/*
 * Builds one of several tabular reports from query-string filters and can export the same report
 * as an .xlsx file. OnGetAsync turns Tipo into a report type and Desde/Hasta into a UTC day range,
 * and checks the dates. It then runs the loader for that report type, sorts the rows in memory by
 * the TableState column and direction, and derives the total, pending balance and row count from
 * that list. Only the chosen report's list is filled, and the other reports' lists stay empty, so
 * every later switch uses the same report type. OnGetExportarAsync reruns OnGetAsync and turns the
 * filled list into header and text rows for ReportExcelService.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Reportes;

/// <summary>
/// The injected PosDbContext is the only data source; every query in OnGetAsync and its local
/// loaders goes through it, and most use AsNoTracking because the rows are only read.
/// </summary>
public sealed class IndexModel(PosDbContext db) : PageModel
{
    /// <summary>
    /// Every filter binds from the query string on GET, so both handlers see the same values and
    /// the export reproduces whatever the page shows. Tipo chooses the report through ReportType.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Tipo { get; set; }
    /// <summary>
    /// Optional start day. When it is null, StartDate supplies the default.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateTime? Desde { get; set; }
    /// <summary>
    /// Optional end day, counted inclusively because OnGetAsync adds one day to it.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateTime? Hasta { get; set; }
    /// <summary>
    /// Free-text search. Movements, stock closures, expenses, payroll, deliveries and sales use it;
    /// the other reports ignore it.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Buscar { get; set; }
    /// <summary>
    /// Its meaning depends on the report: order reception state for pedidos, balance state for
    /// saldos-proveedores, and delivery status for domicilios. Other reports ignore it.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Estado { get; set; }
    /// <summary>
    /// Exact payment-method filter for supplier payments, expenses, payroll and sales.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Medio { get; set; }
    /// <summary>
    /// Supplier name filter, matched by substring, used by pedidos, saldos-proveedores and pagos.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Proveedor { get; set; }
    /// <summary>
    /// Exact movement-kind filter, used only by the kardex/movimientos report.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? TipoMovimiento { get; set; }
    /// <summary>
    /// Exact category filter, used only by the gastos report.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? CategoriaGasto { get; set; }
    /// <summary>
    /// Person filter for gastos (operator), domicilios (courier) and sales (seller or courier).
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Responsable { get; set; }
    /// <summary>
    /// A blank Tipo gives "ventas"; otherwise the value is trimmed and lowercased, so " Pedidos "
    /// becomes "pedidos". An unrecognized value reaches the default sales branch of every switch
    /// but keeps its own text.
    /// </summary>
    public string ReportType => string.IsNullOrWhiteSpace(Tipo)
        ? "ventas"
        : Tipo.Trim().ToLowerInvariant();
    /// <summary>
    /// The default start is 29 days before today's UTC date, so with no dates the range covers 30
    /// days including today; if today is day 30 of a month, it starts on day 1. A supplied value
    /// loses its time part.
    /// </summary>
    public DateTime StartDate => (Desde ?? DateTime.UtcNow.Date.AddDays(-29)).Date;
    /// <summary>
    /// The default end is today's UTC date, and a supplied value loses its time part. The exclusive
    /// upper bound is one day later, set in OnGetAsync.
    /// </summary>
    public DateTime EndDate => (Hasta ?? DateTime.UtcNow.Date).Date;
    /// <summary>
    /// One list per report. Each stays empty unless ReportType selects it, so the Razor page and
    /// the export can read any of them without a null check.
    /// </summary>
    public List<SaleRow> Sales { get; private set; } = [];
    public List<CreditRow> Credits { get; private set; } = [];
    public List<PurchaseRow> Orders { get; private set; } = [];
    public List<SupplierCreditRow> SupplierCredits { get; private set; } = [];
    public List<SupplierPaymentRow> SupplierPayments { get; private set; } = [];
    public List<InventoryRow> Inventory { get; private set; } = [];
    public List<MovementRow> Movements { get; private set; } = [];
    public List<ClosureRow> Closures { get; private set; } = [];
    public List<CashClosureRow> CashClosures { get; private set; } = [];
    public List<ExpenseRow> Expenses { get; private set; } = [];
    public List<PayrollRow> Payroll { get; private set; } = [];
    public List<DeliveryRow> Deliveries { get; private set; } = [];
    public List<CourierReportRow> CourierPerformance { get; private set; } = [];
    /// <summary>
    /// These three summaries are computed only for the domicilios report, over its filtered
    /// delivery rows.
    /// </summary>
    public long DeliveryCollectedCents { get; private set; }
    public int DeliveryCancelledCount { get; private set; }
    public int DeliveryFailedCount { get; private set; }
    /// <summary>
    /// Filled only for gastos, with every distinct expense category regardless of the date or other
    /// filters, sorted alphabetically.
    /// </summary>
    public List<string> ExpenseCategoryOptions { get; private set; } = [];
    /// <summary>
    /// What this sums depends on the report: sale or order totals, payment or expense amounts,
    /// stock value, or gross payroll. For kardex, cierres and cierres-caja it falls through to the
    /// empty Sales list and stays 0.
    /// </summary>
    public long TotalCents { get; private set; }
    /// <summary>
    /// Non-zero only for credit reports, pedidos and saldos-proveedores; every other report leaves
    /// it at 0.
    /// </summary>
    public long PendingCents { get; private set; }
    public int Count { get; private set; }
    /// <summary>
    /// Unset until OnGetAsync assigns it. Sort reads Table.Sort and Table.Desc, so it must not run
    /// before that assignment.
    /// </summary>
    public TableState Table { get; private set; } = null!;

    /// <summary>
    /// Fills the properties that the page renders. Table is assigned before the validation check,
    /// so it is set even when the method returns early with empty lists and zero totals.
    /// </summary>
    public async Task OnGetAsync()
    {
        // The range is half-open, [from, to). With Desde and Hasta on the same day, from is that
        // midnight and to is the next midnight, which gives one full UTC day.
        var from = StartDate;
        var to = EndDate.AddDays(1);
        // Every column that a report below sorts by; TableState falls back to createdUtc for others.
        Table = new TableState(Request, "createdUtc", ["createdUtc", "id", "customer", "payment", "discount", "total", "kind", "product", "code", "quantity", "stock", "actor", "status", "due", "balance",
            "supplier", "credit", "paid", "received", "amount", "method", "reference", "name", "control", "price", "value", "products", "difference", "operator", "opening", "closing", "category", "description",
            "employee", "period", "hours", "rate", "courier", "collected"], true);
        // The check runs only when both dates are given. A Desde later than the default end, with
        // no Hasta, gives an empty range and no error.
        if (Desde.HasValue && Hasta.HasValue && Desde > Hasta)
            ModelState.AddModelError(nameof(Hasta), "La fecha final no puede ser anterior a la inicial.");
        // ModelState is also invalid when a date fails to bind, so an unparsable Desde or Hasta
        // produces an empty report rather than an exception.
        if (!ModelState.IsValid)
            return;

        // Balance is the credit sale's running balance (payments, refinancing and cancellation
        // already applied to it), floored at zero.
        async Task<List<CreditRow>> LoadCreditsAsync() =>
            await db.Sales.AsNoTracking().Where(credit => credit.IsCredit && credit.CreatedUtc >= from && credit.CreatedUtc < to)
                .Select(credit => new CreditRow(credit.Id, credit.CreatedUtc, credit.CustomerName, credit.CreditStatus, credit.TotalCents,
                    Math.Max(0, credit.CreditBalanceCents), credit.CreditDueUtc, credit.CreditInstallments)).ToListAsync();
        // Estado "Pendiente" keeps only orders not yet received, and "Completa" keeps only
        // received ones; any other value, null included, keeps both. Paid is the order's paid
        // total, capped at the order total.
        async Task<List<PurchaseRow>> LoadPurchasesAsync() =>
            await db.PurchaseOrders.AsNoTracking().Where(order => order.CreatedUtc >= from && order.CreatedUtc < to &&
                    (Estado != "Pendiente" || !order.FullyReceived) && (Estado != "Completa" || order.FullyReceived) &&
                    (string.IsNullOrWhiteSpace(Proveedor) || order.SupplierName.Contains(Proveedor)))
                .Select(order => new PurchaseRow(order.Id, order.CreatedUtc, order.SupplierName, order.Credit, order.TotalCents,
                    Math.Min(order.TotalCents, order.PaidCents), order.FullyReceived)).ToListAsync();
        // Unlike the other dated reports, the date range applies only when Desde or Hasta is
        // given, so with no dates every supplier credit is listed. A null Estado keeps all rows;
        // "Saldada" keeps a zero balance; any other non-null value keeps a positive balance. Paid
        // is capped at the total, so BalanceCents is never negative. A supplier credit is a goods
        // receipt due after the local day it came in, as in PurchasingService.CreditOrders.
        async Task<List<SupplierCreditRow>> LoadSupplierCreditsAsync() =>
            await db.GoodsReceipts.AsNoTracking().Where(credit => credit.DueDate > credit.CreatedUtc.AddHours(-5).Date && (Desde == null || credit.CreatedUtc >= from) && (Hasta == null || credit.CreatedUtc < to))
                .Where(credit => (Estado == null || (Estado == "Saldada" ? credit.TotalCents - credit.PaidCents == 0 : credit.TotalCents - credit.PaidCents > 0)) &&
                                 (string.IsNullOrWhiteSpace(Proveedor) || credit.Order.SupplierName.Contains(Proveedor)))
                .Select(credit => new SupplierCreditRow(credit.Id, credit.CreatedUtc, credit.DueDate, credit.Order.SupplierName, credit.TotalCents, Math.Min(credit.TotalCents, credit.PaidCents), credit.Reference)).ToListAsync();
        // This is an inner join, so a payment is dropped when its goods receipt's supplier does
        // not match Proveedor. Medio must match exactly.
        async Task<List<SupplierPaymentRow>> LoadSupplierPaymentsAsync() =>
            await db.SupplierPayments.AsNoTracking()
                .Where(payment => payment.CreatedUtc >= from && payment.CreatedUtc < to)
                .Where(payment => string.IsNullOrWhiteSpace(Medio) || payment.Method == Medio)
                .Join(db.GoodsReceipts.Where(credit => string.IsNullOrWhiteSpace(Proveedor) || credit.Order.SupplierName.Contains(Proveedor)),
                    payment => payment.GoodsReceiptId,
                    credit => credit.Id,
                    (payment, credit) => new SupplierPaymentRow(payment.CreatedUtc, credit.Order.SupplierName, payment.AmountCents, payment.Method, payment.Reference, payment.Actor))
                .ToListAsync();
        // Lists every product, with no date or text filter. StockValueCents is computed in the
        // query as price times stock, so a negative stock gives a negative value.
        async Task<List<InventoryRow>> LoadInventoryAsync() =>
            await db.Products.AsNoTracking().Select(product => new InventoryRow(product.Name, product.Code, product.Stock, product.TrackStock, product.PriceCents, product.PriceCents * product.Stock)).ToListAsync();
        // Buscar is placed inside LIKE patterns, so any % or _ it contains acts as a SQL wildcard.
        async Task<List<MovementRow>> LoadMovementsAsync() =>
            await db.InventoryMovements.AsNoTracking().Where(movement => movement.CreatedUtc >= from && movement.CreatedUtc < to && (string.IsNullOrWhiteSpace(TipoMovimiento) || movement.Kind == TipoMovimiento))
                .Where(movement => string.IsNullOrWhiteSpace(Buscar) ||
                    EF.Functions.Like(movement.Kind, $"%{Buscar}%") || EF.Functions.Like(movement.ProductName, $"%{Buscar}%") ||
                    EF.Functions.Like(movement.ProductCode, $"%{Buscar}%") || EF.Functions.Like(movement.Note, $"%{Buscar}%") || EF.Functions.Like(movement.Actor, $"%{Buscar}%"))
                .Select(movement => new MovementRow(movement.CreatedUtc, movement.Kind, movement.ProductName, movement.ProductCode, movement.QuantityDelta, movement.StockAfter, movement.Note, movement.Actor)).ToListAsync();
        // Only stock-count movements ("Cierre inventario") with a non-empty note are used. After
        // loading, they are grouped by the note text before the first " · "; a note "C-12 · aisle
        // 3" groups under "C-12", and a note without the separator groups under its whole text.
        async Task<List<ClosureRow>> LoadClosuresAsync()
        {
            // The date, kind and non-empty note filters run in the database. The grouping and the
            // Buscar check after ToListAsync run in memory over the loaded rows.
            var movements = await db.InventoryMovements.AsNoTracking()
                .Where(movement => movement.CreatedUtc >= from && movement.CreatedUtc < to && movement.Kind == "Cierre inventario" && movement.Note != "")
                .Select(movement => new MovementRow(movement.CreatedUtc, movement.Kind, movement.ProductName, movement.ProductCode, movement.QuantityDelta, movement.StockAfter, movement.Note, movement.Actor))
                .ToListAsync();
            // For each reference, CreatedUtc is the latest movement, Products counts movements
            // rather than distinct products, and Difference sums the deltas; deltas of -2, 0 and
            // +5 give Products 3 and Difference 3. Actor comes from whichever row is first, and
            // the query sets no order. Buscar matches the reference case-insensitively.
            return movements.GroupBy(x => x.Note.Split(" · ")[0]).Select(g => new ClosureRow(g.Key, g.Max(x => x.CreatedUtc), g.Count(), g.Sum(x => x.QuantityDelta), g.First().Actor))
                .Where(x => string.IsNullOrWhiteSpace(Buscar) || x.Reference.Contains(Buscar, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // Shifts are filtered on their closing time. A shift without ClosedUtc fails the
        // comparison, so every row here has a value for the ! access. A missing closing amount
        // becomes 0. No text or person filter applies.
        async Task<List<CashClosureRow>> LoadCashClosuresAsync() =>
            (await db.CashShifts.AsNoTracking().Where(shift => shift.ClosedUtc >= from && shift.ClosedUtc < to).Select(shift => new CashClosureRow(shift.OpenedUtc, shift.ClosedUtc!.Value, shift.OperatorName, shift.Status, shift.OpeningAmountCents, shift.ClosingAmountCents ?? 0, shift.Note)).ToListAsync()).ToList();
        // Medio, Responsable and CategoriaGasto must match exactly, while Buscar matches by
        // substring.
        async Task<List<ExpenseRow>> LoadExpensesAsync() => await db.Expenses.AsNoTracking().Where(movement => movement.CreatedUtc >= from && movement.CreatedUtc < to)
            .Where(movement => string.IsNullOrWhiteSpace(Medio) || movement.PaymentMethod == Medio)
            .Where(movement => string.IsNullOrWhiteSpace(Responsable) || movement.OperatorName == Responsable)
            .Where(movement => string.IsNullOrWhiteSpace(CategoriaGasto) || movement.Category == CategoriaGasto)
            .Where(movement => string.IsNullOrWhiteSpace(Buscar) ||
                EF.Functions.Like(movement.Category, $"%{Buscar}%") || EF.Functions.Like(movement.Description, $"%{Buscar}%") ||
                EF.Functions.Like(movement.PaymentMethod, $"%{Buscar}%") || EF.Functions.Like(movement.OperatorName, $"%{Buscar}%") || EF.Functions.Like(movement.Reference, $"%{Buscar}%"))
            .Select(movement => new ExpenseRow(movement.CreatedUtc, movement.Category, movement.Description, movement.PaymentMethod, movement.OperatorName, movement.AmountCents, movement.Reference))
            .ToListAsync();
        // Filtered on the date the payment was made, not on the period it covers. Employee loans
        // and their collections share the table and are left out.
        async Task<List<PayrollRow>> LoadPayrollAsync() => await db.PayrollSettlements.AsNoTracking().Where(payment => payment.PaidUtc >= from && payment.PaidUtc < to && payment.Status != "Préstamo" && payment.Status != "Cobro préstamo")
            .Where(payment => string.IsNullOrWhiteSpace(Medio) || payment.PaymentMethod == Medio)
            .Where(payment => string.IsNullOrWhiteSpace(Buscar) ||
                EF.Functions.Like(payment.OperatorName, $"%{Buscar}%") || EF.Functions.Like(payment.PaymentMethod, $"%{Buscar}%") || EF.Functions.Like(payment.Status, $"%{Buscar}%"))
            .Select(payment => new PayrollRow(payment.PaidUtc, payment.OperatorName, payment.PeriodStartUtc, payment.PeriodEndUtc, payment.HoursWorked, payment.HourlyRateCents, payment.GrossCents, payment.PaymentMethod, payment.Status)).ToListAsync();
        // One row per delivery job of a sale. Here Estado and Responsable filter the delivery
        // status and the courier.
        async Task<List<DeliveryRow>> LoadDeliveriesAsync() =>
            await db.DeliveryJobs.AsNoTracking().Where(job => job.CreatedUtc >= from && job.CreatedUtc < to)
                .Where(job => string.IsNullOrWhiteSpace(Estado) || job.Status == Estado)
                .Where(job => string.IsNullOrWhiteSpace(Responsable) || job.CourierName == Responsable)
                .Where(job => string.IsNullOrWhiteSpace(Buscar) ||
                    EF.Functions.Like(job.CustomerName, $"%{Buscar}%") || EF.Functions.Like(job.CourierName, $"%{Buscar}%") || EF.Functions.Like(job.Status, $"%{Buscar}%"))
                .Select(job => new DeliveryRow(job.CreatedUtc, job.SaleId, job.CustomerName, job.CourierName, job.Status, job.Sale.TotalCents, job.CollectedCents, job.CollectionMode)).ToListAsync();
        // Only the branch for the chosen report queries the database. Each branch loads its rows
        // and then replaces the list with a sorted copy.
        switch (ReportType)
        {
            // Both names select the same movement report.
            case "kardex":
            case "movimientos":
                Movements = await LoadMovementsAsync();
                // Each branch's switch picks the same key for every row, because Table.Sort does
                // not change during the sort, so Sort always compares values of a single type.
                Movements = Sort(Movements, movement => Table.Sort switch
                {
                    "kind" => movement.Kind,
                    "product" => movement.Product,
                    "code" => movement.Code,
                    "quantity" => movement.QuantityDelta,
                    "stock" => movement.StockAfter,
                    "actor" => movement.Actor,
                    _ => movement.CreatedUtc
                });
                break;
            // Both names select the same credit report. Only the date range filters it.
            case "creditos":
            case "saldos-creditos":
                Credits = await LoadCreditsAsync();
                // The default key is the creation time, used also for sort names that this report
                // does not list.
                Credits = Sort(Credits, credit => Table.Sort switch
                {
                    "id" => credit.Id,
                    "customer" => credit.Customer,
                    "status" => credit.Status,
                    "due" => credit.DueUtc,
                    "total" => credit.TotalCents,
                    "balance" => credit.BalanceCents,
                    _ => credit.CreatedUtc
                });
                break;
            // Filtered by date, Estado and Proveedor. PendingCents then sums each order's unpaid
            // part.
            case "pedidos":
                Orders = await LoadPurchasesAsync();
                Orders = Sort(Orders, order => Table.Sort switch
                {
                    "id" => order.Id,
                    "supplier" => order.Supplier,
                    "credit" => order.Credit,
                    "total" => order.TotalCents,
                    "paid" => order.PaidCents,
                    "received" => order.Received,
                    _ => order.CreatedUtc
                });
                break;
            // Filtered by date, Medio and Proveedor, through the join with goods receipts.
            case "pagos":
                SupplierPayments = await LoadSupplierPaymentsAsync();
                SupplierPayments = Sort(SupplierPayments, payment => Table.Sort switch
                {
                    "supplier" => payment.Supplier,
                    "amount" => payment.AmountCents,
                    "method" => payment.Method,
                    "reference" => payment.Reference,
                    "actor" => payment.Actor,
                    _ => payment.CreatedUtc
                });
                break;
            // This is the only dated report whose range can be absent; see the loader.
            case "saldos-proveedores":
                SupplierCredits = await LoadSupplierCreditsAsync();
                SupplierCredits = Sort(SupplierCredits, credit => Table.Sort switch
                {
                    "supplier" => credit.Supplier,
                    "due" => credit.DueDate,
                    "reference" => credit.Reference,
                    "total" => credit.TotalCents,
                    "paid" => credit.PaidCents,
                    "balance" => credit.BalanceCents,
                    _ => credit.CreatedUtc
                });
                break;
            // Both names select the same inventory report.
            case "saldos":
            case "inventarios":
                Inventory = await LoadInventoryAsync();
                // The default key here is the product name, so the usual createdUtc sort lists
                // products alphabetically.
                Inventory = Sort(Inventory, row => Table.Sort switch
                {
                    "code" => row.Code,
                    "control" => row.TrackStock,
                    "stock" => row.Stock,
                    "price" => row.PriceCents,
                    "value" => row.StockValueCents,
                    _ => row.Name
                });
                break;
            // Closures group stock-count movements, as the loader builds them.
            case "cierres":
                Closures = await LoadClosuresAsync();
                Closures = Sort(Closures, closure => Table.Sort switch
                {
                    "reference" => closure.Reference,
                    "products" => closure.Products,
                    "difference" => closure.Difference,
                    "actor" => closure.Actor,
                    _ => closure.CreatedUtc
                });
                break;
            // Listed by closing time, which is also the default sort key.
            case "cierres-caja":
                CashClosures = await LoadCashClosuresAsync();
                CashClosures = Sort(CashClosures, closure => Table.Sort switch
                {
                    "operator" => closure.Operator,
                    "status" => closure.Status,
                    "opening" => closure.OpeningCents,
                    "closing" => closure.ClosingCents,
                    "difference" => closure.DifferenceCents,
                    _ => closure.ClosedUtc
                });
                break;
            // The category list is loaded before the expenses, for the category filter.
            case "gastos":
                // This is a separate query over all expenses, so a category stays selectable even
                // when the current filter excludes it.
                ExpenseCategoryOptions = await db.Expenses.AsNoTracking().Select(movement => movement.Category).Distinct()
                    .OrderBy(category => category).ToListAsync();
                Expenses = await LoadExpensesAsync();
                Expenses = Sort(Expenses, expense => Table.Sort switch
                {
                    "category" => expense.Category,
                    "description" => expense.Description,
                    "payment" => expense.PaymentMethod,
                    "actor" => expense.Actor,
                    "amount" => expense.AmountCents,
                    _ => expense.CreatedUtc
                });
                break;
            // Payroll rows are sorted by payment date by default; "period" sorts by the period
            // start.
            case "nomina":
                Payroll = await LoadPayrollAsync();
                Payroll = Sort(Payroll, payment => Table.Sort switch
                {
                    "employee" => payment.Employee,
                    "period" => payment.PeriodStartUtc,
                    "hours" => payment.Hours,
                    "rate" => payment.HourlyRateCents,
                    "total" => payment.GrossCents,
                    "payment" => payment.PaymentMethod,
                    "status" => payment.Status,
                    _ => payment.PaidUtc
                });
                break;
            // Besides the sorted rows, this branch derives the summary counts and the per-courier
            // table.
            case "domicilios":
                Deliveries = await LoadDeliveriesAsync();
                Deliveries = Sort(Deliveries, delivery => Table.Sort switch
                {
                    "id" => delivery.SaleId,
                    "customer" => delivery.Customer,
                    "courier" => delivery.Courier,
                    "status" => delivery.Status,
                    "total" => delivery.TotalCents,
                    "collected" => delivery.CollectedCents,
                    _ => delivery.CreatedUtc
                });
                // These figures cover the filtered rows, so they follow the Estado, Responsable
                // and Buscar filters.
                DeliveryCollectedCents = Deliveries.Sum(delivery => delivery.CollectedCents);
                DeliveryCancelledCount = Deliveries.Count(delivery => delivery.Status == "Cancelado");
                DeliveryFailedCount = Deliveries.Count(delivery => delivery.Status == "No entregado");
                // Jobs with a blank courier are left out. Deliveries counts every job of the
                // courier, whatever its status; 3 delivered, 1 failed and 1 cancelled give 5, 3
                // and 1. The rows are ordered by delivered count, highest first, then by courier
                // name.
                CourierPerformance = Deliveries.Where(delivery => !string.IsNullOrWhiteSpace(delivery.Courier)).GroupBy(delivery => delivery.Courier).Select(group =>
                    new CourierReportRow(group.Key, group.Count(), group.Count(delivery => delivery.Status == "Entregado"),
                        group.Count(delivery => delivery.Status == "No entregado"), group.Sum(delivery => delivery.CollectedCents))).OrderByDescending(row => row.Delivered).ThenBy(row => row.Courier).ToList();
                break;
            // Reached for "ventas" and for any Tipo that no case above names.
            default:
                // Only the newest 2000 matching sales are loaded. The table sort then reorders
                // just those 2000, and the total and count cover only them. Annulled credit sales
                // are left out. Responsable matches either the seller (the actor of the sale's
                // stock movements) or the courier. Delivery fields are searched on the sale's
                // delivery jobs.
                Sales = await db.Sales.AsNoTracking()
                    .Where(sale => sale.CreatedUtc >= from && sale.CreatedUtc < to && sale.CreditStatus != "Anulada")
                    .Where(sale => string.IsNullOrWhiteSpace(Buscar) ||
                        EF.Functions.Like(sale.CustomerName, $"%{Buscar}%") ||
                        EF.Functions.Like(sale.PaymentMethod, $"%{Buscar}%") ||
                        db.DeliveryJobs.Any(job => job.SaleId == sale.Id && (EF.Functions.Like(job.Address, $"%{Buscar}%") ||
                            EF.Functions.Like(job.CustomerName, $"%{Buscar}%") || EF.Functions.Like(job.Phone, $"%{Buscar}%") ||
                            EF.Functions.Like(job.Instructions, $"%{Buscar}%") || EF.Functions.Like(job.CourierName, $"%{Buscar}%"))))
                    .Where(sale => string.IsNullOrWhiteSpace(Medio) || sale.PaymentMethod == Medio)
                    .Where(sale => string.IsNullOrWhiteSpace(Responsable) || db.InventoryMovements.Any(movement => movement.SaleId == sale.Id && movement.Actor == Responsable) ||
                        db.DeliveryJobs.Any(job => job.SaleId == sale.Id && job.CourierName == Responsable))
                    .OrderByDescending(sale => sale.CreatedUtc)
                    .Take(2000)
                    .Select(sale => new SaleRow(
                        sale.Id,
                        sale.CreatedUtc,
                        sale.CustomerName,
                        sale.PaymentMethod,
                        sale.TotalCents,
                        sale.DiscountCents,
                        sale.VatCents,
                        sale.IsCredit))
                    .ToListAsync();
                // The IDs of the at most 2000 loaded sales restrict the line-discount query to
                // just those sales.
                var reportSaleIds = Sales.Select(sale => sale.Id).ToArray();
                // Sums the line discounts of each loaded sale. A sale with no lines has no entry
                // in the dictionary.
                var reportLineDiscounts = await db.Set<SaleLine>()
                    .Where(line => reportSaleIds.Contains(line.SaleId)).GroupBy(line => line.SaleId)
                    .Select(group => new { SaleId = group.Key, DiscountCents = group.Sum(line => line.DiscountCents) })
                    .ToDictionaryAsync(row => row.SaleId, row => row.DiscountCents);
                // The shown discount is the larger of the sale's own discount and its summed line
                // discounts, not their sum: 500 and 300+400 give 700. A sale with no entry keeps
                // its own value, because GetValueOrDefault returns 0. This runs before Sort so
                // that sorting by "discount" uses the shown value.
                Sales = Sales.Select(sale => sale with {
                    DiscountCents = Math.Max(sale.DiscountCents, reportLineDiscounts.GetValueOrDefault(sale.Id)) }).ToList();
                // Sorting happens after the discount merge, so the "discount" key matches what the
                // table shows.
                Sales = Sort(Sales, sale => Table.Sort switch
                {
                    "id" => sale.Id,
                    "customer" => sale.Customer,
                    "payment" => sale.Payment,
                    "discount" => sale.DiscountCents,
                    "total" => sale.TotalCents,
                    _ => sale.CreatedUtc
                });
                break;
        }
        // Domicilios sums each job's sale total, so a sale with two delivery jobs counts twice.
        TotalCents = ReportType switch
        {
            "creditos" or "saldos-creditos" => Credits.Sum(x => x.TotalCents),
            "pedidos" => Orders.Sum(x => x.TotalCents),
            "saldos-proveedores" => SupplierCredits.Sum(x => x.TotalCents),
            "pagos" => SupplierPayments.Sum(x => x.AmountCents),
            "saldos" or "inventarios" => Inventory.Sum(x => x.StockValueCents),
            "gastos" => Expenses.Sum(x => x.AmountCents),
            "nomina" => Payroll.Sum(x => x.GrossCents),
            "domicilios" => Deliveries.Sum(x => x.TotalCents),
            _ => Sales.Sum(x => x.TotalCents)
        };
        // Credit balances were already floored at zero and supplier balances are never negative.
        // For pedidos each order's unpaid part is floored at zero here.
        PendingCents = ReportType == "creditos" || ReportType == "saldos-creditos"
            ? Credits.Sum(x => x.BalanceCents)
            : ReportType == "pedidos" ? Orders.Sum(x => Math.Max(0, x.TotalCents - x.PaidCents))
            : ReportType == "saldos-proveedores" ? SupplierCredits.Sum(x => x.BalanceCents)
            : 0;
        // For the sales report this is at most 2000, because of the Take in the default branch.
        Count = ReportType switch
        {
            "creditos" or "saldos-creditos" => Credits.Count,
            "pedidos" => Orders.Count,
            "saldos-proveedores" => SupplierCredits.Count,
            "pagos" => SupplierPayments.Count,
            "saldos" or "inventarios" => Inventory.Count,
            "kardex" or "movimientos" => Movements.Count,
            "cierres" => Closures.Count,
            "cierres-caja" => CashClosures.Count,
            "gastos" => Expenses.Count,
            "nomina" => Payroll.Count,
            "domicilios" => Deliveries.Count,
            _ => Sales.Count
        };
    }

    /// <summary>
    /// Reruns OnGetAsync with the same bound query values, so the file has the page's filters and
    /// sort order. If validation fails, the file has headers only. Dates are written in the
    /// server's local time.
    /// </summary>
    public async Task<IActionResult> OnGetExportarAsync()
    {
        await OnGetAsync();
        var headers = new List<string>();
        var rows = new List<IReadOnlyList<string>>();
        // Each case chooses the column headers and formats every row as text. Money values go
        // through Money, and IDs get a leading '#'.
        switch (ReportType)
        {
            case "creditos":
            case "saldos-creditos":
                headers = ["Fecha", "Crédito", "Cliente", "Estado", "Vencimiento", "Total", "Saldo"];
                // A credit without a due date shows "Sin fecha".
                rows.AddRange(Credits.Select(x => (IReadOnlyList<string>)[x.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy"), $"#{x.Id}", x.Customer, x.Status, x.DueUtc?.ToLocalTime().ToString("dd/MM/yyyy") ?? "Sin fecha", Money(x.TotalCents), Money(x.BalanceCents)]));
                break;
            case "pedidos":
                headers = ["Fecha", "Pedido", "Proveedor", "Modalidad", "Recepción", "Total", "Pagado"];
                // The order's booleans become words: Crédito or Contado for the payment terms, and
                // Completa or Pendiente for reception.
                rows.AddRange(Orders.Select(x => (IReadOnlyList<string>)[x.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy"), $"#{x.Id}", x.Supplier, x.Credit ? "Crédito" : "Contado", x.Received ? "Completa" : "Pendiente", Money(x.TotalCents), Money(x.PaidCents)]));
                break;
            case "saldos-proveedores":
                headers = ["Fecha", "Vencimiento", "Proveedor", "Referencia", "Total", "Pagado", "Saldo"];
                // DueDate is written as stored, without the local-time conversion that CreatedUtc
                // gets.
                rows.AddRange(SupplierCredits.Select(x => (IReadOnlyList<string>)[x.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy"), x.DueDate.ToString("dd/MM/yyyy"), x.Supplier, x.Reference, Money(x.TotalCents), Money(x.PaidCents), Money(x.BalanceCents)]));
                break;
            case "pagos":
                headers = ["Fecha", "Proveedor", "Medio", "Referencia", "Responsable", "Valor"];
                rows.AddRange(SupplierPayments.Select(x => (IReadOnlyList<string>)[x.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), x.Supplier, x.Method, x.Reference, x.Actor, Money(x.AmountCents)]));
                break;
            case "saldos":
            case "inventarios":
                headers = ["Producto", "Código", "Control", "Existencia", "Precio venta", "Valor existencias"];
                // For products whose stock is not tracked, the stock and value cells are left
                // blank, but the price is still shown.
                rows.AddRange(Inventory.Select(x => (IReadOnlyList<string>)[x.Name, x.Code, x.TrackStock ? "Sí" : "No", x.TrackStock ? x.Stock.ToString() : "", Money(x.PriceCents), x.TrackStock ? Money(x.StockValueCents) : ""]));
                break;
            case "cierres":
                headers = ["Referencia", "Fecha", "Productos", "Diferencia", "Responsable"];
                // Products and Difference are written as plain integers, not money.
                rows.AddRange(Closures.Select(x => (IReadOnlyList<string>)[x.Reference, x.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), x.Products.ToString(), x.Difference.ToString(), x.Actor]));
                break;
            case "cierres-caja":
                headers = ["Apertura", "Cierre", "Operador", "Estado", "Fondo inicial", "Efectivo final", "Diferencia"];
                // Difference comes from the row's computed property, closing minus opening.
                rows.AddRange(CashClosures.Select(x => (IReadOnlyList<string>)[x.OpenedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), x.ClosedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), x.Operator, x.Status, Money(x.OpeningCents), Money(x.ClosingCents), Money(x.DifferenceCents)]));
                break;
            case "kardex":
            case "movimientos":
                headers = ["Fecha", "Tipo", "Producto", "Código", "Variación", "Existencia", "Responsable"];
                // Note is loaded for movements but not exported; the columns end with the actor.
                rows.AddRange(Movements.Select(x => (IReadOnlyList<string>)[x.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), x.Kind, x.Product, x.Code, x.QuantityDelta.ToString(), x.StockAfter.ToString(), x.Actor]));
                break;
            case "gastos":
                headers = ["Fecha", "Categoría", "Descripción", "Medio de pago", "Responsable", "Referencia", "Valor"];
                rows.AddRange(Expenses.Select(x => (IReadOnlyList<string>)[x.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), x.Category, x.Description, x.PaymentMethod, x.Actor, x.Reference, Money(x.AmountCents)]));
                break;
            case "nomina":
                headers = ["Fecha de pago", "Empleado", "Período", "Horas", "Tarifa hora", "Total", "Medio", "Estado"];
                // The period end is shown one day earlier, so the stored end is treated as
                // exclusive; a start on day 1 and an end on day 16 show as 01 to 15. Hours use
                // "0.##", so 8 shows as "8" and 7.5 as "7.5".
                rows.AddRange(Payroll.Select(x => (IReadOnlyList<string>)[x.PaidUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), x.Employee, $"{x.PeriodStartUtc.ToLocalTime():dd/MM/yyyy} - {x.PeriodEndUtc.AddDays(-1).ToLocalTime():dd/MM/yyyy}", x.Hours.ToString("0.##"), Money(x.HourlyRateCents), Money(x.GrossCents), x.PaymentMethod, x.Status]));
                break;
            case "domicilios":
                headers = ["Fecha", "Venta", "Cliente", "Repartidor", "Estado", "Total", "Cobrado contra entrega"];
                // The last column holds the amount collected on delivery, while Total is the
                // sale's total.
                rows.AddRange(Deliveries.Select(x => (IReadOnlyList<string>)[x.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), $"#{x.SaleId}", x.Customer, x.Courier, x.Status, Money(x.TotalCents), Money(x.CollectedCents)]));
                break;
            default:
                headers = ["Fecha", "Venta", "Cliente", "Medio", "Descuentos", "Total"];
                // Descuentos holds the merged discount, the larger of sale and line discounts.
                rows.AddRange(Sales.Select(x => (IReadOnlyList<string>)[x.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), $"#{x.Id}", x.Customer, x.Payment, Money(x.DiscountCents), Money(x.TotalCents)]));
                break;
        }
        // Returns the workbook with the .xlsx MIME type. The file name joins the report type and
        // the server's local date in yyyyMMdd form.
        return File(
            ReportExcelService.Create(ReportType, headers, rows),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"reporte-{ReportType}-{DateTime.Now:yyyyMMdd}.xlsx");
    }

    /// <summary>
    /// Sorts in memory with the default comparer on boxed keys, so the keys must be comparable
    /// values of one type. OrderBy is stable, so equal keys keep their query order. Null keys sort
    /// first when ascending.
    /// </summary>
    private List<T> Sort<T>(List<T> rows, Func<T, object?> key) =>
        Table.Desc ? rows.OrderByDescending(key).ToList() : rows.OrderBy(key).ToList();

    /// <summary>
    /// Converts cents to a decimal amount and formats it as es-CO currency with no decimals. 123456
    /// cents is 1234.56, which shows as 1.235 with the peso symbol.
    /// </summary>
    internal static string Money(long cents) => (cents / 100m).ToString("C0", System.Globalization.CultureInfo.GetCultureInfo("es-CO"));
    /// <summary>
    /// IsCredit is true for a sale made on credit.
    /// </summary>
    public sealed record SaleRow(
        int Id,
        DateTime CreatedUtc,
        string Customer,
        string Payment,
        long TotalCents,
        long DiscountCents,
        long VatCents,
        bool IsCredit);

    /// <summary>
    /// BalanceCents is floored at zero in the loader; Installments is the sale's installment count.
    /// </summary>
    public sealed record CreditRow(
        int Id,
        DateTime CreatedUtc,
        string Customer,
        string Status,
        long TotalCents,
        long BalanceCents,
        DateTime? DueUtc,
        int Installments);

    /// <summary>
    /// PaidCents is capped at TotalCents when loaded; Received mirrors the order's FullyReceived
    /// flag.
    /// </summary>
    public sealed record PurchaseRow(int Id, DateTime CreatedUtc, string Supplier, bool Credit, long TotalCents, long PaidCents, bool Received);
    /// <summary>
    /// BalanceCents is recomputed on each read from the two stored amounts. The loader's Estado
    /// filter applies the same difference to the uncapped paid value.
    /// </summary>
    public sealed record SupplierCreditRow(Guid Id, DateTime CreatedUtc, DateTime DueDate, string Supplier, long TotalCents, long PaidCents, string Reference)
    { public long BalanceCents => TotalCents - PaidCents; }
    /// <summary>
    /// Supplier comes from the joined goods receipt's order.
    /// </summary>
    public sealed record SupplierPaymentRow(DateTime CreatedUtc, string Supplier, long AmountCents, string Method, string Reference, string Actor);
    /// <summary>
    /// StockValueCents is price times stock, computed in the query.
    /// </summary>
    public sealed record InventoryRow(string Name, string Code, int Stock, bool TrackStock, long PriceCents, long StockValueCents);
    /// <summary>
    /// Note is kept so the closure report can group by its prefix.
    /// </summary>
    public sealed record MovementRow(DateTime CreatedUtc, string Kind, string Product, string Code, int QuantityDelta, int StockAfter, string Note, string Actor);
    /// <summary>
    /// Reference is the note text before the first " · ", and Products counts movements rather than
    /// distinct products.
    /// </summary>
    public sealed record ClosureRow(string Reference, DateTime CreatedUtc, int Products, int Difference, string Actor);
    /// <summary>
    /// DifferenceCents is closing minus opening, so 100000 and 250000 give 150000. A missing
    /// closing amount was loaded as 0, which makes the difference the negative opening amount.
    /// </summary>
    public sealed record CashClosureRow(DateTime OpenedUtc, DateTime ClosedUtc, string Operator, string Status, long OpeningCents, long ClosingCents, string Note)
    { public long DifferenceCents => ClosingCents - OpeningCents; }
    public sealed record ExpenseRow(DateTime CreatedUtc, string Category, string Description, string PaymentMethod, string Actor, long AmountCents, string Reference);
    /// <summary>
    /// PeriodEndUtc is treated as exclusive; the export shows the day before it.
    /// </summary>
    public sealed record PayrollRow(DateTime PaidUtc, string Employee, DateTime PeriodStartUtc, DateTime PeriodEndUtc, decimal Hours, long HourlyRateCents, long GrossCents, string PaymentMethod, string Status);
    /// <summary>
    /// TotalCents is the delivered sale's total, and CollectedCents is what was collected on the
    /// delivery.
    /// </summary>
    public sealed record DeliveryRow(DateTime CreatedUtc, int SaleId, string Customer, string Courier, string Status, long TotalCents, long CollectedCents, string CollectionMode);
    /// <summary>
    /// Deliveries counts every job of the courier, Delivered counts "Entregado" jobs and Failed
    /// counts "No entregado" jobs.
    /// </summary>
    public sealed record CourierReportRow(string Courier, int Deliveries, int Delivered, int Failed, long CollectedCents);
}
