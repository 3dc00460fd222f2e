/*
 * Creates or edits a supplier through a single form. A GET without an id leaves the default Input
 * for a new supplier. A GET with an id copies the stored row into Input, including its Version
 * token. A POST validates the form, trims and upper-cases the document, and rejects a document
 * that another supplier already uses. For edits, it saves only when the posted Version still
 * matches the stored one, assigns a new Version, and redirects to the list with a success toast.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using System.ComponentModel.DataAnnotations;

namespace SistemaPos.Web.Pages.Proveedores;

public class EditarModel(PosDbContext db) : PageModel
{
    [BindProperty] public SupplierInput Input { get; set; } = new();

    public async Task<IActionResult> OnGetAsync(int? id)
    {
        if (id is null) return Page();
        var current = await db.Suppliers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id);
        if (current is null) return NotFound();
        // Version goes into the form so the POST can detect changes made by someone else after
        // this page loaded.
        Input = new SupplierInput { Id = current.Id, Version = current.Version, Name = current.Name, Document = current.Document, Contact = current.Contact, Phone = current.Phone, Email = current.Email, Address = current.Address, CreditDays = current.CreditDays, Active = current.Active };
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid) return Page();
        var document = Input.Document.Trim().ToUpperInvariant();
        // Excluding the edited Id lets a supplier keep its own document while still blocking a
        // clash with any other row.
        var duplicated = await db.Suppliers.AnyAsync(x => x.Document == document && x.Id != Input.Id);
        if (duplicated)
        {
            ModelState.AddModelError("Input.Document", "Ya existe un proveedor con este documento.");
            return Page();
        }
        // Id 0 means a new supplier, which is stamped with the context's current tenant; otherwise
        // the tracked row is loaded so its changes can be saved.
        var supplier = Input.Id == 0 ? new Supplier { TenantId = db.CurrentTenantId } : await db.Suppliers.SingleOrDefaultAsync(x => x.Id == Input.Id);
        if (supplier is null) return NotFound();
        // If the stored Version differs from the posted one, another save happened since the form
        // loaded, so the post stops instead of overwriting.
        if (Input.Id != 0 && supplier.Version != Input.Version) { ModelState.AddModelError("", "El proveedor cambió. Recarga antes de guardar."); return Page(); }
        supplier.Name = Input.Name.Trim();
        supplier.Document = document;
        supplier.Contact = Input.Contact?.Trim() ?? "";
        supplier.Phone = Input.Phone?.Trim() ?? "";
        supplier.Email = Input.Email?.Trim() ?? "";
        supplier.Address = Input.Address?.Trim() ?? "";
        supplier.CreditDays = Input.CreditDays;
        supplier.Active = Input.Active;
        // A fresh Guid on every save makes any other form still holding the old Version fail the
        // check above.
        supplier.Version = Guid.NewGuid();
        if (Input.Id == 0) db.Suppliers.Add(supplier);
        // Database rejections on save are shown as a form error instead of an unhandled exception.
        try { await db.SaveChangesAsync(); } catch (DbUpdateException) { ModelState.AddModelError("", "No se pudo guardar. Revisa el documento o recarga si otro usuario hizo cambios."); return Page(); }
        TempData["ToastSuccess"] = "Proveedor guardado correctamente.";
        return RedirectToPage("Index");
    }

    public sealed class SupplierInput
    {
        public int Id { get; set; }
        public Guid Version { get; set; }
        [Required, StringLength(100)] public string Name { get; set; } = "";
        [Required, StringLength(30)] public string Document { get; set; } = "";
        [StringLength(100)] public string? Contact { get; set; }
        [StringLength(30)] public string? Phone { get; set; }
        [EmailAddress, StringLength(120)] public string? Email { get; set; }
        [StringLength(200)] public string? Address { get; set; }
        /// <summary>
        /// New forms start at 30 credit days, and validation accepts only 1 through 365.
        /// </summary>
        [Range(1, 365)] public int CreditDays { get; set; } = 30;
        public bool Active { get; set; } = true;
    }
}
