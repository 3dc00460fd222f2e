/*
 * Lists sales a page at a time through TableState, sorted by the requested column.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Ventas;

public class IndexModel(PosDbContext db) : PageModel
{
    public List<Sale> Sales { get; set; } = [];
    public TableState Table { get; private set; } = null!;

    public async Task OnGetAsync()
    {
        // The default sort is date, and the allowed sort keys are the five listed.
        Table = new(Request, "date", ["id", "date", "payment", "total", "refund"], true);
        var q = db.Sales.AsNoTracking();
        // Each key maps to one column, and any other value, including date, sorts by CreatedUtc.
        var ordered = Table.Sort switch
        {
            "id" => Table.Order(q, s => s.Id),
            "payment" => Table.Order(q, s => s.PaymentMethod),
            "total" => Table.Order(q, s => s.TotalCents),
            "refund" => Table.Order(q, s => s.ReturnedCents),
            _ => Table.Order(q, s => s.CreatedUtc)
        };
        // Desempate determinista por Id.
        Sales = await Table.LoadAsync(q, ordered.ThenBy(s => s.Id));
    }
}
