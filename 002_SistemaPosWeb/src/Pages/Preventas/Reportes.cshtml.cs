/*
 * Builds a report of preventive orders created in a local date range, optionally filtered by
 * search text, status and user key, for a Razor page. OnGetAsync turns the range into UTC bounds,
 * loads the matching orders and the sales linked to them, and maps each order to a summary through
 * ToSummary. It then derives counts, money totals, per-operator and per-status groupings, and a
 * recent-orders list from those summaries.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Preventas;

public sealed class ReportesModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public DateTime? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? Hasta { get; set; }
    [BindProperty(SupportsGet = true)] public string? UserKey { get; set; }
    [BindProperty(SupportsGet = true)] public string? Estado { get; set; }
    [BindProperty(SupportsGet = true)] public string? Buscar { get; set; }

    /// <summary>
    /// With no Desde the range starts 29 days before local today, so the default span is 30 days
    /// counting today.
    /// </summary>
    public DateTime StartDate => (Desde ?? DeliveryService.LocalToday.AddDays(-29)).Date;
    public DateTime EndDate => (Hasta ?? DeliveryService.LocalToday).Date;
    public List<string> Operators { get; private set; } = [];
    public List<OperatorSummary> OperatorRows { get; private set; } = [];
    public List<StatusSummary> StatusRows { get; private set; } = [];
    public List<OrderSummary> RecentOrders { get; private set; } = [];
    public int TotalOrders { get; private set; }
    public int DeliveredOrders { get; private set; }
    public int DispatchedOrders { get; private set; }
    public long TotalCents { get; private set; }
    public long CollectedCents { get; private set; }
    public long PendingCents { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // StartDate and EndDate are local calendar days; both are converted so they can be
        // compared with the UTC CreatedUtc stamps.
        var from = DeliveryService.ToUtc(StartDate);
        // The upper bound is exclusive, so moving it to the next local midnight (in UTC, as orders
        // are stamped) keeps every order created on the Hasta day.
        var to = DeliveryService.ToUtc(EndDate.AddDays(1));
        // The operator list holds at most 100 active users, in user-name order.
        Operators = await db.Operators.AsNoTracking().Where(x => db.EmployeeProfiles.Any(p => p.OperatorId == x.Id && p.Active)).OrderBy(x => x.Username).Select(x => x.Username).Take(100).ToListAsync();

        // PreventiveSearch narrows the date-bounded query further by the Buscar text and the
        // Estado value.
        var query = PreventiveSearch.Apply(db.PreventiveOrders.AsNoTracking().Where(x => x.CreatedUtc >= from && x.CreatedUtc < to), Buscar, Estado);
        // The key is trimmed before comparison, so surrounding spaces in the query string still
        // match.
        if (!string.IsNullOrWhiteSpace(UserKey)) query = query.Where(x => x.UserKey == UserKey.Trim());
        var orders = await query.ToListAsync();
        // Only orders that link to a sale contribute, and duplicates are removed so each sale is
        // fetched once.
        var saleIds = orders.Where(x => x.SaleId.HasValue).Select(x => x.SaleId!.Value).Distinct().ToArray();
        var sales = await db.Sales.AsNoTracking().Where(x => saleIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
        // A linked sale missing from the dictionary yields null, and the summary then falls back
        // to the order's own total.
        var rows = orders.Select(x => ToSummary(x, x.SaleId.HasValue ? sales.GetValueOrDefault(x.SaleId.Value) : null)).ToList();

        TotalOrders = rows.Count;
        DeliveredOrders = rows.Count(x => x.Status == "Entregado");
        DispatchedOrders = rows.Count(x => x.Status == "Despachado");
        TotalCents = rows.Sum(x => x.TotalCents);
        CollectedCents = rows.Sum(x => x.CollectedCents);
        PendingCents = rows.Sum(x => x.BalanceCents);

        // Operator here is the order's UserKey, and groups are ranked by total value, largest
        // first.
        OperatorRows = rows.GroupBy(x => x.Operator).Select(g => new OperatorSummary(g.Key, g.Count(), g.Count(x => x.Status == "Entregado"), g.Sum(x => x.TotalCents), g.Sum(x => x.CollectedCents), g.Sum(x => x.BalanceCents))).OrderByDescending(x => x.TotalCents).ToList();
        StatusRows = rows.GroupBy(x => x.Status).Select(g => new StatusSummary(g.Key, g.Count(), g.Sum(x => x.TotalCents))).OrderByDescending(x => x.Count).ToList();
        // The list keeps only the 80 newest rows, while every count and sum above covers all rows.
        RecentOrders = rows.OrderByDescending(x => x.CreatedUtc).Take(80).ToList();
        return Page();
    }

    private static OrderSummary ToSummary(PreventiveOrder order, Sale? sale)
    {
        // Returns are netted out and the result is floored at zero; a sale of 10000 with 2500
        // returned counts as 7500.
        var total = sale is null ? order.TotalCents : Math.Max(0, sale.TotalCents - sale.ReturnedCents);
        var collected = sale is null ? 0 : Math.Max(0, sale.ReceivedCents);
        // Without a sale nothing is collected, so the whole total is pending; with a sale the
        // sale's credit balance is used instead.
        var balance = sale is null ? total : Math.Max(0, sale.CreditBalanceCents);
        return new OrderSummary(order.Id, order.CreatedUtc, order.CustomerName, order.UserKey, order.Status, total, collected, balance);
    }

    public sealed record OperatorSummary(string Name, int Orders, int Delivered, long TotalCents, long CollectedCents, long BalanceCents);
    public sealed record StatusSummary(string Status, int Count, long TotalCents);
    public sealed record OrderSummary(int Id, DateTime CreatedUtc, string Customer, string Operator, string Status, long TotalCents, long CollectedCents, long BalanceCents);
}
