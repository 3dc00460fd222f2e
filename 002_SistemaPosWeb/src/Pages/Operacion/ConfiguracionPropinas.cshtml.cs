/*
 * Lets an administrator view and change the default tip percentage suggested on new sales. GET
 * reads the settings through SalePricing and shows the stored basis points as a percent. POST
 * checks the role again, validates the percent, and saves only if the version token posted back
 * still matches the stored one, then issues a new token. Validation and conflict errors redisplay
 * the same page instead of redirecting.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Operacion;

public class ConfiguracionPropinasModel(PosDbContext db) : PageModel
{
    [BindProperty] public decimal Percent { get; set; }
    /// <summary>
    /// Concurrency token filled on GET and echoed back by the form, so POST can tell whether the
    /// settings changed in between.
    /// </summary>
    [BindProperty] public Guid Version { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!User.IsInRole("Administrador")) return Forbid();
        var settings = await SalePricing.SettingsAsync(db);
        // Basis points are hundredths of a percent, so a stored 1250 shows as 12.5.
        Percent = settings.TipDefaultBasisPoints / 100m;
        Version = settings.Version;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!User.IsInRole("Administrador")) return Forbid();
        try
        {
            await Operations.RequireAdministrator(db, User.Identity?.Name ?? "");
            if (!ModelState.IsValid || !TipCalculation.Valid("Porcentaje", Percent))
                throw new CheckoutException("Ingresa un porcentaje entre 0 y 100, con máximo dos decimales.");
            var settings = await db.SaleSettings.SingleOrDefaultAsync();
            if (settings is null)
            {
                // When no settings row exists yet, one is created for the current tenant before
                // the version check.
                settings = new SaleSettings { TenantId = db.CurrentTenantId };
                db.SaleSettings.Add(settings);
            }
            // Rejects the save if another save replaced the token after this page was loaded.
            if (settings.Version != Version)
                throw new CheckoutException("La configuración cambió. Actualiza la página antes de guardar.");
            // Back to basis points: 12.5 becomes 1250.
            settings.TipDefaultBasisPoints = (int)(Percent * 100m);
            // A fresh token makes any other open page still holding the old one fail its check.
            settings.Version = Guid.NewGuid();
            await db.SaveChangesAsync();
            TempData["ToastSuccess"] = "Porcentaje guardado. Se sugerirá en las nuevas ventas.";
            return RedirectToPage();
        }
        catch (CheckoutException exception) { ModelState.AddModelError("", exception.Message); }
        catch (DbUpdateException)
        { ModelState.AddModelError("", "La configuración cambió. Actualiza la página e inténtalo de nuevo."); }
        // Reached only after an error, so the form is shown again with the posted values and
        // messages.
        return Page();
    }
}
