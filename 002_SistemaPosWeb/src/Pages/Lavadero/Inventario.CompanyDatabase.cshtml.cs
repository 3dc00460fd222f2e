/*
 * Loads the products that track inventory from the current company's database, optionally filtered
 * by a search term matched against name, code or category and ordered by name. It then exposes the
 * full list, how many items have zero or negative stock, the total stock value in cents, and one
 * page of the same query for the table.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Lavadero;

public class InventarioModel(IDbContextFactory<PosDbContext> factory, ICurrentUser current) : PageModel
{
    public TableData<Product> Table { get; private set; } = new();
    public IReadOnlyList<Product> Supplies { get; private set; } = [];
    public int LowStock { get; private set; }
    public long StockValue { get; private set; }
    public string? Search { get; set; }

    public async Task OnGetAsync(string? Search, string Sort = "name", bool Desc = false, int Page = 1, int PageSize = 10)
    {
        this.Search = Search;

        // Without a company, the factory's default database is used.
        await using var db = current.Company is null
            ? await factory.CreateDbContextAsync()
            : await factory.CreateDbContextAsync(current.Company.DatabaseName);

        var supplies = db.Products
            .Where(p => p.TracksInventory)
            .Where(p => Search == null || p.Name.Contains(Search) || p.Code.Contains(Search) || p.Category.Contains(Search))
            .OrderBy(p => p.Name);

        Supplies = await supplies.ToListAsync();
        LowStock = Supplies.Count(p => p.Stock <= 0);
        // The cast makes each product multiply in long; stock 3 at 250 cents adds 750.
        StockValue = Supplies.Sum(p => (long)p.Stock * p.CostCents);
        // The query runs a second time here, fetching only the requested page.
        Table = new TableData<Product>(await supplies.ToPagedListAsync(Page, PageSize));
    }
}
