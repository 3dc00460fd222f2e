/*
 * Loads one tip settlement with its shares and sources, read-only, for printing a receipt, and
 * answers 404 for an unknown id. Caching is disabled, so each print fetches current data.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Operacion;

[ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
public class ImprimirPropinasModel(PosDbContext db) : PageModel
{
    public TipSettlement Settlement { get; private set; } = null!;

    public async Task<IActionResult> OnGetAsync(Guid id)
    {
        var settlement = await db.TipSettlements.AsNoTracking().Include(s => s.Shares).Include(s => s.Sources)
            .SingleOrDefaultAsync(s => s.Id == id);
        if (settlement is null) return NotFound();
        Settlement = settlement;
        return Page();
    }
}
