/*
 * Razor page model for recording a stock withdrawal of a product. GET fills the supplier list and
 * the products allowed for the chosen kind and supplier, and a separate JSON handler returns that
 * product list for a given kind so the form can refresh it. POST checks the kind and supplier,
 * calls InventoryService.WithdrawAsync and redirects. If that fails, it reloads the lists and
 * shows the form again with errors.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Inventario;

public class SalidaModel : PageModel
{
    private readonly PosDbContext db;
    private readonly InventoryService inventory;

    public SalidaModel(PosDbContext db, InventoryService inventory)
    {
        this.db = db;
        this.inventory = inventory;
    }

    [BindProperty] public WithdrawalInput Input { get; set; } = new();
    public List<Product> Products { get; set; } = [];
    public List<Supplier> Suppliers { get; set; } = [];

    /// <summary>
    /// The product list depends on Input.Kind and Input.SupplierId, so Input must be set before
    /// this runs. On POST it runs after binding, so the list matches the submitted values.
    /// </summary>
    private async Task LoadAsync()
    {
        Suppliers = await db.Suppliers.AsNoTracking().OrderBy(p => p.Name).ToListAsync();
        Products = await inventory.WithdrawalProducts(Input.Kind, Input.SupplierId)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<IActionResult> OnGetProductsAsync(string kind, int? supplierId)
    {
        // A missing or unknown kind returns 400 instead of an empty list.
        if (kind is null || !InventoryService.WithdrawalKinds.Contains(kind)) return BadRequest();
        var products = await inventory.WithdrawalProducts(kind, supplierId)
            .OrderBy(p => p.Name)
            .Select(p => new { p.Id, p.Name, p.Code, p.Stock, p.Active })
            .ToListAsync();
        return new JsonResult(products);
    }

    public async Task<IActionResult> OnGetAsync(int? productId, string? kind, int? supplierId)
    {
        Input.SupplierId = supplierId;
        // An unknown kind is ignored and the default "Daño" stays.
        if (kind is not null && InventoryService.WithdrawalKinds.Contains(kind)) Input.Kind = kind;
        await LoadAsync();
        // A product that does not exist or does not track stock gives 404. One that exists but is
        // not in the filtered list is left unselected.
        if (productId is not null && !await db.Products.AnyAsync(p => p.Id == productId && p.TrackStock))
            return NotFound();
        Input.ProductId = Products.Any(p => p.Id == productId) ? productId : null;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Required only checks that a value is present, so membership in WithdrawalKinds is
        // checked here.
        if (!InventoryService.WithdrawalKinds.Contains(Input.Kind))
            ModelState.AddModelError("Input.Kind", "Selecciona un tipo de salida válido.");
        // Supplier returns need a supplier. Other kinds may leave it null.
        if (InventoryService.IsSupplierReturn(Input.Kind) && Input.SupplierId is null)
            ModelState.AddModelError("Input.SupplierId", "Selecciona primero el proveedor.");

        if (ModelState.IsValid)
        {
            try
            {
                // ModelState.IsValid includes the Required check on ProductId, so .Value has a
                // value here.
                await inventory.WithdrawAsync(Input.RequestId, Input.ProductId!.Value, Input.Quantity,
                    Input.Kind, Input.Note, User.Identity?.Name ?? "Sistema", Input.SupplierId, Input.Reference);
                TempData["ToastSuccess"] = "Salida registrada. Existencias y movimientos actualizados.";
                // A supplier warranty withdrawal opens the warranty detail page, keyed by the same
                // RequestId.
                if (Input.Kind == "Garantía proveedor")
                    return RedirectToPage("/Garantias/Detalle", new { id = Input.RequestId });
                return RedirectToPage("Movimientos", new { productId = Input.ProductId, kind = Input.Kind });
            }
            catch (InventoryException ex)
            {
                ModelState.AddModelError("", ex.Message);
            }
            catch (DbUpdateException)
            {
                ModelState.AddModelError("", "El inventario cambió o no se pudo guardar. Revisa los movimientos antes de repetir la salida.");
            }
        }
        await LoadAsync();
        return Page();
    }

    public sealed class WithdrawalInput
    {
        [Required(ErrorMessage = "Selecciona un producto.")]
        [Range(1, int.MaxValue)]
        public int? ProductId { get; set; }
        /// <summary>
        /// A new Guid is made for each instance. On POST, binding replaces it when the form sends
        /// one.
        /// </summary>
        public Guid RequestId { get; set; } = Guid.NewGuid();
        [Required(ErrorMessage = "Selecciona el tipo de salida.")]
        public string Kind { get; set; } = "Daño";
        [Range(1, int.MaxValue, ErrorMessage = "Selecciona un proveedor válido.")]
        public int? SupplierId { get; set; }
        [StringLength(100)]
        public string? Reference { get; set; }
        [Range(1, 1_000_000, ErrorMessage = "Ingresa entre 1 y 1.000.000 de unidades.")]
        public int Quantity { get; set; } = 1;
        [Required(ErrorMessage = "Ingresa el motivo y la referencia de la salida.")]
        [StringLength(250)] public string Note { get; set; } = "";
    }
}
