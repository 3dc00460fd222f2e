/*
 * Turns the public menu flag on or off in the tenant's SaleSettings. Both GET and POST return 404
 * unless the tenant is a restaurant. POST creates the settings row when none exists, gives it a
 * new Version and redirects with a toast that matches the new state.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Configuracion;

public sealed class MenuPublicoModel(PosDbContext db, TenantContext tenant) : PageModel
{
    [BindProperty]
    public bool Enabled { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsRestaurant) return NotFound();
        // SingleOrDefaultAsync has no filter, so it expects at most one SaleSettings row in this
        // context; with none, the flag reads as off.
        var settings = await db.SaleSettings.AsNoTracking().SingleOrDefaultAsync();
        Enabled = settings?.PublicMenuEnabled ?? false;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!tenant.IsRestaurant) return NotFound();
        var settings = await db.SaleSettings.SingleOrDefaultAsync();
        if (settings is null)
        {
            // A new settings row is tied to the current tenant, so the first toggle also creates
            // the tenant's sale settings.
            settings = new SaleSettings { TenantId = db.CurrentTenantId };
            db.SaleSettings.Add(settings);
        }
        settings.PublicMenuEnabled = Enabled;
        // Any change to the flag also replaces Version with a new GUID.
        settings.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = Enabled ? "La carta pública está visible." : "La carta pública quedó desactivada.";
        return RedirectToPage();
    }
}
