/*
 * Lists credit purchase orders, filtered by supplier, date range, a search term and a payment
 * status. The page totals paid, received-but-unpaid and unreceived amounts over the whole filtered
 * set. Only after that does it add receipts, sort and load the rows through TableState.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.CreditosProveedores;

public class IndexModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public string? Status { get; set; }
    [BindProperty(SupportsGet = true)] public int? SupplierId { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? DateFrom { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? DateTo { get; set; }
    public List<Supplier> Suppliers { get; set; } = [];
    public List<PurchaseOrder> Orders { get; set; } = [];
    public TableState Table { get; set; } = null!;
    public long PaidCents { get; set; }
    public long BalanceCents { get; set; }
    public long UnreceivedCents { get; set; }

    public async Task OnGetAsync()
    {
        // "pending" is rewritten to "unpaid". Its ModelState entry is removed so the rendered
        // filter shows the new value rather than the bound one. Because of this rewrite, the
        // "pending" test further down never sees that value.
        if (Status == "pending")
        {
            Status = "unpaid";
            ModelState.Remove(nameof(Status));
        }
        Table = new TableState(Request, "id", ["id", "supplier", "total", "paid", "balance", "remaining", "due"]);
        var query = PurchasingService.CreditOrders(db.PurchaseOrders.AsNoTracking());
        Suppliers = await db.Suppliers.AsNoTracking().OrderBy(x => x.Name).ToListAsync();
        query = SupplierOrderFilters.Apply(query, SupplierId, DateFrom, DateTo, ModelState);
        var today = PurchasingService.Today;
        if (!string.IsNullOrWhiteSpace(Search))
        {
            // The term is trimmed and uppercased. It then matches supplier names without regard to
            // case, or an order id exactly. For example, " 42 " becomes "42" and finds order 42.
            var term = Search.Trim().ToUpperInvariant();
            query = query.Where(x => x.SupplierName.ToUpper().Contains(term) || x.Id.ToString() == term);
        }
        // A Status value not listed here applies no status filter.
        if (Status is "pending" or "unpaid") query = query.Where(x => x.TotalCents > x.PaidCents);
        if (Status == "partial") query = query.Where(x => x.PaidCents > 0 && x.PaidCents < x.TotalCents);
        if (Status == "paid") query = query.Where(x => x.TotalCents == x.PaidCents);
        // Overdue means at least one receipt is still not fully paid and its due date is before
        // today.
        if (Status == "overdue") query = query.Where(x => x.Receipts.Any(r => r.PaidCents < r.TotalCents && r.DueDate < today));
        // The nullable casts make an empty result sum to 0 instead of failing. For an order with
        // total 1000, received 600 and paid 200, the balance is 400 and the unreceived amount is
        // 400.
        PaidCents = await query.SumAsync(x => (long?)x.PaidCents) ?? 0;
        BalanceCents = await query.SumAsync(x => (long?)(x.ReceivedCents - x.PaidCents)) ?? 0;
        UnreceivedCents = await query.SumAsync(x => (long?)(x.TotalCents - x.ReceivedCents)) ?? 0;
        // Receipts are included only after the totals, which do not need them.
        query = query.Include(x => x.Receipts);
        var ordered = (Table.Sort switch
        {
            "supplier" => Table.Order(query, x => x.SupplierName),
            "total" => Table.Order(query, x => x.TotalCents),
            "paid" => Table.Order(query, x => x.PaidCents),
            "balance" => Table.Order(query, x => x.ReceivedCents - x.PaidCents),
            "remaining" => Table.Order(query, x => x.TotalCents - x.PaidCents),
            "due" => Table.Order(query, x => x.Receipts.Where(r => r.PaidCents < r.TotalCents).Min(r => (DateTime?)r.DueDate)),
            _ => Table.Order(query, x => x.Id)
        }).ThenBy(x => x.Id);
        Orders = await Table.LoadAsync(query, ordered);
    }
}
