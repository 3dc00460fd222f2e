/*
 * Lets a user view and save delivery settings, a toggle plus a base fee, on the tenant's single
 * SaleSettings row. GET fills the form from SalePricing.SettingsAsync, including the row's
 * Version. POST rejects the save when the posted Version no longer matches the stored one, then
 * writes a fresh Version so other open forms become stale.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Configuracion;

public class DomiciliosModel(PosDbContext db) : PageModel
{
    [BindProperty] public DeliveryInput Input { get; set; } = new();

    public async Task OnGetAsync()
    {
        var settings = await SalePricing.SettingsAsync(db);
        Input = new DeliveryInput
        {
            Version = settings.Version,
            Enabled = settings.DeliveryEnabled,
            BasePrice = settings.DeliveryBaseCents / 100m
        };
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // The fee is stored as truncated cents, so extra decimals are rejected here. For example,
        // 1500.505 fails this check, while 1500.50 becomes 150050.
        if (Input.BasePrice != decimal.Round(Input.BasePrice, 2)) ModelState.AddModelError("Input.BasePrice", "La tarifa admite hasta dos decimales.");
        if (!ModelState.IsValid) return Page();
        var settings = await db.SaleSettings.SingleOrDefaultAsync();
        // A missing row counts as Guid.Empty, so the first save succeeds only when the form also
        // carried an empty Version.
        if ((settings?.Version ?? Guid.Empty) != Input.Version)
        {
            ModelState.AddModelError("", "La configuración cambió. Recarga antes de guardar.");
            return Page();
        }
        // The row is created lazily on the first save, tied to the current tenant.
        if (settings is null) db.SaleSettings.Add(settings = new() { TenantId = db.CurrentTenantId });
        settings.DeliveryEnabled = Input.Enabled;
        settings.DeliveryBaseCents = (long)(Input.BasePrice * 100m);
        settings.Version = Guid.NewGuid();
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException) { ModelState.AddModelError("", "No se pudo guardar. Recarga la configuración y vuelve a intentarlo."); return Page(); }
        TempData["ToastSuccess"] = "Configuración de domicilios guardada.";
        return RedirectToPage();
    }

    public sealed class DeliveryInput
    {
        public Guid Version { get; set; }
        public bool Enabled { get; set; }
        [Range(typeof(decimal), "0", "10000000", ParseLimitsInInvariantCulture = true, ErrorMessage = "Ingresa una tarifa entre 0 y 10.000.000 COP.")]
        public decimal BasePrice { get; set; }
    }
}
