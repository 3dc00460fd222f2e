/*
 * Builds a read-only purchasing snapshot for a mobile user who passes the "compras" check:
 * low-stock products, supplier balances from unpaid goods receipts, the latest payments and
 * purchase orders, and summary totals. One unpaid-receipt query is defined once and reused for the
 * aging list and both balance sums. Every query is untracked, and all results return as one
 * anonymous object.
 */
using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    /// <summary>Purchasing overview (read-only): low stock, payables aging, recent payments, recent purchases.</summary>
    public async Task<object> Purchases(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        // A missing or non-numeric value falls back to 5, and parsed values are clamped, so "0"
        // becomes 1.
        var threshold = int.TryParse((string?)query["stock_threshold"], out var t0) ? Math.Clamp(t0, 1, 100000) : 5;
        // The list is capped at 100 rows, so low_stock_count never exceeds 100.
        var lowStock = await db.Products.AsNoTracking()
            .Where(x => x.Active && x.TrackStock && x.Stock <= threshold)
            .OrderBy(x => x.Stock).ThenBy(x => x.Name).Take(100)
            .Select(x => new { id = x.Id, name = x.Name, code = x.Code, stock = x.Stock, threshold })
            .ToListAsync();
        var today = SistemaPos.Web.Services.PurchasingService.Today;
        // Only a query definition; the aging list and each sum below run their own database query
        // from it.
        var openReceipts = db.GoodsReceipts.AsNoTracking().Where(x => x.TotalCents > x.PaidCents);
        // Groups by the supplier id and name pair, largest outstanding balance first.
        var aging = await openReceipts
            .GroupBy(x => new { x.Order.SupplierId, x.Order.SupplierName })
            .Select(g => new
            {
                supplier_id = g.Key.SupplierId,
                supplier = g.Key.SupplierName,
                balance_cents = g.Sum(x => x.TotalCents - x.PaidCents),
                receipts = g.Count()
            })
            .OrderByDescending(x => x.balance_cents).Take(100).ToListAsync();
        var recentPayments = await db.SupplierPayments.AsNoTracking()
            .OrderByDescending(x => x.CreatedUtc).Take(30)
            .Select(x => new
            {
                supplier = x.Receipt.Order.SupplierName,
                amount_cents = x.AmountCents,
                method = x.Method,
                created_at = Utc(x.CreatedUtc)
            }).ToListAsync();
        var purchases = await db.PurchaseOrders.AsNoTracking()
            .OrderByDescending(x => x.CreatedUtc).Take(30)
            .Select(x => new
            {
                id = x.Id,
                supplier = x.SupplierName,
                total_cents = x.TotalCents,
                received_cents = x.ReceivedCents,
                paid_cents = x.PaidCents,
                created_at = Utc(x.CreatedUtc),
                fully_received = x.FullyReceived
            }).ToListAsync();
        // The nullable cast makes a sum over no open receipts come back as null, which becomes 0.
        var balanceCents = await openReceipts.SumAsync(x => (long?)(x.TotalCents - x.PaidCents)) ?? 0L;
        // Strict comparison: a receipt due today is not yet overdue.
        var overdueCents = await openReceipts.Where(x => x.DueDate < today).SumAsync(x => (long?)(x.TotalCents - x.PaidCents)) ?? 0L;
        var openPurchaseCount = await db.PurchaseOrders.AsNoTracking().CountAsync(x => !x.FullyReceived);
        return new
        {
            low_stock = lowStock,
            aging = aging,
            recent_payments = recentPayments,
            purchases = purchases,
            summary = new
            {
                balance_cents = balanceCents,
                overdue_cents = overdueCents,
                open_purchases = openPurchaseCount,
                low_stock_count = lowStock.Count
            },
            alerts = new
            {
                low_stock = lowStock.Count,
                overdue_suppliers = overdueCents > 0L ? aging.Count : 0
            }
        };
    }
}
