/*
 * Edits the VAT settings stored on the tenant's single SaleSettings row, the same row the delivery
 * page uses, with the same Version check against stale forms. The percentage is stored as basis
 * points, and taxing of delivery is always written as false, whatever is posted.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Configuracion;

public class ImpuestosModel(PosDbContext db) : PageModel
{
    [BindProperty] public VatInput Input { get; set; } = new();

    public async Task OnGetAsync()
    {
        var settings = await SalePricing.SettingsAsync(db);
        // TaxDelivery is shown as false regardless of the stored value.
        Input = new VatInput { Version = settings.Version, Enabled = settings.VatEnabled, Percent = settings.VatBasisPoints / 100m, Included = settings.VatIncluded, TaxDelivery = false };
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Basis points are truncated, so only two decimals are allowed. For example, 19.5 becomes
        // 1950 and 19.555 is rejected.
        if (Input.Percent != decimal.Round(Input.Percent, 2)) ModelState.AddModelError("Input.Percent", "El porcentaje admite hasta dos decimales.");
        // A zero rate is allowed only while VAT is disabled.
        if (Input.Enabled && Input.Percent <= 0) ModelState.AddModelError("Input.Percent", "Ingresa un porcentaje mayor que cero para activar el IVA.");
        if (!ModelState.IsValid) return Page();
        var settings = await db.SaleSettings.SingleOrDefaultAsync();
        // A missing row counts as Guid.Empty, so the first save needs an empty posted Version.
        if ((settings?.Version ?? Guid.Empty) != Input.Version)
        {
            ModelState.AddModelError("", "La configuración cambió. Recarga antes de guardar.");
            return Page();
        }
        if (settings is null) db.SaleSettings.Add(settings = new() { TenantId = db.CurrentTenantId });
        settings.VatEnabled = Input.Enabled;
        settings.VatBasisPoints = (int)(Input.Percent * 100m);
        settings.VatIncluded = Input.Included;
        // The posted TaxDelivery is ignored and the flag is always saved as false.
        settings.TaxDelivery = false;
        settings.Version = Guid.NewGuid();
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException) { ModelState.AddModelError("", "No se pudo guardar. Recarga la configuración y vuelve a intentarlo."); return Page(); }
        TempData["ToastSuccess"] = "Configuración de impuestos guardada.";
        return RedirectToPage();
    }

    public sealed class VatInput
    {
        public Guid Version { get; set; }
        public bool Enabled { get; set; }
        [Range(typeof(decimal), "0", "100", ParseLimitsInInvariantCulture = true, ErrorMessage = "Ingresa un porcentaje entre 0 y 100.")] public decimal Percent { get; set; }
        public bool Included { get; set; } = true;
        public bool TaxDelivery { get; set; }
    }
}
