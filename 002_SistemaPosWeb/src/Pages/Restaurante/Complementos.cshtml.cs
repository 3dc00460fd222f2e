/*
 * Lets a restaurant tenant manage modifier groups and the priced options inside them. Every
 * handler first returns 404 when the tenant is not a restaurant. Creating a group re-renders the
 * page with errors when it fails, and the other handlers report through TempData toasts and
 * redirect. Deleting is soft: the Active flag is cleared, and deleting a group also clears it on
 * the group's active options. Only LoadAsync and TryLoadAsync fill Groups, so it stays empty on
 * every path that redirects.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;
namespace SistemaPos.Web.Pages.Restaurante;
public sealed class ComplementosModel : PageModel
{
    private readonly PosDbContext db;
    private readonly TenantContext tenant;
    /// <summary>
    /// The defaults make a new form show a maximum of 1 and empty names instead of null text.
    /// </summary>
    public ComplementosModel(PosDbContext db, TenantContext tenant)
    {
        this.db = db;
        this.tenant = tenant;
        GroupName = "";
        MaximumSelections = 1;
        EditGroupName = "";
        EditMaximumSelections = 1;
        EditOptionName = "";
        Groups = new();
    }
    [BindProperty]
    public string GroupName { get; set; }
    [BindProperty]
    public bool Required { get; set; }
    [BindProperty]
    public int MaximumSelections { get; set; }
    [BindProperty]
    public Guid GroupId { get; set; }
    [BindProperty]
    public string OptionName { get; set; }
    [BindProperty]
    public decimal AdditionalPrice { get; set; }
    /// <summary>
    /// Set only by the failure paths of OnPostGroupAsync and TryLoadAsync, so it is null after a
    /// normal render.
    /// </summary>
    public string GroupError { get; private set; }
    // Propiedades para edición
    [BindProperty]
    public Guid EditGroupId { get; set; }
    [BindProperty]
    public string EditGroupName { get; set; }
    [BindProperty]
    public bool EditRequired { get; set; }
    [BindProperty]
    public int EditMaximumSelections { get; set; }
    [BindProperty]
    public Guid EditOptionId { get; set; }
    [BindProperty]
    public string EditOptionName { get; set; }
    [BindProperty]
    public decimal EditAdditionalPrice { get; set; }
    public List<RestaurantModifierGroup> Groups { get; private set; } = [];
    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        await LoadAsync();
        return Page();
    }
    public async Task<IActionResult> OnPostGroupAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        // Null input becomes empty before trimming, so "  a " trims to "a", which has length 1 and
        // is rejected.
        GroupName = (GroupName ?? "").Trim();
        if (GroupName.Length < 2) ModelState.AddModelError(nameof(GroupName), "Ingresa un nombre.");
        // Groups is not kept between requests, so it must be reloaded before the same page is
        // rendered again.
        if (!ModelState.IsValid) { await LoadAsync(); return Page(); }
        try
        {
            // MinimumSelections follows Required: 1 when required, 0 otherwise. MaximumSelections
            // is clamped to at least 1, so a posted 0 or -3 is stored as 1.
            db.RestaurantModifierGroups.Add(new()
            {
                TenantId = db.CurrentTenantId,
                Name = GroupName,
                Required = Required,
                MinimumSelections = Required ? 1 : 0,
                MaximumSelections = Math.Max(1, MaximumSelections)
            });
            await db.SaveChangesAsync();
            TempData["ToastSuccess"] = $"Grupo «{GroupName}» creado correctamente.";
            return RedirectToPage();
        }
        catch (DbUpdateException ex)
        {
            // Removes the failed pending insert from the context so it does not linger in the
            // change tracker for the rest of this request.
            db.ChangeTracker.Clear();
            var msg = ex.GetBaseException().Message;
            GroupError = "No se pudo crear el grupo: " + msg;
            ModelState.AddModelError(string.Empty, GroupError);
            TempData["ToastError"] = "No se pudo crear el grupo: " + msg;
            // TryLoadAsync is used instead of LoadAsync so that a second database failure while
            // reloading cannot throw out of the catch block, and the page still renders with an
            // empty list.
            await TryLoadAsync();
            return Page();
        }
        catch (Exception ex)
        {
            db.ChangeTracker.Clear();
            var msg = ex.GetBaseException().Message;
            GroupError = "No se pudo crear el grupo: " + msg;
            ModelState.AddModelError(string.Empty, GroupError);
            TempData["ToastError"] = "No se pudo crear el grupo: " + msg;
            await TryLoadAsync();
            return Page();
        }
    }
    public async Task<IActionResult> OnPostOptionAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        OptionName = (OptionName ?? "").Trim();
        // The target group must exist and be active, so a deactivated group cannot receive new
        // options. A bad group and a short name share one toast and redirect instead of
        // re-rendering.
        if (await db.RestaurantModifierGroups.SingleOrDefaultAsync(x => x.Id == GroupId && x.Active) is null || OptionName.Length < 2)
        {
            TempData["ToastError"] = "Selecciona un grupo e ingresa una opción válida.";
            return RedirectToPage();
        }
        // The price is clamped at 0, scaled to cents and rounded with decimal Math.Round, which
        // rounds halves to even: 12.345 becomes 1234.5 and is stored as 1234.
        db.RestaurantModifierOptions.Add(new()
        {
            TenantId = db.CurrentTenantId,
            ModifierGroupId = GroupId,
            Name = OptionName,
            AdditionalPriceCents = (long)Math.Round(Math.Max(0, AdditionalPrice) * 100)
        });
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Opción agregada.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostEditGroupAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        EditGroupName = (EditGroupName ?? "").Trim();
        // The group is loaded tracked, so the property changes below are written by
        // SaveChangesAsync.
        var group = await db.RestaurantModifierGroups.SingleOrDefaultAsync(x => x.Id == EditGroupId && x.Active);
        if (group is null || EditGroupName.Length < 2)
        {
            TempData["ToastError"] = "Ingresa un nombre válido para el grupo.";
            return RedirectToPage();
        }
        group.Name = EditGroupName;
        group.Required = EditRequired;
        // Uses the same Required-to-minimum rule and maximum clamp as group creation.
        group.MinimumSelections = EditRequired ? 1 : 0;
        group.MaximumSelections = Math.Max(1, EditMaximumSelections);
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Grupo actualizado.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostDeleteGroupAsync(Guid id)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        var group = await db.RestaurantModifierGroups.SingleOrDefaultAsync(x => x.Id == id && x.Active);
        // A missing or already inactive group redirects without any toast.
        if (group is null) return RedirectToPage();

        // The group and its active options are flagged in memory and written together by a single
        // SaveChangesAsync. Options that were already inactive are not touched.
        group.Active = false;
        var opts = await db.RestaurantModifierOptions.Where(x => x.ModifierGroupId == id && x.Active).ToListAsync();
        foreach (var opt in opts) opt.Active = false;
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Grupo desactivado.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostEditOptionAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        EditOptionName = (EditOptionName ?? "").Trim();
        var option = await db.RestaurantModifierOptions.SingleOrDefaultAsync(x => x.Id == EditOptionId && x.Active);
        if (option is null || EditOptionName.Length < 2)
        {
            TempData["ToastError"] = "Ingresa un nombre válido para la opción.";
            return RedirectToPage();
        }
        option.Name = EditOptionName;
        // Uses the same clamp, cents scaling and half-to-even rounding as OnPostOptionAsync.
        option.AdditionalPriceCents = (long)Math.Round(Math.Max(0, EditAdditionalPrice) * 100);
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Opción actualizada.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostDeleteOptionAsync(Guid id)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        var option = await db.RestaurantModifierOptions.SingleOrDefaultAsync(x => x.Id == id && x.Active);
        if (option is not null)
        {
            option.Active = false;
            await db.SaveChangesAsync();
            TempData["ToastSuccess"] = "Opción desactivada.";
        }
        // An unknown or already inactive option still redirects, just without a toast.
        return RedirectToPage();
    }
    /// <summary>
    /// Read-only query ordered by name. The Include is not filtered, so each active group carries
    /// every one of its options, inactive ones included.
    /// </summary>
    private async Task LoadAsync() => Groups = await db.RestaurantModifierGroups.AsNoTracking().Include(x => x.Options).Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
    private async Task TryLoadAsync()
    {
        try { await LoadAsync(); }
        catch (Exception ex) { Groups = []; GroupError ??= "No se pudo cargar los grupos: " + ex.GetBaseException().Message; ModelState.AddModelError(string.Empty, GroupError); }
    }
}
