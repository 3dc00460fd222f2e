/*
 * Serves a restaurant menu page, returning 404 unless the tenant is a restaurant, then loading
 * active categories by name and products sorted by category name then product name, optionally
 * narrowed to one category.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;
namespace SistemaPos.Web.Pages.Restaurante;

public sealed class MenuModel : PageModel
{
    private readonly PosDbContext _db;
    private readonly TenantContext _tenant;
    public MenuModel(PosDbContext db, TenantContext tenant) { _db=db; _tenant=tenant; Categories=new(); Products=new(); }
    /// <summary>
    /// Bound from the query string on GET; when absent, every product is listed.
    /// </summary>
    [BindProperty(SupportsGet=true)] public int? CategoryId { get; set; }
    public List<Category> Categories { get; private set; }
    public List<Product> Products { get; private set; }
    public async Task<IActionResult> OnGetAsync()
    {
        if (!_tenant.IsRestaurant) return NotFound();
        Categories = await _db.Categories.AsNoTracking().Where(x=>x.Active).OrderBy(x=>x.Name).ToListAsync();
        var q = _db.Products.AsNoTracking().Include(x=>x.CategoryRecord).AsQueryable();
        // Only the product list is filtered; the category list stays complete, e.g. for a
        // selector.
        if (CategoryId.HasValue) q=q.Where(x=>x.CategoryId==CategoryId.Value);
        // Include loads each product's category record alongside it.
        Products = await q.OrderBy(x=>x.CategoryRecord.Name).ThenBy(x=>x.Name).ToListAsync();
        return Page();
    }
}
