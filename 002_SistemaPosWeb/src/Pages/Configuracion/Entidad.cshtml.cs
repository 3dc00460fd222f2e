/*
 * Creates or edits one transfer-payment option. GET with an id loads the existing option. Without
 * an id, the form keeps the new Guid made by ProviderInput, so the same post path either updates
 * an existing row or inserts that Id. Names are compared after PaymentConfiguration.Normalize to
 * block duplicates, the Version field rejects stale edits, and the tenant's payment cache is
 * cleared only after a successful save.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Configuracion;

public class EntidadModel(PosDbContext db) : PageModel
{
    [BindProperty] public ProviderInput Input { get; set; } = new();

    public async Task<IActionResult> OnGetAsync(Guid? id)
    {
        if (id is null) return Page();
        // The item is looked up through PaymentConfiguration's provider list, and an unknown id
        // returns 404.
        var item = (await PaymentConfiguration.ProvidersAsync(db, true)).SingleOrDefault(x => x.Id == id);
        if (item is null) return NotFound();
        Input = new ProviderInput { Id = item.Id, Version = item.Version, Name = item.Name, Active = item.Active };
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // The Id must come back from the form. Guid.Empty means it was lost, so the user is asked
        // to reload.
        if (Input.Id == Guid.Empty) ModelState.AddModelError("", "Recarga el formulario.");
        if (!ModelState.IsValid) return Page();
        var name = Input.Name.Trim(); var normalized = PaymentConfiguration.Normalize(name);
        // The duplicate check skips the option being edited, so saving an unchanged name is
        // allowed. The 120 limit applies to the normalized form, not to the typed name, which is
        // capped at 60.
        if (normalized.Length > 120 || (await PaymentConfiguration.ProvidersAsync(db, true)).Any(x => x.Id != Input.Id && PaymentConfiguration.Normalize(x.Name) == normalized))
        {
            ModelState.AddModelError("Input.Name", "Ya existe ese nombre o es demasiado largo.");
            return Page();
        }
        var item = await db.TransferProviders.SingleOrDefaultAsync(x => x.Id == Input.Id);
        // For a new option, both the form Version and the missing row give Guid.Empty, so the
        // insert proceeds. If a row with this Id already exists, its Version must match.
        if ((item?.Version ?? Guid.Empty) != Input.Version)
        {
            ModelState.AddModelError("", "La opción cambió. Recarga antes de guardar.");
            return Page();
        }
        if (item is null) db.TransferProviders.Add(item = new() { Id = Input.Id, TenantId = db.CurrentTenantId });
        // Each save issues a new Version, so any other form opened on the old Version is refused.
        item.Name = name; item.NormalizedName = normalized; item.Active = Input.Active; item.Version = Guid.NewGuid();
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException) { ModelState.AddModelError("", "No se pudo guardar. Revisa el nombre o recarga si hubo cambios."); return Page(); }
        // The cache is cleared only after the save succeeds, so a failed save leaves it as it was.
        PaymentConfiguration.ClearCache(db.CurrentTenantId);
        TempData["ToastSuccess"] = "Opción de transferencia guardada.";
        return RedirectToPage("Transferencias");
    }

    public sealed class ProviderInput
    {
        /// <summary>
        /// A fresh Id per form lets a new option keep its identity across a failed post and
        /// redisplay.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid Version { get; set; }
        [Required, StringLength(60)] public string Name { get; set; } = "";
        public bool Active { get; set; } = true;
    }
}
