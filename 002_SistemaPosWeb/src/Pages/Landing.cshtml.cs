using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages;

/// <summary>The public landing on the root address, with the texts and images of Configuracion/Landing.</summary>
public sealed class LandingModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public LandingSettings Settings { get; private set; } = new();

    public async Task<IActionResult> OnGetAsync()
    {
        // A store's own root opens its point of sale (TenantMiddleware already sends visitors to sign in).
        if (tenant.Current is not null) return Redirect("/PuntoVenta");
        Settings = await db.LandingSettings.AsNoTracking().SingleOrDefaultAsync(x => x.Id == 1) ?? new LandingSettings();
        return Page();
    }
}
