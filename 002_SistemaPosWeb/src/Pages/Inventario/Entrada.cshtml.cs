/*
 * Records a stock receipt for one stock-tracked product and hands the stock change to
 * InventoryService.ReceiveAsync. Both handlers load the product list first; it feeds the dropdown
 * and is the check that the requested Id belongs to a stock-tracked product. Service and database
 * errors become model errors on the same page, while success redirects to Index with a TempData
 * message.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Inventario;

public class EntradaModel : PageModel
{
    private readonly PosDbContext db;
    private readonly InventoryService inventory;

    public EntradaModel(PosDbContext db, InventoryService inventory)
    {
        this.db = db;
        this.inventory = inventory;
        Input = new EntryInput();
    }

    [BindProperty] public EntryInput Input { get; set; }
    public List<SistemaPos.Web.Domain.Product> Products { get; set; } = [];

    public async Task<IActionResult> OnGetAsync(int? productId)
    {
        await LoadAsync();
        // An explicit productId not in the list returns 404; a null id opens the form with nothing
        // preselected.
        if (productId is not null && !Products.Any(p => p.Id == productId)) return NotFound();
        Input.ProductId = productId;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Reloaded before validation so an invalid post can re-render the page with its list.
        await LoadAsync();
        if (!Products.Any(p => p.Id == Input.ProductId))
            ModelState.AddModelError("Input.ProductId", "Selecciona un producto con control de inventario de tu tienda.");

        if (!ModelState.IsValid) return Page();

        try
        {
            await inventory.ReceiveAsync(Input.RequestId, Input.ProductId!.Value, Input.Quantity, Input.Note, User.Identity?.Name ?? "Sistema");
        }
        catch (InventoryException ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            return Page();
        }
        catch (DbUpdateException)
        {
            // A DbUpdateException from the save is shown as a changed-inventory message instead of
            // propagating.
            ModelState.AddModelError(string.Empty, "El inventario cambió. Revisa los movimientos antes de volver a guardar.");
            return Page();
        }

        TempData["InventorySaved"] = "Entrada registrada correctamente.";
        return RedirectToPage("Index");
    }

    private async Task LoadAsync()
        => Products = await db.Products.AsNoTracking()
            .Where(p => p.TrackStock).OrderBy(p => p.Name).ToListAsync();

    public sealed class EntryInput
    {
        [Required(ErrorMessage = "Selecciona un producto.")][Range(1, int.MaxValue)] public int? ProductId { get; set; }
        /// <summary>
        /// Gets a fresh Guid on each construction unless model binding supplies a posted value, and
        /// is passed through to ReceiveAsync.
        /// </summary>
        public Guid RequestId { get; set; } = Guid.NewGuid();
        [Range(1, 1_000_000, ErrorMessage = "Ingresa entre 1 y 1.000.000 de unidades.")]
        public int Quantity { get; set; } = 1;
        [Required(ErrorMessage = "Ingresa el motivo de la entrada."), StringLength(250)]
        public string Note { get; set; } = "Reabastecimiento";
    }
}
