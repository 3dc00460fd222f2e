/*
 * Builds the inventory listing. It reads the category list, narrows products by the optional
 * category and computes the three summary counts on that set. It then applies the text search and
 * the mode filter, sorts, and loads the rows through TableState. Because the counts are taken
 * before search and mode are applied, they describe the whole chosen category, not just the rows
 * shown.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Inventario;

public class IndexModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public int? CategoryId { get; set; }
    public List<Category> Categories { get; set; } = [];
    [BindProperty(SupportsGet = true)] public string Mode { get; set; } = "all";

    public List<Product> Products { get; set; } = [];
    public int Controlled { get; set; }
    public int WithoutStock { get; set; }
    public int Low { get; set; }
    public TableState Table { get; private set; } = default!;

    public async Task OnGetAsync()
    {
        Table = new TableState(Request, "name", ["name", "category", "control", "stock"]);
        Categories = await db.Categories.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
        var baseQuery = db.Products.AsNoTracking().Include(p => p.CategoryRecord);
        var query = baseQuery.AsQueryable();
        // A CategoryId of 0 selects products with no category, while null applies no category
        // filter at all.
        if (CategoryId == 0)
        {
            query = query.Where(p => p.CategoryId == null);
        }
        else if (CategoryId is not null)
        {
            query = query.Where(p => p.CategoryId == CategoryId);
        }
        // Grouping every row under one constant key lets the three counts run as a single
        // aggregate query. With no matching products there is no group and stats is null, so each
        // count falls back to 0.
        var stats = await query
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Controlled = g.Count(p => p.TrackStock),
                WithoutStock = g.Count(p => !p.TrackStock),
                Low = g.Count(p => p.Active && p.TrackStock && p.Stock <= 5)
            })
            .FirstOrDefaultAsync();
        Controlled = stats?.Controlled ?? 0;
        WithoutStock = stats?.WithoutStock ?? 0;
        Low = stats?.Low ?? 0;
        if (!string.IsNullOrWhiteSpace(Search))
        {
            var term = Search.Trim().ToUpperInvariant();
            query = query.Where(p => p.Name.ToUpper().Contains(term) || p.Code.ToUpper().Contains(term));
        }
        if (Mode == "controlled")
        {
            query = query.Where(p => p.TrackStock);
        }
        else if (Mode == "uncontrolled")
        {
            query = query.Where(p => !p.TrackStock);
        }
        else if (Mode == "low")
        {
            // Uses the same low-stock rule as the Low count: active, tracked and stock of 5 or
            // less, so a stock of 5 is listed and 6 is not.
            query = query.Where(p => p.Active && p.TrackStock && p.Stock <= 5);
        }
        var ordered = Table.Sort switch
        {
            "category" => Table.Order(query, p => p.CategoryRecord != null ? p.CategoryRecord.Name : p.Category),
            "control" => Table.Order(query, p => p.TrackStock),
            "stock" => Table.Order(query, p => p.TrackStock ? (int?)p.Stock : null),
            _ => Table.Order(query, p => p.Name)
        };
        // Product Id breaks ties, so rows with equal sort keys keep a fixed order between
        // requests.
        Products = await Table.LoadAsync(query, ordered.ThenBy(p => p.Id));
    }
}
