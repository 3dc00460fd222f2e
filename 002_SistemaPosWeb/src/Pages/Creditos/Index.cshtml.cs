/*
 * Lists credit sales, filtered by status and search text, each with its payment records, and
 * handles three POST actions: paying, refinancing and cancelling. Every action reloads the tracked
 * sale, refuses credits already "Anulada" or "Pagada", changes the balance or status, adds a
 * CreditPayment row as a history entry, saves once, and redirects with a toast message in
 * TempData. Failed validation goes through Error, which redirects back to the list instead of
 * rendering the page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Creditos;

public sealed class IndexModel : PageModel
{
    private readonly PosDbContext _db;

    public IndexModel(PosDbContext db)
    {
        _db = db;
        Credits = new List<Sale>();
        PaymentHistory = new Dictionary<int, List<CreditPayment>>();
        Status = "activos";
        Search = "";
    }

    public List<Sale> Credits { get; private set; }
    public Dictionary<int, List<CreditPayment>> PaymentHistory { get; private set; }
    public string Status { get; private set; }
    public string Search { get; private set; }

    public async Task OnGetAsync(string? status, string? search)
    {
        // Any other value, including null, falls back to "activos", which shows every credit that
        // is neither cancelled nor paid.
        Status = status is "anulados" or "todos" ? status : "activos";
        // Trims the text and keeps at most 80 characters; a null search yields an empty string, so
        // no filter is applied.
        Search = (search ?? "").Trim().Substring(0, Math.Min(80, search?.Trim().Length ?? 0));

        var query = _db.Sales.AsNoTracking().Where(x => x.IsCredit);
        query = Status switch
        {
            "anulados" => query.Where(x => x.CreditStatus == "Anulada"),
            "todos" => query,
            _ => query.Where(x => x.CreditStatus != "Anulada" && x.CreditStatus != "Pagada")
        };
        if (!string.IsNullOrWhiteSpace(Search))
        {
            // Matches the sale id as text, the stored customer name, or the document number of the
            // linked customer record.
            query = query.Where(x =>
                x.Id.ToString().Contains(Search) ||
                x.CustomerName.Contains(Search) ||
                _db.Customers.Any(c => c.Id == x.CustomerId && c.Document.Contains(Search)));
        }

        // Credits with no due date sort by their creation date instead.
        Credits = await query.OrderBy(x => x.CreditDueUtc ?? x.CreatedUtc).ToListAsync();
        var ids = Credits.Select(x => x.Id).ToArray();
        var payments = await _db.CreditPayments.AsNoTracking().Where(x => ids.Contains(x.SaleId))
            .OrderByDescending(x => x.CreatedUtc).ToListAsync();
        // Sales with no payments get no key, so lookups must handle a missing entry.
        PaymentHistory = payments.GroupBy(x => x.SaleId).ToDictionary(x => x.Key, x => x.ToList());
    }

    public async Task<IActionResult> OnPostPayAsync(int id, decimal amount, string? method, string? note)
    {
        var sale = await _db.Sales.SingleOrDefaultAsync(x => x.Id == id && x.IsCredit);
        if (sale is null) return NotFound();
        if (sale.CreditStatus is "Anulada" or "Pagada")
            return Error("Este crédito ya no tiene saldo disponible.");

        // The rounding check rejects more than two decimals, so the multiplication below is exact.
        // For example, 12.345 fails and 12.34 passes.
        if (amount <= 0 || amount > 1000000000 || decimal.Round(amount, 2) != amount)
            return Error("Ingresa un valor de cobro válido.");

        // 12.34 becomes 1234 cents. The 1,000,000,000 cap keeps this at or below 100,000,000,000,
        // well inside a long.
        var cents = (long)(amount * 100);
        // Overpaying is refused. With a balance of 5000 cents, a payment of 50.00 is accepted and
        // 50.01 is not.
        if (cents <= 0 || cents > sale.CreditBalanceCents)
            return Error("El cobro no puede superar el saldo pendiente.");

        sale.CreditBalanceCents -= cents;
        sale.ReceivedCents += cents;
        // A payment that leaves any balance sets "Pendiente", even on a credit that was
        // "Refinanciada". An exact payoff sets "Pagada" and records the entry as "Liquidación".
        sale.CreditStatus = sale.CreditBalanceCents == 0 ? "Pagada" : "Pendiente";
        // Given a fresh value on every change to the sale.
        sale.Version = Guid.NewGuid();
        _db.CreditPayments.Add(new CreditPayment
        {
            TenantId = _db.CurrentTenantId,
            SaleId = sale.Id,
            AmountCents = cents,
            Method = string.IsNullOrWhiteSpace(method) ? "Efectivo" : method.Trim()[..Math.Min(60, method.Trim().Length)],
            Kind = sale.CreditBalanceCents == 0 ? "Liquidación" : "Abono",
            Note = (note ?? "").Trim()[..Math.Min(250, (note ?? "").Trim().Length)],
            Actor = User.Identity?.Name ?? "Sistema"
        });
        await _db.SaveChangesAsync();

        TempData["ToastSuccess"] = sale.CreditBalanceCents == 0
            ? "Crédito liquidado correctamente."
            : "Abono registrado correctamente.";
        return RedirectToPage(new { status = "activos" });
    }

    public async Task<IActionResult> OnPostRefinanceAsync(int id, DateTime? dueDate, int installments)
    {
        var sale = await _db.Sales.SingleOrDefaultAsync(x => x.Id == id && x.IsCredit);
        if (sale is null) return NotFound();
        if (sale.CreditStatus is "Anulada" or "Pagada")
            return Error("Solo puedes refinanciar créditos activos.");
        // Today's date, compared against the UTC date, is accepted. Earlier dates, and instalment
        // counts outside 1 to 120, are rejected.
        if (!dueDate.HasValue || dueDate.Value.Date < DateTime.UtcNow.Date ||
            installments < 1 || installments > 120)
            return Error("Indica una fecha futura y entre 1 y 120 cuotas.");

        // Drops the time of day and stamps the date as UTC without converting it.
        sale.CreditDueUtc = DateTime.SpecifyKind(dueDate.Value.Date, DateTimeKind.Utc);
        sale.CreditInstallments = installments;
        sale.CreditStatus = "Refinanciada";
        sale.Version = Guid.NewGuid();
        _db.CreditPayments.Add(new CreditPayment
        {
            TenantId = _db.CurrentTenantId,
            SaleId = sale.Id,
            AmountCents = 0,
            Method = "",
            Kind = "Refinanciación",
            Note = $"{installments} cuota(s), vence {sale.CreditDueUtc:yyyy-MM-dd}",
            Actor = User.Identity?.Name ?? "Sistema"
        });
        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Crédito refinanciado correctamente.";
        return RedirectToPage(new { status = "activos" });
    }

    public async Task<IActionResult> OnPostCancelAsync(int id, string? note)
    {
        var sale = await _db.Sales.SingleOrDefaultAsync(x => x.Id == id && x.IsCredit);
        if (sale is null) return NotFound();
        if (sale.CreditStatus is "Anulada" or "Pagada")
            return Error("Este crédito ya está cerrado.");

        sale.CreditStatus = "Anulada";
        // Only the outstanding balance is cleared. ReceivedCents keeps what was already collected.
        sale.CreditBalanceCents = 0;
        sale.Version = Guid.NewGuid();
        _db.CreditPayments.Add(new CreditPayment
        {
            TenantId = _db.CurrentTenantId,
            SaleId = sale.Id,
            AmountCents = 0,
            Method = "",
            Kind = "Anulación",
            Note = (note ?? "Crédito anulado").Trim()[..Math.Min(250, (note ?? "Crédito anulado").Trim().Length)],
            Actor = User.Identity?.Name ?? "Sistema"
        });
        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Crédito anulado.";
        return RedirectToPage(new { status = "activos" });
    }

    /// <summary>
    /// POST handlers never run OnGetAsync, so Status and Search still hold their constructor values
    /// here. The redirect therefore lands on "activos" with no search text.
    /// </summary>
    private IActionResult Error(string message)
    {
        TempData["ToastError"] = message;
        return RedirectToPage(new { status = Status, search = Search });
    }
}
