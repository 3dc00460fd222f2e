/*
 * Gathers supplier debts and recent supplier payments for a mobile dashboard as anonymous rows
 * with snake_case keys, then derives total and overdue balances from the loaded debts.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;
public sealed partial class MobileCommerce
{
    public async Task<object?> DashboardThirdPass(MobileUser user)
    {
        user.Require("compras");
        // Keeps receipts with a balance above zero, soonest due first, capped at 200.
        var debts = await db.GoodsReceipts.AsNoTracking().Where(x => x.TotalCents > x.PaidCents).OrderBy(x => x.DueDate).ThenByDescending(x => x.CreatedUtc).Take(200).Select(x => new { id = x.Id, order_id = x.PurchaseOrderId, supplier = x.Order.SupplierName, created_at = Utc(x.CreatedUtc), due_date = x.DueDate, total_cents = x.TotalCents, paid_cents = x.PaidCents, balance_cents = x.TotalCents - x.PaidCents, version = x.Version, reference = x.Reference }).ToListAsync();
        var payments = await db.SupplierPayments.AsNoTracking().OrderByDescending(x => x.CreatedUtc).Take(200).Select(x => new { id = x.Id, receipt_id = x.GoodsReceiptId, supplier = x.Receipt.Order.SupplierName, created_at = Utc(x.CreatedUtc), amount_cents = x.AmountCents, method = x.Method, reference = x.Reference, actor = x.Actor }).ToListAsync();
        // Totals cover only the loaded rows; a debt due yesterday counts as overdue, one due today
        // does not.
        return new { debts, payments, debt_cents = debts.Sum(x => x.balance_cents), overdue_cents = debts.Where(x => x.due_date.Date < PurchasingService.Today).Sum(x => x.balance_cents) };
    }
}
