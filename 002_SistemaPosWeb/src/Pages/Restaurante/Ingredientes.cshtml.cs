/*
 * Keeps a restaurant's ingredient inventory: it creates ingredients with an optional starting
 * stock, records stock movements through RecipeInventory.AdjustAsync, edits the minimum and the
 * unit cost, and toggles the active state. Quantities must lie between 0 and 1,000,000,000 with at
 * most 3 decimals, and costs in the same range with at most 2. Edits are guarded by a Version Guid
 * that changes on every edit and toggle, and a failed concurrency save is caught. Handlers carry
 * the LowStock filter through their redirects, and LoadAsync rebuilds the list, the low-stock
 * count and the recent movements.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Restaurante;

public sealed class IngredientesModel : PageModel
{
    private readonly PosDbContext db;
    private readonly TenantContext tenant;

    public IngredientesModel(PosDbContext db, TenantContext tenant)
    {
        this.db = db;
        this.tenant = tenant;
        Name = "";
        Unit = "g";
        Ingredients = [];
        Movements = [];
    }
    [BindProperty]
    public string Name { get; set; }
    [BindProperty]
    public string Unit { get; set; }
    /// <summary>
    /// Nullable so that an empty field binds as null. OnPostAsync treats null as 0.
    /// </summary>
    [BindProperty]
    public decimal? StockQuantity { get; set; }
    [BindProperty]
    public decimal? MinimumQuantity { get; set; }
    /// <summary>
    /// Costo por unidad de inventario con dos decimales.
    /// No se usa CostCents porque ese campo representa centavos enteros.
    /// </summary>
    [BindProperty]
    public decimal? Cost { get; set; }
    /// <summary>
    /// Bound on GET as well, so the low-stock filter can come from the query string.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool LowStock { get; set; }
    public List<RestaurantIngredient> Ingredients { get; private set; }
    public List<IngredientMovement> Movements { get; private set; }
    /// <summary>
    /// Counted over all ingredients whether or not the filter is on.
    /// </summary>
    public int LowCount { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        await LoadAsync();
        return Page();
    }
    public async Task<IActionResult> OnPostAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        Name = (Name ?? "").Trim();
        // The unit is passed through RecipeInventory.Normalize before it is checked against
        // RecipeInventory.Units.
        Unit = RecipeInventory.Normalize(Unit);
        var stock = StockQuantity ?? 0;
        var minimum = MinimumQuantity ?? 0;
        var cost = Cost ?? 0;
        // The trimmed name must be 2 to 120 characters long.
        if (Name.Length < 2 || Name.Length > 120 || !RecipeInventory.Units.Contains(Unit))
        {
            ModelState.AddModelError(string.Empty, "Revisa el nombre y la unidad del ingrediente.");
        }
        if (!ValidQuantity(stock) || !ValidQuantity(minimum) || !ValidCost(cost))
        {
            ModelState.AddModelError(string.Empty, "Revisa existencias, mínimo (hasta 3 decimales) y costo por unidad (hasta 2 decimales).");
        }
        // Errors add up instead of stopping at the first, so a duplicate name is reported together
        // with any earlier problems.
        if (await db.RestaurantIngredients.AnyAsync(i => i.Name == Name)) ModelState.AddModelError(nameof(Name), "Ya existe un ingrediente con ese nombre.");
        if (!ModelState.IsValid) { await LoadAsync(); return Page(); }
        // Both saves run in one transaction. If the second one throws, the transaction is disposed
        // without a commit, which rolls back the ingredient row too.
        await using var tx = await db.Database.BeginTransactionAsync();
        var ingredient = new RestaurantIngredient
        {
            TenantId = db.CurrentTenantId,
            Name = Name,
            Unit = Unit,
            MinimumQuantity = minimum,
            CostCents = RecipeInventory.Cost(cost)
        };
        db.RestaurantIngredients.Add(ingredient);
        // The ingredient is saved before its opening movement is built from it, still inside the
        // open transaction.
        await db.SaveChangesAsync();
        // A starting stock of 0 creates no movement and leaves StockQuantity at its default.
        if (stock > 0)
        {
            db.IngredientMovements.Add(RecipeInventory.Movement(ingredient, stock, "Inicial", "Existencia al crear el ingrediente", User.Identity?.Name ?? "Sistema"));
            ingredient.StockQuantity = stock;
            await db.SaveChangesAsync();
        }
        await tx.CommitAsync();
        TempData["ToastSuccess"] = "Ingrediente creado.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostMovementAsync(Guid requestId, int id, string kind, decimal quantity, string note)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        // This catches handler parameters that failed to bind, such as a quantity that is not a
        // number.
        if (!ModelState.IsValid)
        {
            return BadRequest();
        }

        try
        {
            await RecipeInventory.AdjustAsync(db, requestId, id, kind, quantity, note, User.Identity?.Name ?? "Sistema");
            TempData["ToastSuccess"] = "Movimiento de ingrediente registrado.";
        }
        catch (CheckoutException ex)
        {
            db.ChangeTracker.Clear();
            // The CheckoutException message is shown to the user exactly as thrown.
            TempData["ToastError"] = ex.Message;
        }
        catch (DbUpdateException)
        {
            // Existencias/concurrencia o índice único contra doble envío.
            db.ChangeTracker.Clear();
            TempData["ToastError"] = "Las existencias cambiaron o el movimiento ya se registró. Recarga antes de intentarlo de nuevo.";
        }
        // The redirect keeps the current LowStock filter.
        return RedirectToPage(new { LowStock });
    }
    public async Task<IActionResult> OnPostEditAsync(int id, Guid version, decimal minimum, decimal unitCost)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        // Values that are out of range or have too many decimals return 400 here, not a toast.
        if (!ModelState.IsValid || !ValidQuantity(minimum) || !ValidCost(unitCost)) return BadRequest();
        var ingredient = await db.RestaurantIngredients.SingleOrDefaultAsync(i => i.Id == id);
        if (ingredient is null) return NotFound();
        // The posted version is the one the form was rendered with, so a mismatch means the
        // ingredient was edited or toggled since then.
        if (ingredient.Version != version)
        {
            TempData["ToastError"] = "El ingrediente cambió. Recarga antes de editarlo.";
            return RedirectToPage();
        }
        ingredient.MinimumQuantity = minimum;
        ingredient.CostCents = RecipeInventory.Cost(unitCost);
        // A fresh Version makes any other form still open with the old value fail the check above.
        ingredient.Version = Guid.NewGuid();
        try
        {
            await db.SaveChangesAsync();
            TempData["ToastSuccess"] = "Mínimo y costo actualizados. El historial conserva los costos originales.";
        }
        catch (DbUpdateConcurrencyException) { TempData["ToastError"] = "Las existencias cambiaron. Recarga y vuelve a intentarlo."; }
        return RedirectToPage(new { LowStock });
    }
    public async Task<IActionResult> OnPostToggleAsync(int id)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        var ingredient = await db.RestaurantIngredients.SingleOrDefaultAsync(i => i.Id == id);
        if (ingredient is null) return NotFound();
        // No version is posted here, but Version is still replaced, so edit forms that are already
        // open become stale.
        ingredient.Active = !ingredient.Active;
        ingredient.Version = Guid.NewGuid();
        try
        {
            await db.SaveChangesAsync();
            TempData["ToastSuccess"] = "Estado del ingrediente actualizado.";
        }
        catch (DbUpdateConcurrencyException) { TempData["ToastError"] = "El ingrediente cambió. Recarga e inténtalo de nuevo."; }
        return RedirectToPage(new { LowStock });
    }
    /// <summary>
    /// The value must equal itself rounded to 3 places: 1.234 passes and 1.2345 fails.
    /// </summary>
    private static bool ValidQuantity(decimal quantity) =>
        quantity is >= 0 and <= 1000000000 && decimal.Round(quantity, 3) == quantity;
    private static bool ValidCost(decimal cost) =>
        cost is >= 0 and <= 1000000000 && decimal.Round(cost, 2) == cost;
    private async Task LoadAsync()
    {
        var all = await db.RestaurantIngredients.AsNoTracking().OrderBy(i => i.Name).ToListAsync();
        // An ingredient counts as low when its stock is at or below its minimum, so an active
        // ingredient with minimum 0 and stock 0 counts. Inactive ingredients are left out.
        LowCount = all.Count(i => i.Active && i.StockQuantity <= i.MinimumQuantity);
        Ingredients = LowStock ? all.Where(i => i.Active && i.StockQuantity <= i.MinimumQuantity).ToList() : all;
        // Shows the 100 newest movements across all ingredients, whatever the filter is set to.
        Movements = await db.IngredientMovements.AsNoTracking().OrderByDescending(m => m.CreatedUtc).Take(100).ToListAsync();
    }
}
