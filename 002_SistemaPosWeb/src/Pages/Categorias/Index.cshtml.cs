/*
 * Lists the categories for administrators, with an optional name search and sorting and paging
 * through TableState. Each row carries the number of products in its category, and that count is
 * computed inside the query. The query is ordered by the chosen column before TableState loads the
 * rows, which are then mapped to CategoryRow.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Categorias;

[Authorize(Roles = RoleNames.Administrator)]
public class IndexModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    public List<CategoryRow> Categories { get; set; } = [];
    public TableState Table { get; private set; } = null!;

    public sealed record CategoryRow(int Id, string Name, string Description, bool Active, int Products);

    public async Task OnGetAsync()
    {
        // TableState receives the request, the default sort key "name" and the three keys allowed
        // for sorting.
        Table = new TableState(Request, "name", ["name", "products", "status"]);
        var query = db.Categories.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(Search))
        {
            Search = Search.Trim();
            // The term gets the same FormKC and uppercase treatment as the stored NormalizedName,
            // so matching ignores case and compatibility forms.
            var term = Search.Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();
            query = query.Where(c => c.NormalizedName.Contains(term));
        }

        var products = query.Select(c => new
        {
            c.Id,
            c.Name,
            c.NormalizedName,
            c.Description,
            c.Active,
            Products = db.Products.Count(p => p.CategoryId == c.Id)
        });
        // Any sort value other than "products" or "status" falls back to the normalized name.
        var ordered = Table.Sort switch
        {
            "products" => Table.Order(products, c => c.Products),
            "status" => Table.Order(products, c => c.Active),
            _ => Table.Order(products, c => c.NormalizedName)
        };
        // Sorting next by Id gives rows with equal sort values a fixed order across pages.
        var rows = await Table.LoadAsync(products, ordered.ThenBy(c => c.Id));
        Categories = rows.Select(c => new CategoryRow(c.Id, c.Name, c.Description, c.Active, c.Products)).ToList();
    }
}
