/*
 * Builds the cash-shift page for the signed-in user: it picks that user's open shift, or else the
 * newest shift they can see, and totals the sales, credit payments, supplier payments, expenses
 * and employee loans whose timestamps fall in that shift's window. The window starts at the
 * opening time (inclusive) and ends at the closing time, or at the current time while the shift is
 * open (exclusive). Per-method collections feed both the payment table and the expected-cash
 * figure, which starts from the opening float and rises or falls with each cash movement. Service
 * commissions and car-wash totals are added only in their matching operation modes, and a
 * newest-first movement list closes the page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Turnos;

[Authorize]
public partial class IndexModel : PageModel
{
    /// <summary>
    /// Every query below goes through AsNoTracking, so nothing loaded here is tracked for saving.
    /// </summary>
    private readonly PosDbContext _db;
    public IndexModel(PosDbContext db) => _db = db;

    public bool IsAdministrator { get; private set; }
    public CashShift? Current { get; private set; }
    public CashShift? SummaryShift { get; private set; }
    /// <summary>
    /// Holds up to 50 shifts: every operator's for administrators, otherwise only the user's own.
    /// </summary>
    public List<CashShift> Recent { get; private set; } = [];
    public CashSummary? Summary { get; private set; }
    public List<PaymentTotal> PaymentTotals { get; private set; } = [];
    public List<MovementDetail> MovementDetails { get; private set; } = [];
    public List<BarberCommission> BarberCommissions { get; private set; } = [];

    /// <summary>
    /// Sum of sale-level discounts plus line-level discounts for the sales in the shift window.
    /// </summary>
    public long ShiftDiscountCents { get; private set; }
    public long ShiftGrossSalesCents { get; private set; }

    /// <summary>
    /// Both mode checks combine the configured default mode with the business type and are
    /// evaluated again on each access.
    /// </summary>
    public bool IsServices => OperationMode.IsServices(OperationMode.ReadDefault(_config), settings.BusinessType);
    public bool IsCarWash => OperationMode.IsCarWash(OperationMode.ReadDefault(_config), settings.BusinessType);

    /// <summary>
    /// Stays zero unless commissions were loaded, which happens only for an open shift in services
    /// mode.
    /// </summary>
    public long BarberCommissionsTotalCents => BarberCommissions.Sum(x => x.AmountCents);

    public async Task OnGetAsync()
    {
        var user = await CurrentUserAsync();
        // With no user, the page renders with its defaults: empty lists and a null summary.
        if (user is null) return;
        IsAdministrator = await IsAdminAsync();
        // SingleOrDefaultAsync throws if the operator has more than one shift with status
        // "Abierto", so at most one open shift per operator is expected.
        Current = await _db.CashShifts.AsNoTracking().SingleOrDefaultAsync(x => x.OperatorId == user.Id && x.Status == "Abierto");
        Recent = await _db.CashShifts.AsNoTracking().Where(x => IsAdministrator || x.OperatorId == user.Id).OrderByDescending(x => x.OpenedUtc).Take(50).ToListAsync();
        // The open shift wins; otherwise the first entry of Recent, which is the newest visible
        // shift, is summarised.
        SummaryShift = Current ?? Recent.FirstOrDefault();
        if (SummaryShift is null) return;

        var from = SummaryShift.OpenedUtc;
        // For an open shift the window ends now, so the figures grow on each reload until the
        // shift is closed.
        var to = SummaryShift.ClosedUtc ?? DateTime.UtcNow;
        // Sales are filtered by time only, so sales by any operator inside the window are counted.
        var saleRows = await _db.Sales.AsNoTracking()
            .Where(x => x.CreatedUtc >= from && x.CreatedUtc < to)
            .Select(x => new { x.Id, x.PaymentMethod, x.TotalCents, x.DiscountCents, x.IsCredit })
            .ToListAsync();
        var saleIds = saleRows.Select(x => x.Id).ToList();
        var lineDiscounts = await _db.SaleLines.AsNoTracking()
            .Where(x => saleIds.Contains(x.SaleId))
            .GroupBy(x => x.SaleId)
            .Select(g => new { SaleId = g.Key, DiscountCents = g.Sum(x => x.DiscountCents) })
            .ToDictionaryAsync(x => x.SaleId, x => x.DiscountCents);

        var paymentParts = await _db.SalePayments.AsNoTracking()
            .Where(x => saleIds.Contains(x.SaleId))
            .Select(x => new { x.SaleId, x.MethodName, x.AmountCents })
            .ToListAsync();
        // Split payments are totalled per method name, e.g. parts of 3000 "Efectivo" and 2000
        // "Tarjeta" on one sale.
        var collectedByMethod = paymentParts
            .GroupBy(x => x.MethodName)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.AmountCents));
        // Sales with at least one part are counted only through their parts, so their TotalCents
        // is not added a second time below.
        var salesWithParts = paymentParts.Select(x => x.SaleId).ToHashSet();

        var totals = saleRows.ToList();
        // Ventas sin partición de pagos: se imputan a su método de pago principal.
        foreach (var sale in totals.Where(x => !salesWithParts.Contains(x.Id)))
        {
            // Example: a 5000 sale paid "Efectivo" with no parts adds 5000 to the "Efectivo"
            // entry.
            collectedByMethod[sale.PaymentMethod] = collectedByMethod.GetValueOrDefault(sale.PaymentMethod, 0) + sale.TotalCents;
        }

        // Only positive, non-refund credit payments count as collections here.
        var credits = await _db.CreditPayments.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to && x.AmountCents > 0 && x.Kind != "Reembolso").Select(x => new { x.Method, x.AmountCents }).ToListAsync();
        // Credit payments with a blank method are left out of the per-method table.
        foreach (var credit in credits.Where(x => !string.IsNullOrWhiteSpace(x.Method))) collectedByMethod[credit.Method] = collectedByMethod.GetValueOrDefault(credit.Method, 0) + credit.AmountCents;
        // Rebuilt the same way as collectedByMethod but without credit payments, so cash sales
        // exclude credit collections, which enter expected cash separately through creditCash.
        var byMethod = paymentParts
            .GroupBy(x => x.MethodName)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.AmountCents));
        foreach (var sale in totals.Where(x => !salesWithParts.Contains(x.Id)))
        {
            byMethod[sale.PaymentMethod] = byMethod.GetValueOrDefault(sale.PaymentMethod, 0) + sale.TotalCents;
        }
        // Matches any method containing "Efectivo" regardless of case, e.g. "efectivo" or
        // "Efectivo USD".
        var creditCash = credits.Where(x => x.Method.Contains("Efectivo", StringComparison.OrdinalIgnoreCase)).Sum(x => x.AmountCents);
        PaymentTotals = collectedByMethod.OrderByDescending(x => x.Value).Select(x => new PaymentTotal(x.Key, x.Value)).ToList();
        // Example: a sale discount of 200 plus line discounts of 150 contributes 350.
        ShiftDiscountCents = totals.Sum(x => lineDiscounts.GetValueOrDefault(x.Id, 0) + x.DiscountCents);
            ShiftGrossSalesCents = totals.Sum(x => x.TotalCents);
        // Credit collections here include every non-refund payment in the window, without the
        // positive-amount and method filters applied to the credits list.
        Summary = new CashSummary
        {
            OpeningCents = SummaryShift.OpeningAmountCents,
            CashSalesCents = byMethod.Where(x => x.Key.Contains("Efectivo", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Value),
            CreditSalesCents = await _db.Sales.AsNoTracking().Where(x => x.IsCredit && x.CreatedUtc >= from && x.CreatedUtc < to).SumAsync(x => (long?)x.TotalCents) ?? 0,
            CreditCollectedCents = await _db.CreditPayments.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to && x.Kind != "Reembolso").SumAsync(x => (long?)x.AmountCents) ?? 0,
            RefundsCents = await _db.CreditPayments.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to && x.Kind == "Reembolso").SumAsync(x => (long?)x.AmountCents) ?? 0,
            SupplierPaymentsCents = await _db.SupplierPayments.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to).SumAsync(x => (long?)x.AmountCents) ?? 0,
            ExpensesCents = await _db.Expenses.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to).SumAsync(x => (long?)x.AmountCents) ?? 0,
            ClosingCents = SummaryShift.ClosingAmountCents
        };
        // Only loan and loan-repayment settlements are loaded; they feed both the summary and the
        // movement list.
        var payrollRows = await _db.PayrollSettlements.AsNoTracking()
            .Where(x => x.PaidUtc >= from && x.PaidUtc < to && (x.Status == "Préstamo" || x.Status == "Cobro préstamo"))
            .Select(x => new { x.PaidUtc, x.OperatorName, x.GrossCents, x.PaymentMethod, x.Status, x.Note })
            .ToListAsync();
        Summary.EmployeeLoansIssuedCents = payrollRows.Where(x => x.Status == "Préstamo").Sum(x => x.GrossCents);
        // Math.Abs counts repayments as positive whether their gross is stored negative or
        // positive.
        Summary.EmployeeLoansCollectedCents = payrollRows.Where(x => x.Status == "Cobro préstamo").Sum(x => Math.Abs(x.GrossCents));
        // Example: opening 10000 + cash sales 25000 + cash credit collections 3000 + cash
        // repayments 1000 - cash loans 2000 - cash supplier payments 4000 - cash expenses 500 =
        // 32500.
        Summary.ExpectedCashCents = Summary.OpeningCents + Summary.CashSalesCents;
        Summary.ExpectedCashCents += creditCash;
        Summary.ExpectedCashCents += payrollRows.Where(x => x.Status == "Cobro préstamo" && x.PaymentMethod.Contains("Efectivo", StringComparison.OrdinalIgnoreCase)).Sum(x => Math.Abs(x.GrossCents));
        Summary.ExpectedCashCents -= payrollRows.Where(x => x.Status == "Préstamo" && x.PaymentMethod.Contains("Efectivo", StringComparison.OrdinalIgnoreCase)).Sum(x => x.GrossCents);
        // Supplier payments and expenses reduce expected cash only when their method is exactly
        // "Efectivo", not by the case-insensitive match used above.
        Summary.ExpectedCashCents -= await _db.SupplierPayments.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to && x.Method == "Efectivo").SumAsync(x => (long?)x.AmountCents) ?? 0;
        Summary.ExpectedCashCents -= await _db.Expenses.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to && x.PaymentMethod == "Efectivo").SumAsync(x => (long?)x.AmountCents) ?? 0;
        // Requires an open shift, so SummaryShift is Current here; closed shifts show no
        // commissions.
        if (Current is not null && IsServices && SummaryShift.Status == "Abierto")
        {
            BarberCommissions = await GetBarberCommissionsAsync(from, to);
            // Gross of service and add-on lines on sales with a professional, priced as unit price
            // times quantity, so line discounts are not deducted.
            var servicesGrossCents = await _db.Sales.AsNoTracking()
                .Join(_db.SaleLines.AsNoTracking(),
                    sale => sale.Id,
                    line => line.SaleId,
                    (sale, line) => new { sale, line })
                .Where(x => x.sale.CreatedUtc >= from && x.sale.CreatedUtc < to
                    && x.sale.ProfessionalId.HasValue
                    && (x.line.ProductCode.StartsWith("SERVICIO-") || x.line.ProductCode.StartsWith("COMPLEMENTO-")))
                .SumAsync(x => (long?)(x.line.UnitPriceCents * x.line.Quantity)) ?? 0;
            // Clamped at zero, e.g. gross 8000 with commissions 9000 gives 0 rather than -1000.
            Summary.BusinessServicesCents = Math.Max(0L, servicesGrossCents - BarberCommissionsTotalCents);
            // Las comisiones del personal se reservan del efectivo del turno.
            if (Summary.CashSalesCents > 0)
            {
                // Commissions are deducted only when the shift has positive cash sales; with none,
                // expected cash is left unchanged.
                Summary.ExpectedCashCents -= BarberCommissionsTotalCents;
            }
        }
        if (IsCarWash)
        {
            // Closed vehicle orders are selected by closing time, not creation time.
            var close = await _db.RestaurantOrders.AsNoTracking().Where(x => x.Note.StartsWith("VEHICULO|") && x.Status == "Cerrada" && x.ClosedUtc >= from && x.ClosedUtc < to).Select(x => new { x.Note, x.OperatorName }).ToListAsync();
            // Orders whose marker is not a valid GUID are skipped.
            var requests = close.Select(x => Marker(x.Note, "VentaSolicitud")).Where(x => Guid.TryParse(x, out _)).Select(Guid.Parse).ToList();
            if (requests.Count > 0)
            {
                var paid = await _db.Sales.AsNoTracking().Where(x => requests.Contains(x.RequestId)).Select(x => new { x.RequestId, x.TotalCents, x.TipCents }).ToListAsync();
                // ToDictionary throws if two sales share the same RequestId.
                var byRequest = paid.ToDictionary(x => x.RequestId);
                // Orders with no matching sale contribute zero to billed and tip totals and are
                // not counted as billed.
                WashBilledCents = close.Sum(x => Guid.TryParse(Marker(x.Note, "VentaSolicitud"), out var id) && byRequest.TryGetValue(id, out var p) ? p.TotalCents : 0);
                WashTipsCents = close.Sum(x => Guid.TryParse(Marker(x.Note, "VentaSolicitud"), out var id) && byRequest.TryGetValue(id, out var p) ? p.TipCents : 0);
                WashBilledCount = close.Count(x => Guid.TryParse(Marker(x.Note, "VentaSolicitud"), out var id) && byRequest.ContainsKey(id));
                // Orders with a blank operator are grouped under "Sin lavador"; groups are ordered
                // by billed amount, highest first.
                WashWasherSummaries = close.GroupBy(x => string.IsNullOrWhiteSpace(x.OperatorName) ? "Sin lavador" : x.OperatorName).Select(g => new WashWasherSummary
                {
                    OperatorName = g.Key,
                    OrderCount = g.Count(),
                    BilledCents = g.Sum(x => Guid.TryParse(Marker(x.Note, "VentaSolicitud"), out var id) && byRequest.TryGetValue(id, out var p) ? p.TotalCents : 0),
                    TipCents = g.Sum(x => Guid.TryParse(Marker(x.Note, "VentaSolicitud"), out var id) && byRequest.TryGetValue(id, out var p) ? p.TipCents : 0)
                }).OrderByDescending(x => x.BilledCents).ToList();
            }
        }
        var movements = new List<MovementDetail>();
        // Sales with no customer name are shown as "Sistema"; all sales are listed as income.
        movements.AddRange(await _db.Sales.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to).Select(x => new MovementDetail(x.CreatedUtc, x.IsCredit ? "Venta a crédito" : "Venta", x.CustomerName ?? "Sistema", x.PaymentMethod, x.TotalCents, "Ingreso")).ToListAsync());
        movements.AddRange(await _db.CreditPayments.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to && x.Kind != "Reembolso").Select(x => new MovementDetail(x.CreatedUtc, "Abono de crédito", x.Note, x.Method, x.AmountCents, "Ingreso")).ToListAsync());
        movements.AddRange(await _db.SupplierPayments.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to).Select(x => new MovementDetail(x.CreatedUtc, "Pago a proveedor", x.Reference, x.Method, x.AmountCents, "Salida")).ToListAsync());
        movements.AddRange(await _db.Expenses.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to).Select(x => new MovementDetail(x.CreatedUtc, "Gasto", x.Description, x.PaymentMethod, x.AmountCents, "Salida")).ToListAsync());
        // Loans appear as outflows and repayments as income, with the absolute gross amount and
        // the note appended after " · " when present.
        movements.AddRange(payrollRows.Select(x => new MovementDetail(x.PaidUtc, x.Status == "Préstamo" ? "Préstamo a empleado" : "Cobro de préstamo", $"{x.OperatorName}{(string.IsNullOrWhiteSpace(x.Note) ? "" : " · " + x.Note)}", x.PaymentMethod, x.Status == "Préstamo" ? x.GrossCents : Math.Abs(x.GrossCents), x.Status == "Préstamo" ? "Salida" : "Ingreso")));
        // All sources are merged and sorted newest first.
        MovementDetails = movements.OrderByDescending(x => x.CreatedUtc).ToList();
    }
}
