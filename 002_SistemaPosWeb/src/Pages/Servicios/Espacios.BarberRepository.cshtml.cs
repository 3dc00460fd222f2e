/*
 * Manages an admin catalog of spaces and the chairs assigned to them, and access requires the
 * services-administration permission. The GET handler loads both lists from the repository and
 * picks a default space for the chair form. Each POST handler reads its bound form fields, makes a
 * repository call, stores a toast text in TempData and redirects back to this page, so the
 * following GET reloads fresh lists. Space edits and deletions look the space up by id in a
 * freshly loaded catalog, then pass its name to the repository.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Filters;

namespace SistemaPos.Web.Pages.Servicios;

[BarberPermission(BarberPermissions.ServiciosAdministracion)]
public class EspaciosModel(BarberRepository repository) : PageModel
{
    public List<RestaurantSpace> Spaces { get; private set; } = [];
    public List<RestaurantTable> Chairs { get; private set; } = [];

    [BindProperty]
    public string SpaceName { get; set; } = "";

    [BindProperty]
    public string ChairName { get; set; } = "";

    [BindProperty]
    public string ChairSpaceName { get; set; } = "";

    [BindProperty]
    public Guid EditSpaceId { get; set; }

    [BindProperty]
    public string EditOriginalSpaceName { get; set; } = "";

    [BindProperty]
    public string EditSpaceName { get; set; } = "";

    [BindProperty]
    public int EditChairId { get; set; }

    [BindProperty]
    public string EditChairName { get; set; } = "";

    [BindProperty]
    public string EditChairSpaceName { get; set; } = "";

    public async Task OnGetAsync()
    {
        Spaces = await repository.GetRestaurantCatalogAsync(HttpContext.RequestAborted);
        Chairs = await repository.GetRestaurantTablesAsync(HttpContext.RequestAborted);

        // BindProperty binds only on POST unless SupportsGet is set, so on GET the field is
        // normally empty and the first space is preselected; with an empty catalog it keeps its
        // value.
        if ((string.IsNullOrWhiteSpace(ChairSpaceName) || Spaces.All(x => x.Name != ChairSpaceName)) && Spaces.Count > 0)
        {
            ChairSpaceName = Spaces[0].Name;
        }
    }

    public async Task<IActionResult> OnPostCreateSpaceAsync()
    {
        await repository.CreateRestaurantSpaceAsync(SpaceName, HttpContext.RequestAborted);
        TempData["Toast"] = "Espacio agregado al catalogo.";
        // Redirecting after the post means a browser refresh repeats the GET, not the create, and
        // TempData carries the toast across that redirect.
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCreateChairAsync()
    {
        await repository.CreateRestaurantTableAsync(ChairName, ChairSpaceName, HttpContext.RequestAborted);
        TempData["Toast"] = "Silla agregada al catalogo.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditSpaceAsync()
    {
        var spaces = await repository.GetRestaurantCatalogAsync(HttpContext.RequestAborted);
        // The form posts an id, but the repository renames by name, so the current name is
        // captured from the catalog before the update.
        var space = spaces.FirstOrDefault(x => x.Id == EditSpaceId);

        if (space is null)
        {
            TempData["Toast"] = "No se encontro el espacio.";
            return RedirectToPage();
        }

        var originalName = space.Name;
        // Only the new space name is trimmed here; the chair handlers pass their names as bound.
        var newName = EditSpaceName.Trim();
        await repository.UpdateRestaurantSpaceAsync(originalName, newName, HttpContext.RequestAborted);

        // The toast wording depends on the space's IsCustom flag as it was before the update.
        TempData["Toast"] = space.IsCustom ? "Espacio actualizado." : "Espacio personalizado guardado.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditChairAsync()
    {
        await repository.UpdateRestaurantTableNameAsync(EditChairId, EditChairName, HttpContext.RequestAborted);
        TempData["Toast"] = "Silla actualizada. El espacio se respeto.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleSpaceAsync(Guid id)
    {
        var spaces = await repository.GetRestaurantCatalogAsync(HttpContext.RequestAborted);
        var space = spaces.FirstOrDefault(x => x.Id == id);

        if (space is null)
        {
            TempData["Toast"] = "No se encontro el espacio.";
            return RedirectToPage();
        }

        // The condition short-circuits, so the repository is asked about chairs only for custom
        // spaces; non-custom spaces always reach the else branch.
        if (
            space.IsCustom
            && !await repository.RestaurantSpaceHasTablesAsync(space.Name, HttpContext.RequestAborted)
        )
        {
            await repository.DeleteRestaurantSpaceAsync(space.Name, HttpContext.RequestAborted);
            TempData["Toast"] = "Espacio eliminado.";
        }
        else
        {
            TempData["Toast"] = "Este espacio no se puede eliminar porque ya tiene sillas.";
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleChairAsync(int id)
    {
        // A chair is deleted only when the repository reports no reservations referencing its id;
        // otherwise nothing changes except the toast.
        if (!await repository.RestaurantTableHasReservationsAsync(id, HttpContext.RequestAborted))
        {
            await repository.DeleteRestaurantTableAsync(id, HttpContext.RequestAborted);
            TempData["Toast"] = "Silla eliminada.";
        }
        else
        {
            TempData["Toast"] = "Esta silla no se puede eliminar porque ya aparece en reservas.";
        }

        return RedirectToPage();
    }
}
