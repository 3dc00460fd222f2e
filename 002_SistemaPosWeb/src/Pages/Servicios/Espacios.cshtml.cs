/*
 * Manages spaces and the chairs placed in them for services tenants, reusing restaurant space and
 * table entities with each chair's capacity fixed at 1. A chair is tied to its space only by the
 * space's name string, so renaming a space rewrites the matching chairs, and deactivating a space
 * is refused while active chairs carry its name. Every handler checks the tenant first, then saves
 * and redirects with a TempData toast; GET loads only active spaces and chairs.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Servicios;

public sealed class EspaciosModel(PosDbContext db, TenantContext tenant) : PageModel
{
    [BindProperty] public string SpaceName { get; set; } = "";
    [BindProperty] public string ChairName { get; set; } = "";
    /// <summary>
    /// The create and edit chair handlers replace a blank value with "Sala", so that name acts as
    /// the default space.
    /// </summary>
    [BindProperty] public string ChairSpaceName { get; set; } = "Sala";
    [BindProperty] public string EditSpaceName { get; set; } = "";
    [BindProperty] public string EditOriginalSpaceName { get; set; } = "";
    /// <summary>
    /// Spaces are keyed by Guid while chairs use int ids.
    /// </summary>
    [BindProperty] public Guid EditSpaceId { get; set; }
    [BindProperty] public int EditChairId { get; set; }
    [BindProperty] public string EditChairName { get; set; } = "";
    [BindProperty] public string EditChairSpaceName { get; set; } = "Sala";

    public List<RestaurantSpace> Spaces { get; private set; } = [];
    public List<RestaurantTable> Chairs { get; private set; } = [];

    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsServices) return NotFound();
        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostCreateSpaceAsync()
    {
        if (!tenant.IsServices) return NotFound();
        SpaceName = (SpaceName ?? "").Trim();
        if (SpaceName.Length < 2 || SpaceName.Length > 60)
        {
            TempData["ToastError"] = "Escribe un nombre de espacio válido.";
            return RedirectToPage();
        }

        // Only active spaces count as duplicates, so a deactivated space's name can be reused by a
        // new row.
        bool exists = await db.RestaurantSpaces.AnyAsync(x => x.Name == SpaceName && x.Active);
        if (exists)
        {
            TempData["ToastWarning"] = "Ese espacio ya existe.";
            return RedirectToPage();
        }

        db.RestaurantSpaces.Add(new RestaurantSpace { TenantId = db.CurrentTenantId, Name = SpaceName });
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Espacio creado correctamente.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCreateChairAsync()
    {
        if (!tenant.IsServices) return NotFound();
        ChairName = (ChairName ?? "").Trim();
        ChairSpaceName = string.IsNullOrWhiteSpace(ChairSpaceName) ? "Sala" : ChairSpaceName.Trim();
        if (ChairName.Length < 1 || ChairName.Length > 60)
        {
            TempData["ToastError"] = "Escribe un nombre para la silla.";
            return RedirectToPage();
        }

        // Chair names must be unique across all chairs, inactive ones included, regardless of
        // their space.
        bool exists = await db.RestaurantTables.AnyAsync(x => x.Name == ChairName);
        if (exists)
        {
            TempData["ToastWarning"] = "Ya existe una silla con ese nombre.";
            return RedirectToPage();
        }

        // The space name is stored as typed, with no lookup that such a space exists.
        db.RestaurantTables.Add(new RestaurantTable { TenantId = db.CurrentTenantId, Name = ChairName, SpaceName = ChairSpaceName, Capacity = 1 });
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Silla creada correctamente.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditSpaceAsync()
    {
        if (!tenant.IsServices) return NotFound();
        EditSpaceName = (EditSpaceName ?? "").Trim();
        var space = await db.RestaurantSpaces.SingleOrDefaultAsync(x => x.Id == EditSpaceId);
        if (space is null) { TempData["ToastError"] = "No se encontró el espacio."; return RedirectToPage(); }
        if (EditSpaceName.Length < 2 || EditSpaceName.Length > 60) { TempData["ToastError"] = "Escribe un nombre válido."; return RedirectToPage(); }
        // As on create, an inactive space with the same name does not block the rename.
        bool exists = await db.RestaurantSpaces.AnyAsync(x => x.Id != EditSpaceId && x.Name == EditSpaceName && x.Active);
        if (exists) { TempData["ToastWarning"] = "Ese espacio ya existe."; return RedirectToPage(); }
        // Chairs are gathered by the old name before space.Name is overwritten; in the other order
        // they would no longer match and would keep the old name. Inactive chairs are renamed too.
        var spaceChairs = await db.RestaurantTables.Where(x => x.SpaceName == space.Name).ToListAsync();
        foreach (var chair in spaceChairs) chair.SpaceName = EditSpaceName;
        space.Name = EditSpaceName;
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Espacio actualizado.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleSpaceAsync(Guid id)
    {
        if (!tenant.IsServices) return NotFound();
        var space = await db.RestaurantSpaces.SingleOrDefaultAsync(x => x.Id == id);
        if (space is null) return NotFound();
        // Only active chairs block deactivation; turning an inactive space back on is always
        // allowed.
        var occupiedChairs = await db.RestaurantTables.Where(x => x.SpaceName == space.Name && x.Active).ToListAsync();
        if (space.Active && occupiedChairs.Count > 0) { TempData["ToastWarning"] = "Mueve o desactiva las sillas de este espacio antes de eliminarlo."; return RedirectToPage(); }
        space.Active = !space.Active;
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = space.Active ? "Espacio activado." : "Espacio eliminado.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditChairAsync()
    {
        if (!tenant.IsServices) return NotFound();
        EditChairName = (EditChairName ?? "").Trim();
        var chair = await db.RestaurantTables.SingleOrDefaultAsync(x => x.Id == EditChairId);
        if (chair is null) { TempData["ToastError"] = "No se encontró la silla."; return RedirectToPage(); }
        if (EditChairName.Length < 1 || EditChairName.Length > 60) { TempData["ToastError"] = "Escribe un nombre para la silla."; return RedirectToPage(); }
        if (await db.RestaurantTables.AnyAsync(x => x.Id != EditChairId && x.Name == EditChairName)) { TempData["ToastWarning"] = "Ya existe una silla con ese nombre."; return RedirectToPage(); }
        chair.Name = EditChairName;
        // Blank space input falls back to "Sala", so a chair edited without picking a space is
        // moved there.
        chair.SpaceName = string.IsNullOrWhiteSpace(EditChairSpaceName) ? "Sala" : EditChairSpaceName.Trim();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Silla actualizada.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleChairAsync(int id)
    {
        if (!tenant.IsServices) return NotFound();
        var chair = await db.RestaurantTables.SingleOrDefaultAsync(x => x.Id == id);
        if (chair is null) return NotFound();
        // A deactivated chair disappears from the page but keeps its name reserved by the
        // uniqueness checks.
        chair.Active = !chair.Active;
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = chair.Active ? "Silla activada." : "Silla desactivada.";
        return RedirectToPage();
    }

    private async Task LoadAsync()
    {
        // Chairs are grouped by space name, then ordered by their own name.
        Spaces = await db.RestaurantSpaces.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        Chairs = await db.RestaurantTables.AsNoTracking().Where(x => x.Active).OrderBy(x => x.SpaceName).ThenBy(x => x.Name).ToListAsync();
    }
}
