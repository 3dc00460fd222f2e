/*
 * Lists expense categories by name and lets the page add a category or flip one between active and
 * inactive. Each post handler saves through the shared PosDbContext and redirects back with a
 * TempData toast. A failed validation instead reloads the list and redisplays the page with its
 * errors.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Gastos;

public class CategoriasModel : PageModel
{
    private readonly PosDbContext _db;

    public CategoriasModel(PosDbContext db)
    {
        _db = db;
        Categories = [];
        Input = new InputModel();
    }

    public List<ExpenseCategory> Categories { get; private set; }

    [BindProperty]
    public InputModel Input { get; set; }

    public async Task OnGetAsync()
    {
        await LoadAsync();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Trimming before the duplicate lookup makes a padded name match the trimmed form that
        // gets stored.
        Input.Name = (Input.Name ?? "").Trim();
        var exists = await _db.ExpenseCategories.AnyAsync(x => x.Name == Input.Name);
        if (exists)
        {
            ModelState.AddModelError("Name", "Esa categoría ya existe.");
        }
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }
        _db.ExpenseCategories.Add(new ExpenseCategory
        {
            TenantId = _db.CurrentTenantId,
            Name = Input.Name
        });
        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Categoría de gasto creada.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleAsync(int id)
    {
        var category = await _db.ExpenseCategories.SingleOrDefaultAsync(x => x.Id == id);
        if (category is null) return NotFound();
        // Because this flips rather than sets the flag, two identical posts cancel each other out.
        // Version gets a fresh Guid on every change.
        category.Active = !category.Active;
        category.Version = Guid.NewGuid();
        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = category.Active ? "Categoría activada." : "Categoría desactivada.";
        return RedirectToPage();
    }

    private async Task LoadAsync()
    {
        // Inactive categories are included here, unlike the active-only list that the expense page
        // loads.
        Categories = await _db.ExpenseCategories.AsNoTracking()
            .OrderBy(x => x.Name)
            .ToListAsync();
    }

    public sealed class InputModel
    {
        [Required]
        [StringLength(60, MinimumLength = 2)]
        public string Name { get; set; } = "";
    }
}
