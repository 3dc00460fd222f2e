/*
 * Lists the restaurant orders still awaiting payment, with their lines, oldest first, for the
 * checkout page, and offers a JSON feed of those same orders' ids and statuses. Both handlers
 * answer 404 unless the current tenant is a restaurant.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Restaurante;

public sealed class CobrosModel : PageModel
{
    private readonly PosDbContext db;
    private readonly TenantContext tenant;
    public CobrosModel(PosDbContext db, TenantContext tenant) { this.db = db; this.tenant = tenant; }
    public List<RestaurantOrder> Orders { get; private set; } = [];
    public async Task<IActionResult> OnGetAsync() { if (!tenant.IsRestaurant) return NotFound(); await LoadAsync(); return Page(); }
    public async Task<IActionResult> OnGetChangesAsync()
    {
        if (!tenant.IsRestaurant) return NotFound();
        // Uses the same status filter and ordering as LoadAsync but skips the lines and returns
        // only id and status per order, so the JSON stays small.
        var orders = await db.RestaurantOrders.AsNoTracking()
            .Where(x => x.Status != "Cerrada" && x.Status != "Anulada" && x.Status != "Cobrada" && x.Status != "Cobrado" && x.Status != "Pagada")
            .OrderBy(x => x.CreatedUtc).Select(x => new { id = x.Id, status = x.Status }).ToListAsync();
        return new JsonResult(orders);
    }
    private async Task LoadAsync() => Orders = await db.RestaurantOrders.AsNoTracking().Include(x => x.Lines)
        .Where(x => x.Status != "Cerrada" && x.Status != "Anulada" && x.Status != "Cobrada" && x.Status != "Cobrado" && x.Status != "Pagada")
        .OrderBy(x => x.CreatedUtc).ToListAsync();
}
