/*
 * Lists purchase orders with an optional text search, a status filter and sortable columns. The
 * query is built step by step as an IQueryable, so the filters and the sort run in the database.
 * TableState gets the request, "date" as the default key and the allowed sort keys. Its Sort value
 * picks the ordering expression.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Pedidos;

public class IndexModel : PageModel
{
    private readonly PosDbContext _db;

    public IndexModel(PosDbContext db)
    {
        _db = db;
    }

    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Status { get; set; }

    public List<PurchaseOrder> Orders { get; set; } = [];
    public TableState Table { get; set; } = null!;

    public async Task OnGetAsync()
    {
        Table = new TableState(Request, "date", new[] { "id", "date", "supplier", "total", "received", "balance", "status" }, true);
        IQueryable<PurchaseOrder> query = _db.PurchaseOrders.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(Search))
        {
            // Both sides are upper-cased, so the supplier match ignores case. A term such as "42"
            // also matches order 42 exactly through the text of its id.
            var term = Search.Trim().ToUpper();
            query = query.Where(x => x.SupplierName.ToUpper().Contains(term) || x.Id.ToString() == term);
        }
        // Any Status other than "pending" or "received", null included, leaves the query
        // unfiltered.
        if (Status == "pending")
        {
            query = query.Where(x => !x.FullyReceived);
        }

        if (Status == "received")
        {
            query = query.Where(x => x.FullyReceived);
        }

        // "date" and any unknown key fall through to CreatedUtc. "balance" sorts on received minus
        // paid cents; for example, 50000 received and 20000 paid gives 30000.
        IOrderedQueryable<PurchaseOrder> ordered = Table.Sort switch
        {
            "id" => Table.Order(query, x => x.Id),
            "supplier" => Table.Order(query, x => x.SupplierName),
            "total" => Table.Order(query, x => x.TotalCents),
            "received" => Table.Order(query, x => x.ReceivedCents),
            "balance" => Table.Order(query, x => x.ReceivedCents - x.PaidCents),
            "status" => Table.Order(query, x => x.FullyReceived),
            _ => Table.Order(query, x => x.CreatedUtc)
        };
        // ThenBy(Id) breaks ties so rows with equal sort values keep a fixed order. LoadAsync
        // receives both the filtered query and the ordered query.
        Orders = await Table.LoadAsync(query, ordered.ThenBy(x => x.Id));
    }
}
