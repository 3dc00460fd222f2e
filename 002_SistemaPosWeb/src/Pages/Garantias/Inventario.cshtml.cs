/*
 * Lists warranty cases whose source is "Cliente", filtered by search text, inventory mode and
 * validation status from the query string. A TableState built from the request picks the sort key,
 * orders the query and loads the rows. HeldUnits is summed from the same filtered query before
 * sorting.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Garantias;

public class InventarioModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    /// <summary>
    /// Only "held" and "released" filter by inventory state; any other value shows both.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string Mode { get; set; } = "held";
    [BindProperty(SupportsGet = true)] public string? Status { get; set; }

    public List<WarrantyCase> Cases { get; set; } = new();
    public TableState Table { get; set; } = null!;
    public long HeldUnits { get; set; }

    public async Task OnGetAsync()
    {
        Table = new TableState(Request, "date", new[] { "date", "product", "customer", "quantity", "validation", "inventory" }, true);
        var query = db.WarrantyCases.AsNoTracking()
            .Include(x => x.Product)
            .Where(x => x.Source == "Cliente");

        if (!string.IsNullOrWhiteSpace(Search))
        {
            // Trimming, and uppercasing both the term and the columns, makes the match
            // case-insensitive.
            var term = Search.Trim().ToUpperInvariant();
            query = query.Where(x => x.Product.Name.ToUpper().Contains(term) ||
                x.Product.Code.ToUpper().Contains(term) ||
                x.PartyName.ToUpper().Contains(term) ||
                x.Reference.ToUpper().Contains(term));
        }

        if (Mode == "held") query = query.Where(x => x.InventoryState == "En garantía");
        if (Mode == "released") query = query.Where(x => x.InventoryState != "En garantía");
        // Any other Status value is ignored, so no validation filter applies.
        if (Status is "Pendiente" or "Aprobada" or "Rechazada")
            query = query.Where(x => x.ValidationState == Status);

        // The nullable cast makes an empty set sum to null, so it becomes 0. In "released" mode
        // this total is always 0.
        HeldUnits = await query.Where(x => x.InventoryState == "En garantía").SumAsync(x => (long?)x.Quantity) ?? 0;
        // Unknown sort keys fall back to CreatedUtc. ThenBy on Id gives a fixed order when keys
        // are equal.
        var ordered = (Table.Sort switch
        {
            "product" => Table.Order(query, x => x.Product.Name),
            "customer" => Table.Order(query, x => x.PartyName),
            "quantity" => Table.Order(query, x => x.Quantity),
            "validation" => Table.Order(query, x => x.ValidationState),
            "inventory" => Table.Order(query, x => x.InventoryState),
            _ => Table.Order(query, x => x.CreatedUtc)
        }).ThenBy(x => x.Id);
        Cases = await Table.LoadAsync(query, ordered);
    }
}
