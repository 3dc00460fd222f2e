using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Services;

public sealed partial class PreorderDayClose
{
  /// <summary>
  /// The local day of one seller: the credit payments received and the refunds paid on the
  /// seller's orders that day, each marked with the settlement that already holds it, the day's
  /// orders, deliveries and returns, and the seller's open orders and balance as they stand now.
  /// The revision changes whenever a movement appears or is settled.
  /// </summary>
  public async Task<PreorderDaySummary> Summary(DateTime day, string userKey)
  {
    ValidateDay(day);
    var start = DeliveryService.ToUtc(day.Date);
    var end = DeliveryService.ToUtc(day.Date.AddDays(1));
    var orders = await db.PreventiveOrders.AsNoTracking().Where(o => o.UserKey == userKey).ToListAsync();
    var ids = orders.Select(o => o.Id).ToArray();
    var saleIds = orders.Where(o => o.SaleId.HasValue).Select(o => o.SaleId!.Value).ToArray();
    var balance = await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id)).SumAsync(s => (long?)s.CreditBalanceCents) ?? 0;
    var payments = await db.CreditPayments.AsNoTracking()
        .Where(p => saleIds.Contains(p.SaleId) && p.AmountCents > 0 && p.CreatedUtc >= start && p.CreatedUtc < end).ToListAsync();
    var refunds = await db.PreorderRefunds.AsNoTracking()
        .Where(r => ids.Contains(r.OrderId) && r.CreatedUtc >= start && r.CreatedUtc < end).ToListAsync();
    var expenseIds = refunds.Select(r => r.ExpenseId).ToArray();
    // A refund counts as cash when its expense was paid in cash.
    var cashRefunds = await db.Expenses.AsNoTracking()
        .Where(e => expenseIds.Contains(e.Id) && e.PaymentMethod == "Efectivo").Select(e => e.Id).ToListAsync();
    var keys = payments.Select(p => $"credit-{p.Id}").Concat(refunds.Select(r => $"refund-{r.Id}")).ToArray();
    var settled = await db.PreorderSettlementSources.AsNoTracking().Where(s => keys.Contains(s.SourceKey))
        .ToDictionaryAsync(s => s.SourceKey, s => (Guid?)s.SettlementId);
    var movements = payments.Select(p =>
        {
          var order = orders.First(o => o.SaleId == p.SaleId);
          return new PreorderDayMovement($"credit-{p.Id}", order.Id, order.CustomerName ?? "", p.Method, p.AmountCents,
              p.Kind == "Efectivo", false, p.CreatedUtc, settled.GetValueOrDefault($"credit-{p.Id}"), PaymentId: p.Id);
        })
        .Concat(refunds.Select(r => new PreorderDayMovement($"refund-{r.Id}", r.OrderId,
            orders.First(o => o.Id == r.OrderId).CustomerName ?? "", r.Method, r.AmountCents,
            cashRefunds.Contains(r.ExpenseId), true, r.CreatedUtc, settled.GetValueOrDefault($"refund-{r.Id}"), RefundId: r.Id)))
        .OrderBy(m => m.CreatedUtc).ToList();
    var returns = await db.PreorderReturns.AsNoTracking()
        .Where(r => ids.Contains(r.OrderId) && r.CreatedUtc >= start && r.CreatedUtc < end).ToListAsync();
    var deliveries = await db.PreorderEvents.AsNoTracking().CountAsync(e => ids.Contains(e.OrderId)
        && (e.Kind == "Entrega parcial" || e.Kind == "Entrega completada" || e.Kind == "Entregado")
        && e.CreatedUtc >= start && e.CreatedUtc < end);
    var history = await db.PreorderSettlements.AsNoTracking().Where(s => s.UserKey == userKey && s.Day == day.Date)
        .OrderByDescending(s => s.CreatedUtc).ToListAsync();
    var revision = Hash(movements.Select(m => new { m.Key, m.AmountCents, m.SettlementId }))[..16];
    return new PreorderDaySummary(day.Date, userKey, revision,
        orders.Count(o => o.CreatedUtc >= start && o.CreatedUtc < end), deliveries, returns.Count,
        returns.Sum(r => r.TotalCents), orders.Count(o => o.Status is not ("Entregado" or "Devuelto" or "Cancelado")),
        balance, movements, history);
  }
}
