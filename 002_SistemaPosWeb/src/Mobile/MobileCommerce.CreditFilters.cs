/*
 * Serves the mobile credit-sale screens: a filtered list of credit sales, and one credit sale with
 * its payment history. Both methods first require the "ventas" permission and read without change
 * tracking. Totals are reported net, as the original total minus returned cents, next to the
 * stored balance and status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    public async Task<object> CreditDetailAsync(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");
        // A missing or non-numeric sale_id becomes 0 and is looked up like any other id; a sale
        // that is absent or not on credit raises a 404 error.
        var saleId = int.TryParse((string?)query["sale_id"], out var parsed) ? parsed : 0;
        var sale = await _db.Sales.AsNoTracking().SingleOrDefaultAsync(x => x.Id == saleId && x.IsCredit)
            ?? throw new MobileError(404, "credit_not_found", "Crédito no encontrado.");
        // Payments come newest first and are not limited in number.
        var payments = await _db.CreditPayments.AsNoTracking()
            .Where(x => x.SaleId == sale.Id)
            .OrderByDescending(x => x.CreatedUtc)
            .Select(x => new { amount_cents = x.AmountCents, method = x.Method, kind = x.Kind, note = x.Note, created_at = Utc(x.CreatedUtc), actor = x.Actor })
            .ToListAsync();
        return new { id = sale.Id, customer = sale.CustomerName ?? "Sin cliente", total_cents = sale.TotalCents - sale.ReturnedCents, original_total_cents = sale.TotalCents, returned_cents = sale.ReturnedCents, balance_cents = sale.CreditBalanceCents, status = sale.CreditStatus, payments };
    }

    public async Task<object> CreditsAsync(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");
        var status = query["status"].ToString().Trim().ToLowerInvariant();
        var search = query["search"].ToString().Trim();
        var credits = _db.Sales.AsNoTracking().Where(x => x.IsCredit);
        // An empty status means active credits. An unrecognised keyword adds no status filter, so
        // voided and paid credits are listed too. "vencidos" means due before now; "proximos"
        // means due within the next 7 days, so a credit due in 3 days appears only there.
        if (status is "activos" or "pendientes" or "")
            credits = credits.Where(x => x.CreditStatus != "Anulada" && x.CreditStatus != "Pagada");
        else if (status is "pagadas" or "pagados")
            credits = credits.Where(x => x.CreditStatus == "Pagada");
        else if (status is "vencidos" or "vencidas")
            credits = credits.Where(x => x.CreditStatus != "Anulada" && x.CreditStatus != "Pagada" && x.CreditDueUtc.HasValue && x.CreditDueUtc < DateTime.UtcNow);
        else if (status is "proximos" or "proximas")
            credits = credits.Where(x => x.CreditStatus != "Anulada" && x.CreditStatus != "Pagada" && x.CreditDueUtc.HasValue && x.CreditDueUtc >= DateTime.UtcNow && x.CreditDueUtc <= DateTime.UtcNow.AddDays(7));
        // Search matches part of the customer name or the id digits, so "12" matches sales 112 and
        // 1205.
        if (search.Length > 0)
            credits = credits.Where(x => (x.CustomerName ?? "").Contains(search) || x.Id.ToString().Contains(search));
        var rows = await credits
            .OrderByDescending(x => x.CreatedUtc)
            .Take(100)
            .Select(x => new { id = x.Id, customer = x.CustomerName ?? "Sin cliente", created_at = Utc(x.CreatedUtc), total_cents = x.TotalCents - x.ReturnedCents, original_total_cents = x.TotalCents, returned_cents = x.ReturnedCents, balance_cents = x.CreditBalanceCents, status = x.CreditStatus, due_at = x.CreditDueUtc.HasValue ? Utc(x.CreditDueUtc.Value) : null, installments = x.CreditInstallments })
            .ToListAsync();
        // The summary covers only the returned rows, so its count and balance stop at 100 credits.
        return new { items = rows, summary = new { count = rows.Count, balance_cents = rows.Sum(x => x.balance_cents) } };
    }
}
