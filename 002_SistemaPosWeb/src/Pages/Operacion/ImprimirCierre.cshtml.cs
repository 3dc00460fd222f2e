/*
 * Loads one station close with its entries, read-only, for a print view. It answers 404 for
 * non-restaurant tenants or an unknown id. The response is marked not to be cached or stored.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Operacion;

[ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
public class ImprimirCierreModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public StationClose Close { get; private set; } = null!;

    public async Task<IActionResult> OnGetAsync(Guid id)
    {
        if (!tenant.IsRestaurant) return NotFound();
        var close = await db.StationCloses.AsNoTracking().Include(c => c.Entries)
            .SingleOrDefaultAsync(c => c.Id == id);
        if (close is null) return NotFound();
        Close = close;
        return Page();
    }
}
