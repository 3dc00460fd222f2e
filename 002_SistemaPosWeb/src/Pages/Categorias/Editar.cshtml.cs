/*
 * Creates or edits a category, and only administrators can reach it. GET fills Input from the
 * stored category, or keeps the defaults for a new one when no id is given. POST trims and
 * normalizes the name, rejects a name whose uppercase normalized form is already used by another
 * category, and compares the posted Version with the stored one before writing. Each save stamps a
 * new Version Guid, so a form that still holds the old value fails that comparison. On success it
 * puts a toast message in TempData and redirects to Index.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Categorias;

[Authorize(Roles = RoleNames.Administrator)]
public class EditarModel(PosDbContext db) : PageModel
{
    [BindProperty] public CategoryInput Input { get; set; } = new();

    public async Task<IActionResult> OnGetAsync(int? id)
    {
        // Without an id the page is in create mode: Input keeps Id 0 and Active true.
        if (id is null) return Page();

        var category = await db.Categories
            .AsNoTracking()
            .SingleOrDefaultAsync(c => c.Id == id);
        if (category is null) return NotFound();

        Input = new CategoryInput
        {
            Id = category.Id,
            Version = category.Version,
            Name = category.Name,
            Description = category.Description,
            Active = category.Active
        };
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (string.IsNullOrWhiteSpace(Input.Name))
            ModelState.AddModelError($"{nameof(Input)}.{nameof(Input.Name)}", "Ingresa el nombre de la categoría.");
        if (!ModelState.IsValid) return Page();

        // FormKC folds compatibility characters before uppercasing, so a fullwidth letter and its
        // ASCII form produce the same NormalizedName.
        var name = Input.Name.Trim().Normalize(NormalizationForm.FormKC);
        var normalized = name.ToUpperInvariant();
        // StringLength only checked the raw input, so lengths are checked again after
        // normalization; uppercasing can lengthen a string, so the normalized form has its own
        // limit.
        if (name.Length > 60 || normalized.Length > 120)
        {
            ModelState.AddModelError($"{nameof(Input)}.{nameof(Input.Name)}", "El nombre es demasiado largo.");
            return Page();
        }

        // Skipping the category's own Id lets an edit keep its current name without being reported
        // as a duplicate.
        var duplicate = await db.Categories.AnyAsync(c => c.NormalizedName == normalized && c.Id != Input.Id);
        if (duplicate)
        {
            ModelState.AddModelError($"{nameof(Input)}.{nameof(Input.Name)}", "Ya existe una categoría con ese nombre en tu tienda.");
            return Page();
        }

        // Id 0 builds a new category for the context's current tenant; otherwise the row is loaded
        // with tracking so the assignments below are saved.
        var category = Input.Id == 0
            ? new Category { TenantId = db.CurrentTenantId }
            : await db.Categories.SingleOrDefaultAsync(c => c.Id == Input.Id);
        if (category is null) return NotFound();

        // A different stored Version means the category was saved again after this form was
        // loaded.
        if (Input.Id != 0 && category.Version != Input.Version)
        {
            ModelState.AddModelError(string.Empty, "La categoría cambió. Recarga la página antes de guardar.");
            return Page();
        }

        category.Name = name;
        category.NormalizedName = normalized;
        category.Description = Input.Description?.Trim() ?? "";
        category.Active = Input.Active;
        // A fresh Guid on every save invalidates the Version held by any other open form.
        category.Version = Guid.NewGuid();
        if (Input.Id == 0) db.Categories.Add(category);

        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // The save itself found the row changed, so the user gets the same message as a
            // Version mismatch.
            ModelState.AddModelError(string.Empty, "La categoría cambió. Recarga la página antes de guardar.");
            return Page();
        }
        catch (DbUpdateException)
        {
            // Another save can add the same name between the duplicate check and this save, so the
            // message points to a repeated name.
            ModelState.AddModelError(string.Empty, "No se pudo guardar. Revisa que el nombre no esté repetido.");
            return Page();
        }

        // Input.Id is still 0 after creating a category, which selects the creation message.
        TempData["ToastSuccess"] = Input.Id == 0
            ? "Categoría creada correctamente."
            : "Categoría actualizada correctamente.";
        return RedirectToPage("Index");
    }

    public sealed class CategoryInput
    {
        public int Id { get; set; }
        public Guid Version { get; set; }

        [Required(ErrorMessage = "Ingresa el nombre de la categoría."), StringLength(60)]
        public string Name { get; set; } = "";

        [StringLength(250)]
        public string? Description { get; set; }

        public bool Active { get; set; } = true;
    }
}
