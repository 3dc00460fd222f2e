/*
 * Lists warranty cases with their products. It filters by an optional search term, source and
 * state taken from the query string, then sorts and loads the rows through TableState.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Garantias;

public class IndexModel : PageModel
{
    private readonly PosDbContext _db;

    public IndexModel(PosDbContext db)
    {
        _db = db;
        Cases = new List<WarrantyCase>();
    }

    /// <summary>
    /// These bind from the query string on GET, so filters and search terms survive in links.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Source { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Status { get; set; }

    public List<WarrantyCase> Cases { get; set; }
    public TableState Table { get; set; } = null!;

    public async Task OnGetAsync()
    {
        Table = new TableState(Request, "date", ["date", "product", "party", "source", "quantity", "state"], true);
        IQueryable<WarrantyCase> query = _db.WarrantyCases.AsNoTracking().Include(x => x.Product).AsQueryable();
        if (!string.IsNullOrWhiteSpace(Search))
        {
            // Both sides are upper-cased so the match ignores case. For example, "  abc " becomes
            // "ABC" and matches a product code "x-abc-1". The term is matched against product
            // name, product code, party name and reference.
            var term = Search.Trim().ToUpperInvariant();
            query = query.Where(x =>
                x.Product.Name.ToUpper().Contains(term) ||
                x.Product.Code.ToUpper().Contains(term) ||
                x.PartyName.ToUpper().Contains(term) ||
                x.Reference.ToUpper().Contains(term));
        }
        // Values outside the listed sources or states are ignored rather than matching nothing, so
        // an unknown filter shows all cases.
        if (Source is "Cliente" or "Proveedor") query = query.Where(x => x.Source == Source);
        if (Status is "Pendiente" or "Repuesta" or "Cerrada" or "Validada" or "Rechazada" or "Reintegrada") query = query.Where(x => x.State == Status);
        // Unrecognised sort keys order by creation time, and Id breaks ties so rows keep a stable
        // order.
        var ordered = Table.Sort switch
        {
            "product" => Table.Order(query, x => x.Product.Name),
            "party" => Table.Order(query, x => x.PartyName),
            "source" => Table.Order(query, x => x.Source),
            "quantity" => Table.Order(query, x => x.Quantity),
            "state" => Table.Order(query, x => x.State),
            _ => Table.Order(query, x => x.CreatedUtc)
        };
        Cases = await Table.LoadAsync(query, ordered.ThenBy(x => x.Id));
    }
}
