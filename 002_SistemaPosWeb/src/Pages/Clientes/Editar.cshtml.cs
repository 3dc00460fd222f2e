/*
 * Creates or edits a customer through a bound form. A GET with no id shows a blank form for a new
 * customer. With an id, it copies the stored customer, including its Version, into Input. A POST
 * validates the birth date, normalises and de-duplicates the document, and enforces the rules for
 * the reserved Sistema customer with document 222222. It then checks the Version against
 * concurrent edits, saves with a fresh Version and redirects to Index.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using System.ComponentModel.DataAnnotations;

namespace SistemaPos.Web.Pages.Clientes;

public class EditarModel(PosDbContext db) : PageModel
{

    [BindProperty]
    public CustomerInput Input { get; set; } = new();

    public virtual async Task<IActionResult> OnGetAsync(int? id)
    {
        if (id is null) return Page();
        var c = await db.Customers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id);
        if (c is null) return NotFound();
        Input = new CustomerInput { Id = c.Id, Version = c.Version, Name = c.Name, Document = c.Document, Phone = c.Phone, Address = c.Address, BirthDate = c.BirthDate, Active = c.Active };
        return Page();
    }

    public virtual async Task<IActionResult> OnPostAsync()
    {
        // The birth date must fall between 1900 and the local date from
        // DeliveryService.LocalToday.
        if (Input.BirthDate is { } bd && (bd.Date > Services.DeliveryService.LocalToday || bd.Year < 1900))
        {
            ModelState.AddModelError("Input.BirthDate", "Ingresa una fecha de nacimiento válida, desde 1900 hasta hoy.");
        }
        if (!ModelState.IsValid) return Page();
        // Documents are stored trimmed and upper-cased, so " ab12 " and "AB12" count as the same
        // document.
        var document = Input.Document.Trim().ToUpperInvariant();
        // The uniqueness check skips the customer's own row. For a new customer Input.Id is 0, so
        // every existing customer is compared.
        var used = await db.Customers.AnyAsync(x => x.Document == document && x.Id != Input.Id);
        if (used)
        {
            ModelState.AddModelError("Input.Document", "Ya existe un cliente con este documento.");
            return Page();
        }
        // A new customer takes its tenant from the context. An edited one is loaded with tracking
        // so the assignments below are saved.
        var item = Input.Id == 0
            ? new Customer { TenantId = db.CurrentTenantId }
            : await db.Customers.SingleOrDefaultAsync(x => x.Id == Input.Id);
        if (item is null) return NotFound();
        // The reserved customer must keep document 222222, the name Sistema and the active flag.
        // Any other customer may use that document only with that same name and active flag.
        if (item.Document == "222222")
        {
            if (document != "222222" || Input.Name.Trim() != "Sistema" || !Input.Active)
            {
                ModelState.AddModelError("", "El cliente Sistema · 222222 es obligatorio y debe permanecer activo.");
                return Page();
            }
        }
        else if (document == "222222" && (Input.Name.Trim() != "Sistema" || !Input.Active))
        {
            ModelState.AddModelError("", "El documento 222222 está reservado para el cliente Sistema.");
            return Page();
        }
        // Optimistic check: the Version read when the form was loaded must still match the stored
        // one, or the save is refused.
        if (Input.Id != 0 && item.Version != Input.Version)
        {
            ModelState.AddModelError("", "El cliente cambió. Recarga antes de guardar.");
            return Page();
        }
        item.Name = Input.Name.Trim();
        item.Document = document;
        item.Phone = Input.Phone?.Trim() ?? "";
        item.Address = Input.Address?.Trim() ?? "";
        item.Active = Input.Active;
        // Each successful save issues a new Version, which makes any other open form for this
        // customer stale.
        item.Version = Guid.NewGuid();
        // The reserved document never keeps a birth date, and any time part is dropped from the
        // date.
        item.BirthDate = document == "222222" || Input.BirthDate is null ? null : Input.BirthDate.Value.Date;
        if (Input.Id == 0) db.Customers.Add(item);
        // A failed save is shown as a form error instead of propagating.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException)
        {
            ModelState.AddModelError("", "No se pudo guardar. Revisa el documento o recarga si otro usuario hizo cambios.");
            return Page();
        }
        TempData["ToastSuccess"] = "Cliente guardado correctamente.";
        return RedirectToPage("Index");
    }

    public sealed class CustomerInput
    {
        public int Id { get; set; }
        public Guid Version { get; set; }
        [Required, StringLength(100)]
        public string Name { get; set; } = "";
        [Required, StringLength(30)]
        public string Document { get; set; } = "";
        [StringLength(30)]
        public string? Phone { get; set; }
        [StringLength(250)]
        public string? Address { get; set; }
        [DataType(DataType.Date)]
        public DateTime? BirthDate { get; set; }
        public bool Active { get; set; } = true;
    }
}
