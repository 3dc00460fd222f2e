/*
 * Creates or edits one payment method. GET with a code fills the form from
 * PaymentConfiguration.MethodsAsync and returns 404 if the code is unknown; without a code it
 * starts a new method with a fresh GUID code. POST checks the code and kind, keeps the kind of a
 * default method fixed, and requires a unique normalized name. It also compares Version with the
 * stored row so changes made in the meantime are not overwritten. After saving it clears the
 * tenant's payment cache and redirects to Medios.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Configuracion;

public class MedioModel(PosDbContext db) : PageModel
{
    [BindProperty] public MethodInput Input { get; set; } = new();

    public async Task<IActionResult> OnGetAsync(string? code)
    {
        if (code is null) return Page();
        var built = (await PaymentConfiguration.MethodsAsync(db, true)).SingleOrDefault(x => x.Code == code);
        if (built is null) return NotFound();
        Input = new MethodInput { Code = built.Code, Version = built.Version, Name = built.Name, Kind = built.Kind, Active = built.Active };
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var built = PaymentConfiguration.Defaults.SingleOrDefault(x => x.Code == Input.Code);
        // Because && binds tighter than ||, this fails when the code is neither a default nor a
        // 32-hex GUID, or when the kind is not in Kinds.
        if (built is null && !Guid.TryParseExact(Input.Code, "N", out _)
            || !PaymentConfiguration.Kinds.Contains(Input.Kind))
            ModelState.AddModelError("", "Revisa el tipo de pago.");
        if (built is not null && Input.Kind != built.Kind)
            ModelState.AddModelError("Input.Kind", "El tipo de un medio inicial se conserva; puedes crear otro medio con el tipo que necesites.");
        if (!ModelState.IsValid) return Page();
        var name = Input.Name.Trim();
        var normalized = PaymentConfiguration.Normalize(name);
        // Names are compared after normalization and against every other code, so saving a method
        // under its current name does not clash with itself.
        if (normalized.Length > 120 || (await PaymentConfiguration.MethodsAsync(db, true))
            .Any(x => x.Code != Input.Code && PaymentConfiguration.Normalize(x.Name) == normalized))
        {
            ModelState.AddModelError("Input.Name", "Ya existe ese nombre o es demasiado largo.");
            return Page();
        }
        var row = await db.PaymentMethodSettings.SingleOrDefaultAsync(x => x.Code == Input.Code);
        // A code with no stored row must post Guid.Empty, and an existing row must match its
        // stored Version. So if two editors load Version A, the first save sets B and the second
        // one is rejected.
        if ((row?.Version ?? Guid.Empty) != Input.Version)
        {
            ModelState.AddModelError("", "La configuración cambió. Recarga antes de guardar.");
            return Page();
        }
        if (row is null)
        {
            // A default method gets its own row on its first save, tied to the current tenant.
            row = new PaymentMethodSetting { TenantId = db.CurrentTenantId, Code = Input.Code };
            db.PaymentMethodSettings.Add(row);
        }
        row.Name = name;
        row.NormalizedName = normalized;
        row.Kind = Input.Kind;
        row.Active = Input.Active;
        row.Version = Guid.NewGuid();
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException) { ModelState.AddModelError("", "No se pudo guardar. Revisa el nombre o recarga si hubo cambios."); return Page(); }
        // The cache is cleared only after SaveChangesAsync succeeds.
        PaymentConfiguration.ClearCache(db.CurrentTenantId);
        TempData["ToastSuccess"] = "Medio de pago guardado.";
        return RedirectToPage("Medios");
    }

    public sealed class MethodInput
    {
        /// <summary>
        /// The default code is a GUID in "N" format, so a new method passes the TryParseExact check
        /// in OnPostAsync.
        /// </summary>
        public string Code { get; set; } = Guid.NewGuid().ToString("N");
        [Required, StringLength(60)] public string Name { get; set; } = "";
        [Required] public string Kind { get; set; } = "Otro";
        public bool Active { get; set; } = true;
        public Guid Version { get; set; }
    }
}
